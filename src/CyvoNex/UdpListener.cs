/*
 * A process-wide singleton listens for UDP datagrams on port 3911 and passes each one to the
 * registered devices that list the sender's IP. Registering a device starts one background receive
 * thread if none is alive. Each datagram gets an ASCII "HTTP/1.1 200 OK" reply, and a thread-pool
 * item then flags and processes the matching devices. Removing the last device aborts the thread
 * and closes the socket. A ReaderWriterLock guards the device list.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Text;

using Com.HP.App.HPTools.HPDebug;

namespace CyvoNex
{
	public class UdpListener : IUdpListener
	{
		#region ThreadVariables
		private ReaderWriterLock _rwLock;
		private TimeSpan _lockTimeOut; 
		#endregion

		#region Data Members
		private static UdpListener _instance; 
		private static object _instanceLock = new object();
		private Thread _udpListeningThread;
		private UdpClient _udpListener;
		private ArrayList _deviceList;
		private bool _isListening;
		string _defaultPort = "3911";
		#endregion

		#region Constructors
		private UdpListener()
		{
			_rwLock = new ReaderWriterLock();
			// One minute. The Acquire calls throw if the lock isn't granted in time; the finally
			// blocks check IsWriterLockHeld or IsReaderLockHeld so they never release a lock they
			// didn't get.
			_lockTimeOut = new TimeSpan(0,1,0);
			_deviceList = new ArrayList();
			_isListening = false;
		}
		#endregion
		#region Factory method
		public static IUdpListener Instance()
		{
			// Locking around the null check means concurrent first calls create only one instance.
			lock(_instanceLock)
			{
				if(_instance == null)
				{
					_instance = new UdpListener();
				}
			}
			return _instance;
		}
		#endregion
		public void RegisterUdpListener(IHPDevice device)
		{
			DebugOutput.WriteLine("UdpListener: RegisterUdpLister - Entering Method", 3);
			try
			{
				DebugOutput.WriteLine("UdpListener: RegisterUdpLister() - acquiring writer lock", 3);
				_rwLock.AcquireWriterLock(_lockTimeOut);
				// Also restarts a thread that has ended, for example after a SocketException, so a
				// new registration brings listening back.
				if(_udpListeningThread == null || !_udpListeningThread.IsAlive)
				{
					_udpListeningThread = new Thread(new ThreadStart(DoUdpPortListening));
					_udpListeningThread.IsBackground = true;
					_udpListeningThread.Start();
				}

				// ArrayList.Contains compares with Equals, so registering the same device twice
				// adds it once.
				if(!_deviceList.Contains(device))
				{
					_deviceList.Add(device);
				}
			}
			finally
			{
				DebugOutput.WriteLine("UdpListener: RegisterUdpLister() - releasing writer lock", 3);
				if(_rwLock.IsWriterLockHeld)
				{
					_rwLock.ReleaseWriterLock();
				}
			}
			DebugOutput.WriteLine("UdpListener: RegisterUdpLister - Exiting Method", 3);
		}
		/// <summary>
		/// Set before every Receive, so it is true while waiting for the first datagram; cleared on
		/// a socket error or when the last device unregisters.
		/// </summary>
		public bool IsListening{ get {return _isListening;}}
		private void DoUdpPortListening()
		{
			DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Entering Method", 3);
			bool listenOut = false;
			try
			{
				DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Setting up listener on port: " + _defaultPort, 3);
				// If the port can't be bound, the SocketException handler ends the thread with
				// IsListening false.
				_udpListener = new UdpClient(Convert.ToInt32( _defaultPort));
				IPEndPoint ep = new IPEndPoint(IPAddress.Any, Convert.ToInt32( _defaultPort ));
				while(!listenOut)
				{
					DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Recycling listener on port: {0}", 3, _defaultPort);
					_isListening = true;
					// Blocks until a datagram arrives and replaces ep with the sender's endpoint;
					// the loop only ends through an exception.
					byte[] datagram = _udpListener.Receive( ref ep );
					
					//Respond To device with a HTTP/1.1 200 OK responseString
					string responseString = "HTTP/1.1 200 OK";
					Byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes( responseString.ToCharArray() );
					// The reply goes to the sender's address at fixed port 8080, not to the port
					// the datagram came from.
					_udpListener.Send( sendBytes, sendBytes.Length, ep.Address.ToString(), 8080 );

					ASCIIEncoding asciiEncoding = new ASCIIEncoding();
					string msg = asciiEncoding.GetString(datagram);
					DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Caught kick from: {0}, on their port: {1}, with message: {2}", 3, ep.Address.ToString(), ep.Port.ToString(), msg);
					// Device work runs on the thread pool so Receive resumes at once; the sender's
					// endpoint is the work item's state.
					ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoKickToClient), ep);
				}
			} 
			catch(SocketException se)
			{
				DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Exception : " + se.Message, 3);
				_isListening = false;
			}
			catch(ThreadAbortException tae)
			{
				// ExceptionState is the object given to Thread.Abort; UnregisterUdpListener passes
				// a boxed 43.
				int magicNumber = (int) tae.ExceptionState;
				DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Exception ThreadAbort: " + tae.Message, 3);
				DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Exception ThreadAbort -- Magic Number is: " + magicNumber.ToString(), 3);
			}
			finally
			{
				// Closing here frees the port whichever way the loop ended, so a restarted thread
				// can bind again.
				if(_udpListener != null)
				{
					_udpListener.Close();
					_udpListener = null;
				}
			}
			DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Exiting Method", 3);
		}
		private void DoKickToClient(object stateInfo)
		{
			DebugOutput.WriteLine("UdpListener: DoKickToClient - Entering Method.", 3);
			IPEndPoint ep = (IPEndPoint)stateInfo;
			DebugOutput.WriteLine("UdpListener: DoKickToClient - Initate Kick Pass to clients for device: " + ep.Address.ToString(), 3);
			try
			{
				DebugOutput.WriteLine("UdpListener: DoKickToClient() - acquiring reader lock", 3);
				_rwLock.AcquireReaderLock(_lockTimeOut);
				// A device matches when one of its address strings equals the sender's IP text.
				// ProcessEvents runs while the reader lock is held, so register and unregister
				// wait until it returns.
				foreach(IHPDevice dev in _deviceList)
				{
					if(dev.DeviceAddressList != null)
					{
						foreach(string addr in dev.DeviceAddressList)
						{
							if(addr.Equals(ep.Address.ToString()))
							{
								dev.CanReceiveKickEvents = true;
								dev.ProcessEvents();
								// Stops at the first match, so each device is processed at most
								// once per datagram.
								break;
							}
						}
					}
				}
			}
			finally
			{
				DebugOutput.WriteLine("UdpListener: DoKickToClient() - releasing reader lock", 3);
				if(_rwLock.IsReaderLockHeld)
				{
					_rwLock.ReleaseReaderLock();
				}
			}
			DebugOutput.WriteLine("UdpListener: DoKickToClient - Exiting Method.", 3);
		}
		public void UnregisterUdpListener(IHPDevice device)
		{
			DebugOutput.WriteLine("UdpListener: UnregisterUdpLister - Entering Method", 3);
			try
			{
				DebugOutput.WriteLine("UdpListener: UnregisterUdpLister() - acquiring writer lock", 3);
				_rwLock.AcquireWriterLock(_lockTimeOut);
				// Removal only happens once a listening thread has been created.
				if(_udpListeningThread != null)
				{
					if(_deviceList.Contains(device))
					{
						_deviceList.Remove(device);
					}
					if(_deviceList.Count == 0)
					{
						if(_udpListeningThread.IsAlive)
						{
							try
							{

								int someNumber = 43;
								// Abort raises ThreadAbortException in the receive thread. Closing
								// the socket also unblocks a pending Receive. Any exception here
								// is logged, and the lines after it are skipped.
								_udpListeningThread.Abort(someNumber as object);
								_udpListener?.Close();
								_udpListeningThread = null;
								_isListening = false;
							}
							catch(Exception e)
							{
								DebugOutput.WriteLine("CRAPPY: " + e.Message, 3);
							}
						}
					}
					else
					{
						DebugOutput.WriteLine("UdpListener: UnregisterUdpLister - Keeping Thread alive still tracking for " + _deviceList.Count + " devices.", 3);
					}
				}
			}
			finally
			{
				DebugOutput.WriteLine("UdpListener: UnregisterUdpLister() - releasing writer lock" , 3);
				if(_rwLock.IsWriterLockHeld)
				{
					_rwLock.ReleaseWriterLock();
				}
			}
			DebugOutput.WriteLine("UdpListener: UnregisterUdpLister - Exiting Method", 3);
		}
	}
}
