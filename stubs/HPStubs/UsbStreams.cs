// Stand-in for the maker's USB streams (Com.HP.App.HPToolkit.HPStreams): there is no USB
// device here, so each USB stream carries the device's HTTP exchange over a loopback
// connection to the printer stand-in that plays that USB port. The stand-in says which
// port it plays by writing a file named like the port into UsbPorts.Folder that holds
// "address port interrupt-port" (see stubs/PrinterStandIn).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Com.HP.App.HPTools.LogTools;

namespace Com.HP.App.HPToolkit.HPStreams
{
    /// <summary>
    /// Finds the loopback address and port of the stand-in that plays a USB port.
    /// </summary>
    public static class UsbPorts
    {
        public static string Folder
        {
            get
            {
                return Environment.GetEnvironmentVariable("CYVONEX_USB_PORTS") ??
                    Path.Combine(Path.GetTempPath(), "cyvonex-usb");
            }
        }

        /// <summary>Returns { address, port, interrupt port } for a port name; a "[guid]" suffix is ignored.</summary>
        public static string[] Resolve(string portName)
        {
            int suffix = portName.IndexOf('[');
            if (suffix >= 0)
            {
                portName = portName.Substring(0, suffix);
            }

            string file = Path.Combine(Folder, portName);
            if (!File.Exists(file))
            {
                throw new IOException("No USB device on port " + portName);
            }
            return File.ReadAllText(file).Trim().Split(' ');
        }
    }

    /// <summary>
    /// A stream to the device on a USB port.
    /// </summary>
    public class UsbStream : TcpStream
    {
        protected UsbStream(string[] target, int timeOut)
            : base(target[0], int.Parse(target[1]), timeOut)
        {
        }
    }

    /// <summary>
    /// The interrupt channel of the device on a USB port: one byte per interrupt.
    /// </summary>
    public class UsbInterruptStream : TcpStream
    {
        public UsbInterruptStream(string portName, int timeOut)
            : this(UsbPorts.Resolve(portName), timeOut)
        {
        }

        private UsbInterruptStream(string[] target, int timeOut)
            : base(target[0], int.Parse(target[2]), timeOut)
        {
        }
    }

    /// <summary>LEDM composite USB stream.</summary>
    public class CompositeStream : UsbStream
    {
        public CompositeStream(string portName, int timeOut, ILogger logger)
            : base(UsbPorts.Resolve(portName), timeOut)
        {
            logger.Log("CompositeStream: opened " + portName);
        }
    }

    /// <summary>LEDM composite USB stream of 64-bit processes.</summary>
    public class CompositeStream64 : UsbStream
    {
        public CompositeStream64(string portName, int timeOut)
            : base(UsbPorts.Resolve(portName), timeOut)
        {
        }
    }

    /// <summary>Legacy DOT4 stream on a service channel.</summary>
    public class Dot4Stream : UsbStream
    {
        public Dot4Stream(string portName, int timeOut, string serviceName, bool exclusive)
            : base(UsbPorts.Resolve(portName), timeOut > 0 ? timeOut : 20000)
        {
        }
    }

    /// <summary>Legacy composite USB stream.</summary>
    public class LegacyCompositeStream : UsbStream
    {
        public LegacyCompositeStream(string portName)
            : base(UsbPorts.Resolve(portName), 20000)
        {
        }
    }

    /// <summary>
    /// The exclusive bulk lock on a USB port: one guid holds a port at a time.
    /// </summary>
    public interface ICompStreamsInterface
    {
        bool ExclusiveBulkLockShim(string portName, string guid, int seconds);
        void ExclusiveBulkUnlockShim(string portName, string guid);
    }

    public class USBCompStreamsInterface : ICompStreamsInterface
    {
        private static readonly Dictionary<string, string> _holders = new Dictionary<string, string>();

        public bool ExclusiveBulkLockShim(string portName, string guid, int seconds)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            lock (_holders)
            {
                string holder;
                while (_holders.TryGetValue(portName, out holder) && holder != guid)
                {
                    TimeSpan left = until - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(_holders, left);
                }
                _holders[portName] = guid;
                return true;
            }
        }

        public void ExclusiveBulkUnlockShim(string portName, string guid)
        {
            lock (_holders)
            {
                string holder;
                if (_holders.TryGetValue(portName, out holder) && holder == guid)
                {
                    _holders.Remove(portName);
                    Monitor.PulseAll(_holders);
                }
            }
        }
    }

    public class USBCompStreamsInterface64 : USBCompStreamsInterface
    {
    }

    /// <summary>The UIO USB interface, which is not present here.</summary>
    public class UIOUSBCompStreamInterface : USBCompStreamsInterface
    {
        public static bool isPresent()
        {
            return false;
        }
    }
}
