using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using Com.HP.App.HPToolkit.HPStreams;


namespace CyvoNex
{
	/// <summary>
	/// Wraps an SslStream over a TCP connection to port 443. A null _clientSocket marks the stream
	/// as closed, and reads and writes then do nothing.
	/// </summary>
	public class TlsStream : HPStream
	{
		private SslStream _stream;
		private MyTcpClient _clientSocket;
	

		public TlsStream(string serverName, string address, int timeout)
			: base(address)
		{
			// The connection goes to address, while serverName is used only for the TLS handshake
			// and the certificate name check.
			TcpStream tcpStream = new TcpStream(address, 443, timeout);
			_clientSocket = tcpStream.TcpClient;
			try
			{
				// Passing false for leaveInnerStreamOpen means disposing the SslStream also
				// disposes the TCP stream under it.
				_stream = new SslStream(tcpStream.Stream, false, new RemoteCertificateValidationCallback(CertCallback));
				_stream.AuthenticateAsClient(serverName);
			}
			catch (UnauthorizedAccessException tlsEx)
			{
				Console.WriteLine("TlsStream: Connection failed: {0}", tlsEx.Message);
			}
		}

		/// <summary>
		/// Accepts the server certificate only when there are no policy errors, so a name mismatch,
		/// an untrusted chain or a missing certificate all reject it.
		/// </summary>
		public static bool CertCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errs)
		{
			return errs == SslPolicyErrors.None;
		}



		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					// Clearing _clientSocket afterwards makes a second Dispose skip this block,
					// and later reads and writes return without touching the disposed stream.
					if (_stream != null && _clientSocket != null)
					{
						_stream.Dispose();
						_clientSocket.Close();

						_clientSocket = null;
					}
				}
				catch (Exception e)
				{
					// Wraps any close failure so the message names the address.
					throw new Exception("IPSocketStreams.Close(): " + this.Address + ", Could not close connection: " + e.Message);
				}
			}
			base.Dispose(disposing);
		}


		#region Class members overriden from HPStreams
		// Properties

		/// <summary>
		/// Gets a value indicating whether the current
		/// stream supports reading.
		/// </summary>
		/// <value><b>True</b> is stream is read enabled; otherwise <b>false</b>.</value>
		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the current
		/// stream supports writing.
		/// </summary>
		/// <value><b>True</b> is stream is write enabled; otherwise <b>false</b>.</value>
		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the current
		/// stream supports seeking.
		/// </summary>
		/// <value><b>True</b> is stream is seek enabled; otherwise <b>false</b>.</value>
		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Gets the length, in bytes, of the underlying data source.
		/// </summary>
		/// <value>Always returns 0.</value>
		public override long Length
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// Gets the current position within the stream.
		/// </summary>
		/// <value>Always returns 0.</value>
		public override long Position
		{
			// The position cannot be set because the stream is not seekable.
			set
			{ }
			get
			{
				return 0;
			}
		}

		// Methods
		/// <summary>
		/// Reads a byte from the stream and advances the position in
		/// the stream by one byte, or returns-1 if at the end of the stream.
		/// </summary>
		/// <returns>The unsigned byte caste to an integer,
		/// or -1 if at the end of the stream.</returns>
		public override int Read()
		{
			// Returns -1 both when the stream is closed and when the peer has ended the stream
			// (Read returned 0).
			int returnVal = -1;

			if (_clientSocket != null)
			{
				byte[] buffer = new byte[1];
				returnVal = Read(buffer, 0, 1);

				if (returnVal > 0)
					returnVal = buffer[0];
				else
					returnVal = -1;
			}
			return returnVal;
		}

		/// <summary>
		/// Reads a block of bytes from the stream and writes the data in a
		/// given buffer.
		/// </summary>
		/// <param name="buffer">When this method returns, contains the specified byte
		/// array with the values between <i>offset</i> and (<i>offset</i> + <i>count</i> -1)
		/// replaced by the bytes read from the current source.</param>
		/// <returns>The number of bytes read.</returns>
		public override int Read(byte[] buffer)
		{
			int returnVal = 0;

			if (_clientSocket != null)
			{
				try
				{
					returnVal = _stream.Read(buffer, 0, buffer.Length);
				}
				catch (System.Exception e)
				{
					// Close leads to Dispose(true), which clears _clientSocket, so any call after
					// a failed read returns 0 instead of retrying.
					this.Close();
					throw new System.Exception("IPSocketStreams.Read(): " + this.Address +
						", Could not read from socket: " + e.Message);
				}
			}
			return returnVal;
		}


		/// <summary>
		/// Reads a block of bytes from the stream and writes the data in a
		/// given buffer.
		/// </summary>
		/// <param name="buffer">When this method returns, contains the specified byte
		/// array with the values between <i>offset</i> and (<i>offset</i> + <i>count</i> -1)
		/// replaced by the bytes read from the current source.</param>
		/// <param name="offset">The byte offset in <i>buffer</i> at which to begin reading.</param>
		/// <param name="count">The maximum number of bytes to read.</param>
		/// <returns>The number of bytes read.</returns>
		public override int Read(byte[] buffer, int offset, int count)
		{
			int returnVal = 0;

			if (_clientSocket != null)
			{
				try
				{
					returnVal = _stream.Read(buffer, offset, count);
				}
				catch (System.Exception e)
				{
					this.Close();
					throw new System.Exception("IPSocketStreams.Read(): " + this.Address +
						", Could not read from socket: " + e.Message);
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Writes a block of bytes to the stream.
		/// </summary>
		/// <param name="buffer">An array of bytes. This method copies <i>count</i> bytes from
		/// the buffer to the current stream.</param>
		/// <param name="offset">The byte offset in <i>buffer</i> at which to begin copying bytes.</param>
		/// <param name="count">The number of bytes to be written to the current stream.</param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (_clientSocket != null)
			{
				try
				{
					_stream.Write(buffer, offset, count);
				}
				catch (System.Exception e)
				{
					this.Close();
					throw new System.Exception("IPSocketStreams.Write(): " + this.Address + ", Could not write to socket: " + e.Message);
				}
			}
		}

		/// <summary>
		/// Does nothing; data is written directly.
		/// </summary>
		public override void Flush()
		{
		}

		/// <summary>
		/// Seeking is not supported. This matches CanSeek being false, and the method always
		/// returns 0.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			return 0;
		}

		/// <summary>
		/// Does nothing; the stream length cannot be set.
		/// </summary>
		/// <param name="value">The desired length of the current stream in bytes.</param>
		public override void SetLength(long value)
		{
		}
		#endregion
	}
}
