// Stand-in for the maker's HPStreams library (Com.HP.App.HPToolkit.HPStreams): the
// streams CyvoNex talks to a device through, written from CyvoNex's calls only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Com.HP.App.HPToolkit.HPStreams
{
    /// <summary>
    /// A stream to a device, opened for an address.
    /// </summary>
    public abstract class HPStream : Stream
    {
        private string _address;

        protected HPStream(string address)
        {
            _address = address;
        }

        public string Address
        {
            get { return _address; }
        }

        /// <summary>Reads one byte, or -1 at the end of the stream.</summary>
        public virtual int Read()
        {
            byte[] buffer = new byte[1];
            return Read(buffer, 0, 1) > 0 ? buffer[0] : -1;
        }

        /// <summary>Reads into the whole buffer; returns the number of bytes read.</summary>
        public virtual int Read(byte[] buffer)
        {
            return Read(buffer, 0, buffer.Length);
        }
    }

    /// <summary>
    /// A TcpClient that connects within a timeout, to an IPv4 or IPv6 address (or a host name).
    /// </summary>
    public class MyTcpClient : TcpClient
    {
        public MyTcpClient(string address, int port, int timeout)
            : base(address.Contains(":") ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)
        {
            IAsyncResult connecting = BeginConnect(address, port, null, null);
            if (!connecting.AsyncWaitHandle.WaitOne(timeout > 0 ? timeout : Timeout.Infinite))
            {
                Close();
                throw new IOException("MyTcpClient: no connection to " + address + ":" + port + " within " + timeout + " ms");
            }
            EndConnect(connecting);
            if (timeout > 0)
            {
                ReceiveTimeout = timeout;
                SendTimeout = timeout;
            }
        }
    }

    /// <summary>
    /// A TCP connection to a device's address and port.
    /// </summary>
    public class TcpStream : HPStream
    {
        private MyTcpClient _client;
        private NetworkStream _stream;

        public TcpStream(string address, int port, int timeout)
            : base(address)
        {
            _client = new MyTcpClient(address, port, timeout);
            _stream = _client.GetStream();
        }

        public MyTcpClient TcpClient
        {
            get { return _client; }
        }

        public Stream Stream
        {
            get { return _stream; }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _stream.Dispose();
                _client.Close();
            }
            base.Dispose(disposing);
        }
    }
}
