/*
 * Represents one enumerated printer port as a remotable device object. The constructor turns the
 * raw enumeration record into a transport struct, classifies the port as USB, WSD, file or
 * network, and picks a starting IP address, preferring the persisted one. DeviceDiscovery gathers
 * model info or rediscovers the device, then persists the MAC and address.
 * NotifyClientofConnectionState raises the connection change event only when the connected state
 * differs from the last state it reported. The Get, Post, Put and Delete methods either answer
 * from an emulation folder or queue a ProcessDeviceRequest on the thread pool and block until it
 * signals, and a proxy connection error marks the device disconnected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

using CyvoNex;
using ServiceCommunicationObjects;

using Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPToolkit.HPStreams;
using Com.HP.App.HPToolkit.HPProxy;

using HPServiceCommunicator;

using System.Net.NetworkInformation;
using System.Net.Sockets;

using Microsoft.Win32;

namespace CyvoNex
{
    public abstract partial class HPDevice : MarshalByRefObject, IHPDevice
    {
        /// <summary>
        /// Classifies the kind of adapter a device is reached through, with a separate member for a
        /// state that could not be determined.
        /// </summary>
        public enum AdapterType
        {
            EthernetAdapter,
            WifiAdapter,
            AccessPointAdapter,
            UnkownState
        }
        /// <summary>
        /// Selects the HTTP verb a queued ProcessDeviceRequest performs; GetRequest and
        /// MultipleGetRequest pass the GET member, and PostRequest, PutRequest and DeleteRequest
        /// each pass their own.
        /// </summary>
        public enum HttpRequestType
        {
            HttpGetRequest,
            HttpPutRequest,
            HttpPostRequest,
            HttpDeleteRequest
        }
        /// <summary>
        /// The connection state last reported to subscribers, which can differ from the live
        /// _deviceConnected flag. UnknownState is the initial value and
        /// NotifyClientofConnectionState treats it as disconnected, so the first successful
        /// discovery always fires an Online event.
        /// </summary>
        public enum NotifiedConnectionState
        {
            DeviceConnected,
            DeviceDisconnected,
            UnknownState
        }

        #region EventConnectionChange         

        /// <summary>
        /// Backing delegate for DeviceConnectionChangeEvent. FireConnectionChangeEvent copies it
        /// into a local before invoking, so a concurrent unsubscribe cannot null the field between
        /// the null check and the call.
        /// </summary>
        private DeviceConnectionChange ConnectionChange;
        /// <summary>
        /// Custom accessors replace the compiler-generated ones with a lock-free compare-and-swap
        /// loop, so handlers can be added or removed from several threads at once without one
        /// update overwriting another.
        /// </summary>
        public event DeviceConnectionChange DeviceConnectionChangeEvent
        {
            add
            {
                DeviceConnectionChange ConnectionChangeTemp;
                DeviceConnectionChange ConnectionChange2 = this.ConnectionChange;

                // Retry loop: combine the snapshot with the new handler and publish the result
                // only if the field still holds that snapshot. If another thread changed the field
                // meanwhile, the loop repeats on top of the newer list.
                do
                {
                    ConnectionChangeTemp = ConnectionChange2;
                    DeviceConnectionChange targetValue = (DeviceConnectionChange)System.Delegate.Combine(ConnectionChangeTemp, value);
                    // CompareExchange stores targetValue only when the field still equals
                    // ConnectionChangeTemp, and it always returns the value it found. A returned
                    // value that differs from the snapshot is how the loop detects a race.
                    ConnectionChange2 = System.Threading.Interlocked.CompareExchange(ref this.ConnectionChange, targetValue, ConnectionChangeTemp);

                } while (ConnectionChange2 != ConnectionChangeTemp);
            }

            // Mirror of add, using Delegate.Remove on the latest snapshot and retrying until the
            // swap lands. Removing a handler that was never added leaves the invocation list
            // unchanged, and the loop still ends after one pass.
            remove
            {
                DeviceConnectionChange ConnectionChangeTemp;
                DeviceConnectionChange ConnectionChange2 = this.ConnectionChange;

                do
                {
                    ConnectionChangeTemp = ConnectionChange2;
                    DeviceConnectionChange targetValue = (DeviceConnectionChange)System.Delegate.Remove(ConnectionChangeTemp, value);
                    ConnectionChange2 = System.Threading.Interlocked.CompareExchange(ref this.ConnectionChange, targetValue, ConnectionChangeTemp);

                } while (ConnectionChange2 != ConnectionChangeTemp);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Per-instance identifier, generated fresh in the constructor. The same string becomes the
        /// transport struct GUID, the key into MutexPerDeviceList, and the id sent with every
        /// connection change event.
        /// </summary>
        protected string _guid;
        /// <summary>
        /// Holds nearly all device data. Most public properties below read or write its fields
        /// directly, and InternalPrinterStruct exposes it whole.
        /// </summary>
        protected ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT _transportStruct;
        /// <summary>
        /// Set once from DetectConnectionType. GetTreeDataBegin uses it to choose between the USB
        /// and network stream paths, and DeviceDiscovery uses it to skip MAC capture for USB
        /// devices.
        /// </summary>
        protected ConnectionType _connection;
        /// <summary>
        /// Port used for network streams. OpenNetworkConnection treats null or empty as "80", and
        /// HandleRedirect sets "443" after an https redirect, which switches later connections to
        /// the TLS stream.
        /// </summary>
        protected string _port;

        protected string _ipAddressOfHost;

        /// <summary>
        /// Marked volatile so a write on one thread is seen by readers on others.
        /// NotifyClientofConnectionState sets it, and every request method clears it when a proxy
        /// connection error comes back.
        /// </summary>
        protected volatile bool _deviceConnected;

        /// <summary>
        /// A non-null value switches every request method into emulation: GETs are answered from
        /// files in this folder, and POST, PUT and DELETE return canned 200 responses without
        /// contacting the device.
        /// </summary>
        protected string _emulationFolderLocation;

        /// <summary>
        /// Addresses from an earlier discovery. When DeviceDiscovery rediscovers a disconnected
        /// device it prefers this list over the enumeration addresses; a null or empty list falls
        /// back to the enumeration addresses.
        /// </summary>
        protected string[] _deviceAddressList;
        /// <summary>
        /// While true, DeviceDiscovery skips model gathering and only rediscovers the device when
        /// it is disconnected.
        /// </summary>
        protected bool _modelInfoGathered;

        /// <summary>
        /// Set by MACSet once a MAC is returned. While false, each successful discovery of a
        /// non-USB device tries to capture the MAC and persist it.
        /// </summary>
        protected bool _macAddressDiscovered;

        protected bool _isRegisteredForEvents;
        protected bool _canReceiveKickEvents;
        /// <summary>
        /// Starts as UnknownState and is the only input NotifyClientofConnectionState compares
        /// against. It is volatile for the same cross-thread visibility reason as _deviceConnected.
        /// </summary>
        private volatile HPDevice.NotifiedConnectionState _notifiedConnectionStateValue = NotifiedConnectionState.UnknownState;
        /// <summary>
        /// Decides which address fields UpdateDeviceIPAddressValues overwrites; while the value is
        /// Unknown, that method changes nothing.
        /// </summary>
        protected RenewedIPType _renewedIPValueType = RenewedIPType.Unknown;
        protected bool _is64bit;

        /// <summary>
        /// Shared by every device in the process: one mutex per device GUID, created on first use
        /// by AddDeviceGuid and passed to each queued ProcessDeviceRequest as its thread pool
        /// state. The volatile modifier covers only the field reference, so additions to the
        /// dictionary are serialized with AddGuidMutex.
        /// </summary>
        public static volatile System.Collections.Generic.Dictionary<string, System.Threading.Mutex> MutexPerDeviceList = new Dictionary<string, Mutex>();
        /// <summary>
        /// Serializes the check-then-add in AddDeviceGuid, so two threads sending their first
        /// request for the same device cannot both try to insert the same key.
        /// </summary>
        static private volatile Mutex AddGuidMutex = new Mutex();
        #endregion

        #region Abstract Methods

        /// <summary>
        /// Subclass hook that returns true when model information could be read from the device.
        /// DeviceDiscovery calls it first, and calls it again after a successful DiscoverDevice
        /// run.
        /// </summary>
        protected abstract bool DoModelInfoGathering();

        /// <summary>
        /// Subclass hook returning the device MAC, or null when none is known; MACSet treats null
        /// as not found and leaves existing state untouched.
        /// </summary>
        protected abstract string MACPing();
        public abstract bool USBPing();

        /// <summary>
        /// Event listener hooks for subclasses; IsRegisteredForEvents reports the protected
        /// _isRegisteredForEvents flag.
        /// </summary>
        public abstract bool RegisterEventListener();
        public abstract bool ProcessEvents();
        public abstract bool UnregisterEventListener();

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the device from an enumeration record, and the order of steps matters. The GUID
        /// must exist before ProcessRawEnumData copies it into the struct, and DetectConnectionType
        /// reads szPortName from the struct, so it can only run once _transportStruct is assigned.
        /// Null EnumData throws NullReferenceException before any field is set.
        /// </summary>
        public HPDevice(PRINTER_INFO EnumData, string IPAddressOfHost, string emulate)
        {
            DebugOutput.WriteLine("HPDevice: Constructor - Entering.", 3);
            if (EnumData != null)
            {
                DebugOutput.WriteLine("HPDevice: Constructor - Enum Data isn't null continue.", 3);
                Guid g = Guid.NewGuid();
                _guid = g.ToString();
                _transportStruct = ProcessRawEnumData(EnumData);
                _connection = DetectConnectionType();
                // Assigns the same value _connection already holds, through the private setter.
                this.ConnectionType = _connection;
                _ipAddressOfHost = IPAddressOfHost;
                // Runs after the connection type is known, so the logged type is the final
                // classification.
                EmitEnumData();
                EmulationFolderLocation = emulate;
                _is64bit = Environment.Is64BitProcess;
                DebugOutput.WriteLine("HPDevice() constructor - _is64bit = {0}", 3, _is64bit.ToString());
            }
            else
            {
                DebugOutput.WriteLine("HPDevice: Constructor - Exiting.", 3);
                throw new System.NullReferenceException("HPDevice: Constructor() - EnumData cannot be null");
            }
            DebugOutput.WriteLine("HPDevice: Constructor - Exiting.", 3);
        }

        #endregion

        #region DeviceDiscovery
        /// <summary>
        /// Handles three cases. On a first run it tries DoModelInfoGathering directly; if that
        /// fails it locates the device with DiscoverDevice and gathers again, so true needs both
        /// steps to succeed. If model info was gathered before but the device is now disconnected,
        /// it only rediscovers. If the device is connected, it returns true without any I/O. The
        /// result then becomes the new connection state passed to NotifyClientofConnectionState.
        /// </summary>
        public bool DeviceDiscovery()
        {
            DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Entering.", 3, PortName);
            bool returnValue = false;

            //Step 1

            if (!_modelInfoGathered)
            {
                DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - gathering model info", 3, PortName);
                if (!DoModelInfoGathering())
                {
                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - discovering device.", 3, PortName);
                    // DiscoverDevice receives this device, the port name, the enumeration
                    // addresses and the current MAC to search with; its Discover result becomes
                    // the outcome unless the second gathering fails.
                    DiscoverDevice discover = new DiscoverDevice(this, _connection, PortName, _transportStruct.AddressListFromEnumeration, MAC);
                    returnValue = discover.Discover();

                    if (returnValue)
                    {
                        if (!DoModelInfoGathering())
                        {
                            returnValue = false;
                        }
                    }
                }
                else
                {
                    // Direct success means the current Address answered, so it is persisted under
                    // the port name, where ProcessRawEnumData will read it first next time.
                    AppUtilities.SetPersistedValue(PortName, AdapterProperty.IpAddress, Address);
                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - model info gathered", 3, PortName);
                    returnValue = true;
                }
            }
            else if (!_deviceConnected)
            {
                DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - device previously discovered, but now disconnected", 3, PortName);
                DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - re-discovering device.", 3, PortName);
                DiscoverDevice discover = null;
                // Addresses learned by an earlier discovery take precedence; an empty or null list
                // falls back to the addresses from enumeration.
                if ((_deviceAddressList != null) && (_deviceAddressList.Length > 0))
                {
                    discover = new DiscoverDevice(this, _connection, PortName, _deviceAddressList, MAC);
                }
                else
                {
                    discover = new DiscoverDevice(this, _connection, PortName, _transportStruct.AddressListFromEnumeration, MAC);
                }

                returnValue = discover.Discover();
            }
            else
            {
                // Already connected: reported as found, and nothing on the device is queried.
                returnValue = true;
            }

            //Step 2
            //"returnValue" is set right after DeviceDiscovery() returns. So the variable is both connected device detection result and the device status. 
            //Set the related properties of printer transport structure and we can compare that with last one to check if we need to notify client for the device status change.
            if ((returnValue) && (!_macAddressDiscovered) && (_connection != ConnectionType.USB) && (this.MACSet()))
            {
                //record the mac and new ip relationship to registry
                AppUtilities.SetPersistedValue(PortName, AdapterProperty.MacAddress, MAC);
                // UpdateDeviceIPAddressValues copies DeviceAddressList into the struct's address
                // lists, and makes its first entry the Address, but only when RenewedIPValueType
                // is known and the list is non-empty.
                UpdateDeviceIPAddressValues(this.DeviceAddressList, true);
                // After that update Address may differ from the stored IP. The stored value is
                // rewritten only when one already exists, so a port with no stored IP does not get
                // one here.
                string persistedIP = AppUtilities.GetPersistedValue(PortName, AdapterProperty.IpAddress);
                //the address on server memory should be same as the one in registry
                if (!String.IsNullOrEmpty(persistedIP) && Address != persistedIP)
                    AppUtilities.SetPersistedValue(PortName, AdapterProperty.IpAddress, Address);
            }
            // Called on every path, including an unchanged state, so _transportStruct.Connected is
            // refreshed after each discovery.
            this.NotifyClientofConnectionState(returnValue);

            DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Exiting.", 3, PortName);
            return returnValue;
        }
        /// <summary>
        /// Compares the latest result with the last notified state, not with _deviceConnected, and
        /// fires only on a change. Example: notified DeviceConnected and a latest value of false
        /// sets _deviceConnected false, records DeviceDisconnected, fires Offline and returns true.
        /// A second call with false finds no change, fires nothing and returns false.
        /// </summary>
        protected bool NotifyClientofConnectionState(bool latestDeviceConnectionState)
        {
            bool notifiedBeforeDeviceConnectionState; //Step 1. Get notified device connection state, will be used to compare with the latest one.
            ServiceCommunicator.ConnectionState newConnectionState = ServiceCommunicator.ConnectionState.Online;
            bool connectionStateChanged = false;
            // UnknownState and DeviceDisconnected both map to false, so a first discovery that
            // fails sends no Offline event, while a first success sends Online.
            if (NotifiedConnectionState.DeviceConnected == NotifiedConnectionStateValue)
            {
                notifiedBeforeDeviceConnectionState = true;
            }
            else if (NotifiedConnectionState.DeviceDisconnected == NotifiedConnectionStateValue)
            {
                notifiedBeforeDeviceConnectionState = false;
            }
            else
            {
                notifiedBeforeDeviceConnectionState = false;
            }

            if (notifiedBeforeDeviceConnectionState != latestDeviceConnectionState) //Step 2. Compare latest connection state with the notified one.
            {
                // If different, sets proper new connectionState and fires event afterwards.
                // Otherwise, nothing happen.
                DebugOutput.WriteLine("HPDEVICE: DEVICEDISCOVERY({0}) - discovery returned a different value than _deviceConnected flag: RV == {1}, _deviceConnected == {2} at {3}", 3,
                    this.PortName, latestDeviceConnectionState.ToString(), _deviceConnected.ToString(), DateTime.Now.ToString("HH:mm:ss.f"));
                connectionStateChanged = true;
                // _deviceConnected is written only when the notified state changes; otherwise it
                // keeps whatever value it already had.
                _deviceConnected = latestDeviceConnectionState;
                if (latestDeviceConnectionState) //Device re online
                {
                    newConnectionState = ServiceCommunicator.ConnectionState.Online;
                    this.NotifiedConnectionStateValue = NotifiedConnectionState.DeviceConnected;
                }
                else //Device offline
                {
                    newConnectionState = ServiceCommunicator.ConnectionState.Offline;
                    this.NotifiedConnectionStateValue = NotifiedConnectionState.DeviceDisconnected;
                }
            }

            // Copies _deviceConnected rather than the argument into the struct, so the two always
            // agree after this call.
            _transportStruct.Connected = _deviceConnected;

            if (connectionStateChanged)
            {
                //Step 4. Fire ConnectionChangeEvent to notify client
                DebugOutput.WriteLine("HPDevice: DeviceRediscovery({0}) - Firing ConnectionChange Event.", 3, PortName);
                // Sends the instance GUID so subscribers shared by many devices can tell which one
                // changed.
                FireConnectionChangeEvent(_guid, newConnectionState);
            }

            DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Exiting.", 3, PortName);
            return connectionStateChanged;
        }

        /// <summary>
        /// Invokes every subscriber synchronously on the caller's thread, from a local copy of the
        /// delegate. An exception thrown by a handler propagates to the method that triggered the
        /// notification.
        /// </summary>
        protected void FireConnectionChangeEvent(string Guid, ServiceCommunicator.ConnectionState connectionState)
        {
            DeviceConnectionChange connectionChange = this.ConnectionChange;
            if ((connectionChange != null) && (connectionChange.GetInvocationList().Length > 0))
            {
                connectionChange(Guid, connectionState);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The private setter means only code inside this class can reclassify the connection.
        /// </summary>
        public ConnectionType ConnectionType
        {
            get { return _connection; }
            private set { _connection = value; }
        }

        /// <summary>
        /// Calls the subclass MACPing on every call. A non-null result, including an empty string,
        /// overwrites the struct MAC, sets _macAddressDiscovered and returns true; null changes
        /// nothing and returns false.
        /// </summary>
        public bool MACSet()
        {
            DebugOutput.WriteLine("HPDevice: MACSet({0}) - Entering Method", 3, PortName);

            bool valueReturned = false;
            string macAddress = MACPing();

            if (macAddress != null)
            {
                DebugOutput.WriteLine("HPDevice: MACSet({0}) - Setting MAC to {1}", 3, PortName, macAddress);
                _transportStruct.MacAddress = macAddress;
                _macAddressDiscovered = true;
                valueReturned = true;
            }

            DebugOutput.WriteLine("HPDevice: MACSet({0}) - Exiting Method", 3, PortName);

            return valueReturned;
        }

        /// <summary>
        /// Copies the enumeration fields into a new transport struct. FriendlyNames gets two slots,
        /// of which only the first is filled. Address is chosen in order: the IP persisted for the
        /// port name, else the first enumeration address, else left unset. Example: persisted A
        /// with list [B, C] gives A; nothing persisted gives B; nothing persisted and an empty list
        /// leaves Address null.
        /// </summary>
        protected PRINTER_INFORMATION_TRANSPORT_STRUCT ProcessRawEnumData(PRINTER_INFO EnumData)
        {
            DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Entering.", 3);
            PRINTER_INFORMATION_TRANSPORT_STRUCT pTransportStruct = new PRINTER_INFORMATION_TRANSPORT_STRUCT();

            pTransportStruct.GUID = _guid;
            pTransportStruct.Attributes = EnumData.Attributes;
            pTransportStruct.dwPortNum = EnumData.dwPortNum;

            pTransportStruct.FriendlyNames = new string[2];
            pTransportStruct.FriendlyNames[0] = EnumData.szPrinterName;
            pTransportStruct.IPv6Addresses = EnumData.IPv6Addresses;
            pTransportStruct.MacAddress = EnumData.MacAddress;
            pTransportStruct.szDriverName = EnumData.szDriverName;
            pTransportStruct.szHostName = EnumData.szHostName;
            pTransportStruct.AddressListFromEnumeration = EnumData.AddressList;

            DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Before IP Addresses.", 3);

            // Try to read the IP from the registry
            string registryIp = AppUtilities.GetPersistedValue(EnumData.szPortName, AdapterProperty.IpAddress);
            if (!String.IsNullOrEmpty(registryIp))
            {
                // Use the IP from the registry.
                DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - using persisted IP address: {0}", 3, registryIp);
                pTransportStruct.Address = registryIp;
            }
            else if (EnumData.AddressList != null && pTransportStruct.AddressListFromEnumeration != null && pTransportStruct.AddressListFromEnumeration.Length > 0)
            {
                // Use the first IP from the enumeration list.
                DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - using first IP address from enumeration: {0}", 3, pTransportStruct.AddressListFromEnumeration[0]);
                pTransportStruct.Address = pTransportStruct.AddressListFromEnumeration[0];
            }


            pTransportStruct.szPortName = EnumData.szPortName;
            pTransportStruct.szPrinterName = EnumData.szPrinterName;

            // When called from the constructor, DetectConnectionType runs afterwards and sets
            // IsNetworked again, so that value is the one that remains.
            if ((_connection == ConnectionType.WSD) || (_connection == ConnectionType.NETWORK))
            {
                pTransportStruct.IsNetworked = true;
            }
            else
            {
                pTransportStruct.IsNetworked = false;
            }

            DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Exiting.", 3);
            return pTransportStruct;
        }

        /// <summary>
        /// Classifies the port by case-insensitive substring tests in a fixed order: "usb" anywhere
        /// or a "dot4" prefix means USB, then "wsd", then "file", and any other name means network.
        /// The first match wins, so a name containing both "usb" and "file" is USB. It also sets
        /// IsNetworked on the struct, and requires szPortName to be non-null.
        /// </summary>
        protected ConnectionType DetectConnectionType()
        {
            ConnectionType connection = ConnectionType.Unknown;
            string portName = _transportStruct.szPortName.ToLower();

            if (-1 != portName.IndexOf("usb") || portName.StartsWith("dot4"))
            {
                connection = ConnectionType.USB;
                _transportStruct.IsNetworked = false;
            }
            else if (-1 != portName.IndexOf("wsd"))
            {
                connection = ConnectionType.WSD;
                _transportStruct.IsNetworked = true;
            }
            else if (-1 != portName.IndexOf("file"))
            {
                connection = ConnectionType.FILE;
                _transportStruct.IsNetworked = false;
            }
            else
            {
                connection = ConnectionType.NETWORK;
                _transportStruct.IsNetworked = true;
            }

            return connection;
        }

        private void AddNewFriendlyName(string newFriendly)
        {
            return;
        }

        protected bool DetectInvalidIPv4Address()
        {
            DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - Entering Method", 3);

            bool returnValue = false;

            if (_transportStruct.Address != null)
            {
                _transportStruct.Address = _transportStruct.Address.Trim();

                if (Address.Equals("0.0.0.0"))
                {
                    DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - 0.0.0.0. address detected", 3);
                    returnValue = true;
                    SetAddress = null;
                }
            }

            DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - Exiting Method", 3);

            return returnValue;
        }

        /// <summary>
        /// Writes every enumeration field to the debug log at level 3. It reads FriendlyNames[0]
        /// without a check, relying on ProcessRawEnumData having created the array.
        /// </summary>
        protected void EmitEnumData()
        {
            DebugOutput.WriteLine("HPDevice: EmitEnumData - Starting the output of enum data", 3);

            DebugOutput.WriteLine("HPDevice: EmitEnumData - GUID {0}", 3, _transportStruct.GUID);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - Attributes {0}", 3, _transportStruct.Attributes);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - dwPortNum {0}", 3, _transportStruct.dwPortNum);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - FriendlyName {0}", 3, _transportStruct.FriendlyNames[0]);

            if (_transportStruct.IPv6Addresses != null)
            {
                foreach (string address in _transportStruct.IPv6Addresses)
                {
                    DebugOutput.WriteLine("HPDevice: EmitEnumData - IPv6Addresses {0}", 3, address);
                }
            }

            DebugOutput.WriteLine("HPDevice: EmitEnumData - MacAddress {0}", 3, _transportStruct.MacAddress);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - szPrinterName {0}", 3, _transportStruct.szPrinterName);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - szDriverName {0}", 3, _transportStruct.szDriverName);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - szHostName {0}", 3, _transportStruct.szHostName);

            if (_transportStruct.AddressListFromEnumeration != null)
            {
                foreach (string address in _transportStruct.AddressListFromEnumeration)
                {
                    DebugOutput.WriteLine("HPDevice: EmitEnumData - IPv4Addresses {0}", 3, address);
                }
            }

            DebugOutput.WriteLine("HPDevice: EmitEnumData - szPortName {0}", 3, _transportStruct.szPortName);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - szPrinterName {0}", 3, _transportStruct.szPrinterName);
            DebugOutput.WriteLine("HPDevice: EmitEnumData - Connection Type {0}", 3, _connection.ToString());
            DebugOutput.WriteLine("HPDevice: EmitEnumData - Done outputting enum data", 3);
        }

        #endregion
        #region Properties

        /// <summary>
        /// Reads and writes the same struct field as the write-only SetAddressListFromEnumeration.
        /// </summary>
        public string[] AddressList
        {
            get { return _transportStruct.AddressListFromEnumeration; }
            set { _transportStruct.AddressListFromEnumeration = value; }
        }

        public string MAC
        {
            get { return _transportStruct.MacAddress; }
        }

        /// <summary>
        /// Write-only; DetectInvalidIPv4Address clears the address through it, and
        /// UpdateDeviceIPAddressValues sets it to the first renewed address.
        /// </summary>
        public string SetAddress
        {
            set { _transportStruct.Address = value; }
        }

        public string[] SetAddressListFromEnumeration
        {
            set { _transportStruct.AddressListFromEnumeration = value; }

        }

        public string[] SetIPv6Addresses
        {
            set { _transportStruct.IPv6Addresses = value; }
        }

        public string[] SetIPv4Addresses
        {
            set { _transportStruct.IPv4Addresses = value; }
        }

        public RenewedIPType RenewedIPValueType
        {
            get { return _renewedIPValueType; }
            set { _renewedIPValueType = value; }
        }

        public string EmulationFolderLocation
        {
            get { return _emulationFolderLocation; }
            set { _emulationFolderLocation = value; }
        }

        public string Address
        {
            get { return _transportStruct.Address; }
        }

        public string DriverName
        {
            get { return _transportStruct.szDriverName; }
        }

        public string HostName
        {
            get { return _transportStruct.szHostName; }
        }

        /// <summary>
        /// Also the key under which the IP address and MAC are persisted.
        /// </summary>
        public string PortName
        {
            get { return _transportStruct.szPortName; }
        }

        public string PrinterName
        {
            get { return _transportStruct.szPrinterName; }
        }

        public string[] IPv6Addresses
        {
            get { return _transportStruct.IPv6Addresses; }
            set { _transportStruct.IPv6Addresses = value; }
        }

        public string DeviceGUID
        {
            get { return _guid; }
        }

        public PRINTER_INFORMATION_TRANSPORT_STRUCT InternalPrinterStruct
        {
            get { return _transportStruct; }
        }

        public string[] DeviceAddressList
        {
            get { return _deviceAddressList; }
        }

        public bool IsDeviceConnected
        {
            get { return _deviceConnected; }
        }

        /// <summary>
        /// Public setter: assigning UnknownState or DeviceDisconnected makes the next successful
        /// discovery fire Online again, because the comparison is made against this value.
        /// </summary>
        public HPDevice.NotifiedConnectionState NotifiedConnectionStateValue
        {
            get { return _notifiedConnectionStateValue; }
            set { _notifiedConnectionStateValue = value; }
        }
        public bool IsRegisteredForEvents
        {
            get { return _isRegisteredForEvents; }
        }
        public bool CanReceiveKickEvents
        {
            get { return _canReceiveKickEvents; }
            set { _canReceiveKickEvents = value; }
        }

        #endregion

        #region DeviceRequest
        /// <summary>
        /// In emulation, the part of the URI after the last '/' names a file in the emulation
        /// folder; its text is read and ASCII-encoded into a 200 response, or a one-byte body with
        /// "404" is returned when the file is missing. Otherwise the method makes sure a per-device
        /// mutex exists, queues a ProcessDeviceRequest on the thread pool, and blocks until that
        /// worker signals.
        /// </summary>
        public DeviceResponse GetRequest(DeviceRequest Request)
        {
            DebugOutput.WriteLine("HPDevice: GetRequest - Entering Method", 3);
            DebugOutput.WriteLine("HPDevice: GetRequest -- Request URI is:{0}", 3, Request.RequestUri);
            DebugOutput.WriteLine("HPDevice: GetRequest -- Request password is set:{0}", 3, !string.IsNullOrEmpty(Request.Password));
            DeviceResponse DevResponse = null;
            if (this.EmulationFolderLocation != null)
            {
                DebugOutput.WriteLine("HPDevice: GetRequest -- Getting request from File!", 3);

                // With no '/' in the URI, LastIndexOf returns -1 and the increment makes it 0, so
                // the whole URI is used as the file name. A trailing '/' gives an empty name, and
                // the resulting folder path is not an existing file, so the 404 branch runs.
                int lastIndexOf = Request.RequestUri.LastIndexOf('/');
                lastIndexOf++;
                int lengthOfSubString = Request.RequestUri.Length - lastIndexOf;
                string FileFromUri = Request.RequestUri.Substring(lastIndexOf, lengthOfSubString);

                string file = this.EmulationFolderLocation + Path.DirectorySeparatorChar + FileFromUri;

                DebugOutput.WriteLine("HPDevice: GetRequest -- Request File is:{0}", 3, file);

                FileInfo fi = new FileInfo(file);
                                
                if (fi.Exists == true)
                {
                    DebugOutput.WriteLine("HPDevice: GetRequest -- Found file that was requested, serving it back!", 3);
                    StreamReader fileOpen = fi.OpenText();
                    string returnValue = fileOpen.ReadToEnd();
                    fileOpen.Close();
                    fileOpen.Dispose();

                    byte[] byteArray;
                    System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                    // ASCIIEncoding replaces any character outside 7-bit ASCII with '?', so
                    // emulation files should hold plain ASCII.
                    byteArray = encoding.GetBytes(returnValue);

                    DevResponse = new DeviceResponse(byteArray, "200");
                }
                else
                {
                    DebugOutput.WriteLine("HPDevice: GetRequest -- File not found, 404ing back!", 3);
                    byte[] byteArray = new byte[1];
                    byteArray[0] = 33;
                    DevResponse = new DeviceResponse(byteArray, "404");
                }
            }
            else
            {
                // Uses this instance's GUID, so the first request of any kind creates the device's
                // mutex in the shared dictionary.
                string currentGuid = GetDeviceGuid();
                if (!string.IsNullOrEmpty(currentGuid))
                {
                    AddDeviceGuid(currentGuid);
                }

                DebugOutput.WriteLine("HPDevice: GetRequest -- Enter to despatching DeviceRequest:{0}", 3, Request.RequestUri);
                ManualResetEvent[] myResetEvents = new ManualResetEvent[1];

                myResetEvents[0] = new ManualResetEvent(false);
                ProcessDeviceRequest dev = new ProcessDeviceRequest(Request, myResetEvents[0], this, Request.TimeOut, HttpRequestType.HttpGetRequest);
                // The shared mutex dictionary travels as the thread pool state object, so the
                // worker can look up this device's mutex.
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(dev.ThreadPoolCallback), MutexPerDeviceList);
                // No timeout is given here; the only timeout passed is Request.TimeOut, handed to
                // ProcessDeviceRequest, and this thread waits until the worker sets the event.
                WaitHandle.WaitAny(myResetEvents);
                // The event has already been signalled, so closing it here releases its handle
                // without racing the worker.
                myResetEvents[0].Close();

                DevResponse = dev.DevResponse;

                DebugOutput.WriteLine("HPDevice: GetRequest -- Exit after despatching DeviceResponse:{0}", 3, DevResponse != null ? DevResponse.RawResponseCode : "deviceRespose is null");
            }

            // A proxy connection error marks the device offline locally without notifying
            // subscribers. Once model info has been gathered, the next DeviceDiscovery sees the
            // cleared flag and rediscovers the device.
            if (DevResponse != null && DevResponse.ResponseCode == DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR)
            {
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }

            DebugOutput.WriteLine("HPDevice: GetRequest - Exiting Method", 3);
            return DevResponse;
        }
        /// <summary>
        /// Acts only on a "301" status with a non-empty LOCATION header. A location starting with
        /// https, in any letter case, sets _port to "443" for every later connection this device
        /// opens. The new request keeps the original body and takes its URL from HttpRequest's
        /// parse of the location. Any other status, or an empty header, returns false with
        /// newRequest null.
        /// </summary>
        public bool HandleRedirect(DeviceRequest request, IHttpProxy proxy, out DeviceRequest newRequest)
        {
            bool returnValue = false;
            newRequest = null;
            if (proxy.Response.ResponseCode == "301")
            {
                string newLocation = (string)proxy.Response.Headers["LOCATION"];

                if (!string.IsNullOrEmpty(newLocation))
                {
                    if (newLocation.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        this._port = "443";
                    }
                    HttpRequest redirectedRequest = new HttpRequest(newLocation);
                    newRequest = new DeviceRequest(redirectedRequest.Url, request.Body, null);
                    returnValue = true;
                    DebugOutput.WriteLine("HPDevice: HandleRedirect - Redirected to {0}", 5, newLocation);
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Sends a batch of GETs and returns the responses in request order, or null when the list
        /// ends up empty. In emulation each request is answered from a file, exactly as in
        /// GetRequest. Otherwise all requests run at once on the thread pool, every one using the
        /// first request's TimeOut, and the method waits for all of them. Any proxy connection
        /// error marks the device disconnected.
        /// </summary>
        public ArrayList MultipleGetRequest(ArrayList Requests)
        {
            DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Entering Method", 3);

            ArrayList returnObject = new ArrayList();
            bool deviceDown = false;
            int timeOutValue = -1;

            if (this.EmulationFolderLocation != null)
            {
                foreach (DeviceRequest Request in Requests)
                {
                    DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Getting request from File!", 3);
                    if (timeOutValue < Request.TimeOut)
                        timeOutValue = Request.TimeOut;

                    int lastIndexOf = Request.RequestUri.LastIndexOf('/');
                    lastIndexOf++;
                    int lengthOfSubString = Request.RequestUri.Length - lastIndexOf;
                    string FileFromUri = Request.RequestUri.Substring(lastIndexOf, lengthOfSubString);

                    string file = this.EmulationFolderLocation + Path.DirectorySeparatorChar + FileFromUri;

                    DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Request File is:{0}", 3, file);

                    FileInfo fi = new FileInfo(file);

                    if (fi.Exists == true)
                    {
                        DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Found file that was requested, serving it back!", 3);
                        StreamReader fileOpen = fi.OpenText();
                        string returnValue = fileOpen.ReadToEnd();
                        fileOpen.Close();
                        fileOpen.Dispose();

                        byte[] byteArray;
                        System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                        byteArray = encoding.GetBytes(returnValue);

                        returnObject.Add(new DeviceResponse(byteArray, "200"));
                    }
                    else
                    {
                        DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- File not found, 404ing back!", 3);
                        byte[] byteArray = new byte[1];
                        byteArray[0] = 33;
                        returnObject.Add(new DeviceResponse(byteArray, "404"));
                    }
                }
                // In emulation an empty request list counts as the device being down, so it is
                // marked disconnected and null is returned.
                if (returnObject.Count == 0)
                    deviceDown = true;
            }
            else
            {
                #region THREADING_CODE

                // Live batches use the first request's TimeOut for every worker; -1 remains only
                // when the list is empty.
                if (Requests != null && Requests.Count > 0)
                {
                    DeviceRequest firstRequestToGetTimeOut = (DeviceRequest)Requests[0];
                    if (firstRequestToGetTimeOut.TimeOut != timeOutValue)
                        timeOutValue = firstRequestToGetTimeOut.TimeOut;
                }

                // Runs once per request with the same GUID, so only the first pass can add the
                // mutex and later passes find the key already present.
                foreach (DeviceRequest tempRequestToGetGuid in Requests)
                {
                    string currentGuid = GetDeviceGuid();
                    if (!string.IsNullOrEmpty(currentGuid))
                    {
                        AddDeviceGuid(currentGuid);
                    }
                }

                DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Enter to despatching DeviceRequest Count:{0}", 3, Requests.Count);

                // One reset event and one worker per request, stored at the same index, so
                // responses come back in input order.
                int totalNumberOfThreads = Requests.Count;
                ManualResetEvent[] myResetEvents = new ManualResetEvent[totalNumberOfThreads];
                ProcessDeviceRequest[] requestObjects = new ProcessDeviceRequest[totalNumberOfThreads];

                for (int index = 0; index < totalNumberOfThreads; ++index)
                {
                    myResetEvents[index] = new ManualResetEvent(false);
                    ProcessDeviceRequest dev = new ProcessDeviceRequest((DeviceRequest)Requests[index],
                                                                         myResetEvents[index], this,
                                                                         timeOutValue, HttpRequestType.HttpGetRequest);
                    requestObjects[index] = dev;

                    System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(dev.ThreadPoolCallback), MutexPerDeviceList);
                }
                // WaitAll accepts at most 64 handles, so a live batch larger than 64 requests
                // throws NotSupportedException here.
                WaitHandle.WaitAll(myResetEvents);
                foreach (ManualResetEvent resetEvent in myResetEvents)
                {
                    resetEvent.Close();
                }

                // Null responses are added as null entries, keeping each response at its request's
                // position.
                foreach (ProcessDeviceRequest tempDev in requestObjects)
                {
                    returnObject.Add(tempDev.DevResponse);
                    if (tempDev.DevResponse != null && tempDev.DevResponse.ResponseCode == DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR)
                    {
                        deviceDown = true;
                    }
                }

                DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Exit after despatching DeviceRequest Count:{0}", 3, returnObject.Count);
                #endregion
            }
            if (returnObject.Count == 0)
            {
                returnObject = null;
            }

            if (deviceDown)
            {
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }
            DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Exiting Method", 3);
            return returnObject;
        }

        /// <summary>
        /// In emulation, returns an empty 200 response that carries "/file/1" as its third
        /// argument, and nothing is written. Otherwise it runs the same queue-and-wait sequence as
        /// GetRequest with the POST verb, and a proxy connection error marks the device
        /// disconnected.
        /// </summary>
        public DeviceResponse PostRequest(DeviceRequest Request)
        {
            DebugOutput.WriteLine("HPDevice: PostRequest - Entering Method", 3);

            DeviceResponse DevResponse = null;

            if (this.EmulationFolderLocation != null)
            {
                DebugOutput.WriteLine("HPDevice: PostRequest -- Posting request to File!", 3);

                DevResponse = new DeviceResponse(System.Text.Encoding.ASCII.GetBytes(String.Empty), "200", "/file/1");
            }
            else
            {
                string currentGuid = GetDeviceGuid();
                if (!string.IsNullOrEmpty(currentGuid))
                {
                    AddDeviceGuid(currentGuid);
                }

                DebugOutput.WriteLine("HPDevice: PostRequest -- Enter to despatching DeviceRequest:{0}", 3, Request.RequestUri);
                ManualResetEvent[] myResetEvents = new ManualResetEvent[1];

                myResetEvents[0] = new ManualResetEvent(false);
                ProcessDeviceRequest dev = new ProcessDeviceRequest(Request, myResetEvents[0], this, Request.TimeOut, HttpRequestType.HttpPostRequest);
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(dev.ThreadPoolCallback), MutexPerDeviceList);
                WaitHandle.WaitAny(myResetEvents);
                myResetEvents[0].Close();

                DevResponse = dev.DevResponse;

                DebugOutput.WriteLine("HPDevice: PostRequest -- Exit after despatching DeviceResponseCode:{0}", 3, DevResponse != null ? DevResponse.RawResponseCode : "deviceRespose is null");
            }

            if (DevResponse != null && DevResponse.ResponseCode == DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR)
            {
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }

            DebugOutput.WriteLine("HPDevice: PostRequest - Exiting Method", 3);
            return DevResponse;
        }

        /// <summary>
        /// In emulation, writes the request body to the debug log and returns an empty 200
        /// response. Otherwise it queues a PUT worker and waits, as GetRequest does.
        /// </summary>
        public DeviceResponse PutRequest(DeviceRequest Request)
        {
            DebugOutput.WriteLine("HPDevice: PutRequest - Entering Method", 3);

            DeviceResponse DevResponse = null;

            if (this.EmulationFolderLocation != null)
            {
                DebugOutput.WriteLine("HPDevice: PutRequest -- Putting request to File!", 3);
                DebugOutput.WriteLine("HPDevice: PutRequest -- Put request contents: ", 3);
                DebugOutput.WriteLine(Request.Body, 3);

                DevResponse = new DeviceResponse(System.Text.Encoding.ASCII.GetBytes(String.Empty), "200");
            }
            else
            {
                string currentGuid = GetDeviceGuid();
                if (!string.IsNullOrEmpty(currentGuid))
                {
                    AddDeviceGuid(currentGuid);
                }
                DebugOutput.WriteLine("HPDevice: PutRequest -- Enter to despatching DeviceRequest:{0}", 3, Request.RequestUri);

                ManualResetEvent[] myResetEvents = new ManualResetEvent[1];

                myResetEvents[0] = new ManualResetEvent(false);
                ProcessDeviceRequest dev = new ProcessDeviceRequest(Request, myResetEvents[0], this, Request.TimeOut, HttpRequestType.HttpPutRequest);
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(dev.ThreadPoolCallback), MutexPerDeviceList);
                WaitHandle.WaitAny(myResetEvents);
                myResetEvents[0].Close();

                DevResponse = dev.DevResponse;

                DebugOutput.WriteLine("HPDevice: PutRequest -- Exit after despatching DeviceResponse:{0}", 3, DevResponse != null ? DevResponse.RawResponseCode : "deviceRespose is null");
            }

            if (DevResponse != null && DevResponse.ResponseCode == DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR)
            {
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }

            DebugOutput.WriteLine("HPDevice: PutRequest - Exiting Method", 3);
            return DevResponse;
        }

        /// <summary>
        /// In emulation, returns an empty 200 response and deletes nothing. Otherwise it queues a
        /// DELETE worker and waits, with the same disconnect handling as the other verbs.
        /// </summary>
        public DeviceResponse DeleteRequest(DeviceRequest Request)
        {
            DebugOutput.WriteLine("HPDevice: DeleteRequest - Entering Method", 3);

            DeviceResponse DevResponse = null;

            if (this.EmulationFolderLocation != null)
            {
                DebugOutput.WriteLine("HPDevice: DeleteRequest -- Deleting request from File!", 3);


                DevResponse = new DeviceResponse(System.Text.Encoding.ASCII.GetBytes(String.Empty), "200");
            }
            else
            {
                string currentGuid = GetDeviceGuid();
                if (!string.IsNullOrEmpty(currentGuid))
                {
                    AddDeviceGuid(currentGuid);
                }
                DebugOutput.WriteLine("HPDevice: DeleteRequest -- Enter to despatching DeviceRequest:{0}", 3, Request.RequestUri);

                ManualResetEvent[] myResetEvents = new ManualResetEvent[1];

                myResetEvents[0] = new ManualResetEvent(false);
                ProcessDeviceRequest dev = new ProcessDeviceRequest(Request, myResetEvents[0], this, Request.TimeOut, HttpRequestType.HttpDeleteRequest);
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(dev.ThreadPoolCallback), MutexPerDeviceList);
                WaitHandle.WaitAny(myResetEvents);
                myResetEvents[0].Close();

                DevResponse = dev.DevResponse;

                DebugOutput.WriteLine("HPDevice: DeleteRequest -- Exit after despatching DeviceResponse:{0}", 3, DevResponse != null ? DevResponse.RawResponseCode : "deviceRespose is null");
            }

            if (DevResponse != null && DevResponse.ResponseCode == DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR)
            {
                _deviceConnected = false;
                _transportStruct.Connected = false;
            }

            DebugOutput.WriteLine("HPDevice: DeleteRequest - Exiting Method", 3);
            return DevResponse;
        }

        #endregion

        #region Protected Methods
        /// <summary>
        /// Builds the raw GET request text from the URI and password through HttpRequest; unlike
        /// the other three builders, it sets no body.
        /// </summary>
        private string GenerateHttpGetRequest(DeviceRequest request)
        {
            HttpRequest protoRequest = new HttpRequest(request.RequestUri);
            protoRequest.Method = HttpRequest.MethodFilter.HTTP_GET;
            protoRequest.Password = request.Password;
            return protoRequest.Request;
        }
        /// <summary>
        /// Same as the GET builder, but with the POST method and the request body.
        /// </summary>
        private string GenerateHttpPostRequest(DeviceRequest request)
        {
            HttpRequest protoRequest = new HttpRequest(request.RequestUri);
            protoRequest.Method = HttpRequest.MethodFilter.HTTP_POST;
            protoRequest.Password = request.Password;
            protoRequest.Body = request.Body;
            return protoRequest.Request;
        }
        private string GenerateHttpPutRequest(DeviceRequest request)
        {
            HttpRequest protoRequest = new HttpRequest(request.RequestUri);
            protoRequest.Method = HttpRequest.MethodFilter.HTTP_PUT;
            protoRequest.Password = request.Password;
            protoRequest.Body = request.Body;
            return protoRequest.Request;
        }
        private string GenerateHttpDeleteRequest(DeviceRequest request)
        {
            HttpRequest protoRequest = new HttpRequest(request.RequestUri);
            protoRequest.Method = HttpRequest.MethodFilter.HTTP_DELETE;
            protoRequest.Password = request.Password;
            protoRequest.Body = request.Body;
            return protoRequest.Request;
        }
        /// <summary>
        /// Response with a null body and code "904". GetConnectionStream returns it when no stream
        /// could be opened.
        /// </summary>
        protected DeviceResponse Generate904Response()
        {
            DeviceResponse devResponse = null;
            devResponse = new DeviceResponse(null, "904");

            return devResponse;
        }
        #endregion

        #region GetTreeData
        /// <summary>
        /// For USB, opens the stream through OpenUsbConnection, which returns null unless a
        /// subclass overrides it. For network and WSD, it uses the IPv4 Address first, else the
        /// first IPv6 address, else returns null. File and unknown connections return null.
        /// Exceptions from OpenNetworkConnection propagate to the caller.
        /// </summary>
        private HPStream GetTreeDataBegin(int timeOut)
        {
            DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Entering Method", 3);

            HPStream returnStream;

            if (_connection == ConnectionType.USB)
            {
                returnStream = OpenUsbConnection(_transportStruct.szPortName, timeOut);
            }
            else if ((_connection == ConnectionType.NETWORK) || (_connection == ConnectionType.WSD))
            {
                string ipAddress = null;
                //try IPv4
                if (this.Address != null)
                    ipAddress = this.Address;
                //try IPv6
                else if (this.IPv6Addresses != null)
                    ipAddress = this.IPv6Addresses[0];


                if (ipAddress != null) //Check available IP address again
                    returnStream = OpenNetworkConnection(ipAddress, _port, timeOut);
                else
                    returnStream = null;
            }
            else
            {
                DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Exiting Method FAIL", 3);
                return null;
            }
            DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Exiting Method", 3);
            return returnStream;
        }

        /// <summary>
        /// Counterpart to GetConnectionStream: disposes the stream through CloseConnection, and
        /// does nothing for null.
        /// </summary>
        public void GetTreeDataEnd(HPStream connectionStream)
        {
            CloseConnection(connectionStream);
        }

        /// <summary>
        /// Base behaviour returns no stream; USB-capable subclasses override it.
        /// </summary>
        protected virtual HPStream OpenUsbConnection(String portName, int timeOut)
        {
            return null;
        }
        /// <summary>
        /// An empty port becomes "80". Exactly "443" opens a TLS stream using HostName together
        /// with the IP, and any other value opens a TCP stream on the parsed port. Example: _port
        /// null gives TCP on 80, and after an https redirect the port is "443", so TLS is used. A
        /// non-numeric port makes Int32.Parse throw FormatException, which is logged and rethrown.
        /// </summary>
        private HPStream OpenNetworkConnection(String ipAddr, String port, int timeOut)
        {
            DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Enter", 3);

            HPStream returnStream = null;
            try
            {
                DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - ipAddr: " + ipAddr + " port: " + port
                    , 3);
                if (string.IsNullOrEmpty(port))
                {
                    port = "80";
                    DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Setting to default 80 port", 3);
                }
                if (port.Equals("443"))
                {
                    returnStream = new TlsStream(this.HostName, ipAddr, timeOut);
                    DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Finished Making the TlsStream"
                        , 3);
                }
                else
                {
                    returnStream = new TcpStream(ipAddr, Int32.Parse(port), timeOut);
                    DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Finshed Making the TCPStream"
                        , 3);
                }
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - ERROR in making TCPStream", 3);
                DebugOutput.WriteLine("HPDevice EXCEPTION: " + e.Message, 3);

                throw e;
            }

            DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Exit", 3);
            return returnStream;
        }
        /// <summary>
        /// Disposes the stream through its Stream base type. Any exception, including a failed
        /// cast, is logged and swallowed, so cleanup never throws to the caller; null is ignored.
        /// </summary>
        protected virtual void CloseConnection(HPStream connectionStream)
        {
            DebugOutput.WriteLine("HPDevice: CloseConnection - Enter", 3);
            if (connectionStream != null)
            {
                try
                {
                    ((System.IO.Stream)connectionStream).Dispose();
                }
                catch (Exception e)
                {
                    DebugOutput.WriteLine("HPDevice: CloseConnection - Exception in closing connection: {0}", 3, e.Message);
                }
            }
            DebugOutput.WriteLine("HPDevice: CloseConnection - Exit", 3);
        }
        #endregion

        #region RemotingAPIS

        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so remoting never expires
        /// it while clients hold proxies to it.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        public string GetDeviceGuid()
        {
            return this.DeviceGUID;
        }

        /// <summary>
        /// Adds a mutex under the given key only when none exists, holding the global AddGuidMutex
        /// while it does so. It returns true only when this call added the entry, and false when
        /// the key was already present or Add threw. Every caller in this class passes the device
        /// GUID as the key.
        /// </summary>
        private bool AddDeviceGuid(string IP)
        {
            bool retrunValue = false;
            AddGuidMutex.WaitOne();
            if (!MutexPerDeviceList.ContainsKey(IP))
            {
                try
                {
                    MutexPerDeviceList.Add(IP, new Mutex());
                    retrunValue = true;
                }
                catch (Exception)
                {
                    retrunValue = false;
                }
            }
            AddGuidMutex.ReleaseMutex();

            return retrunValue;
        }

        #endregion

        #region ConnectionStream
        /// <summary>
        /// Set current USB device matched with request from web client to offline state, call this only when we try to establish connection with the specific device and failed
        /// </summary>
        public bool SetUSBDeviceConnectionStatus()
        {
            // Acts only while _deviceConnected is true: it reports the device as disconnected
            // through NotifyClientofConnectionState and returns true. That call fires Offline only
            // if the last notified state was DeviceConnected. No connection type is checked, so
            // this applies to network devices too.
            bool returnValue = false;
            if (this._deviceConnected)
            {
                DebugOutput.WriteLine("HPDEVICE: SETUSBDEVICECONNECTIONSTATUS -- Starts to set _deviceConnected=false at {0}", 3, DateTime.Now.ToString("HH:mm:ss.f"));
                NotifyClientofConnectionState(false);                
                returnValue = true;
            }

            return returnValue;
        }
        /// <summary>
        /// Returns true with an open stream, leaving devResponse untouched. On any exception it
        /// returns false, sets the stream to null, stores a 904 response, and marks the device
        /// offline. A null stream from GetTreeDataBegin makes the GetType logging call throw, so it
        /// ends in the same catch path as a failed connection.
        /// </summary>
        public bool GetConnectionStream(ref DeviceResponse devResponse, out HPStream connectionStream, int timeOut)
        {
            bool returnValue = false;
            try
            {
                DebugOutput.WriteLine("HPDevice: GetConnectionStream -- Starts to get ConnectionStream!", 3);
                connectionStream = GetTreeDataBegin(timeOut);
                DebugOutput.WriteLine("HPDevice: GetConnectionStream -- Gets ConnectionStream successfully - Stream :{0}", 3, connectionStream.GetType());
                returnValue = true;
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("HPDevice: GetConnectionStream - Exception connecting to device :: {0}", 3, e.Message);

                connectionStream = null;
                devResponse = Generate904Response();
                
                //As we can't directly connect to the device with current USB port, then just set the device in service memory to offline state
                SetUSBDeviceConnectionStatus();                
            }

            return returnValue;
        }
        #endregion

        #region Device IP Address Management
        /// <summary>
        /// Update _transportStruct properties using input deviceAddressList
        /// </summary>
        /// <param name="deviceAddressList">The device ip address list</param>
        public bool UpdateDeviceIPAddressValues(string[] deviceAddressList, bool hasToUpdateTransportAddressStructureAddress)
        {
            // Overwrites struct addresses only when RenewedIPValueType is known and the list is
            // non-empty. Example: IPV4 with [A, B] sets the enumeration list and the IPv4 list to
            // [A, B]; IPV6 sets the enumeration list and the IPv6 list; IPV4andIPV6 sets only the
            // enumeration list. With the flag set, Address then becomes A. Unknown, any other
            // type, or an empty list returns false and changes nothing.
            bool returnValue = false;
            if (RenewedIPValueType != RenewedIPType.Unknown)
            {
                if (deviceAddressList.Length > 0)
                {
                    if (RenewedIPValueType == RenewedIPType.IPV4)
                    {
                        this.SetAddressListFromEnumeration = deviceAddressList;
                        this.SetIPv4Addresses = deviceAddressList;
                        returnValue = true;
                    }
                    else if (RenewedIPValueType == RenewedIPType.IPV6)
                    {
                        this.SetAddressListFromEnumeration = deviceAddressList;
                        this.SetIPv6Addresses = deviceAddressList;
                        returnValue = true;
                    }
                    else if (RenewedIPValueType == RenewedIPType.IPV4andIPV6)
                    {  
                        this.SetAddressListFromEnumeration = deviceAddressList;
                        returnValue = true;
                    }
                }
            }

            // Address is replaced only after a list update actually happened, so a false result
            // never moves the device to a new address.
            if (returnValue)
            {
                if (hasToUpdateTransportAddressStructureAddress && deviceAddressList.Length > 0)
                {
                    SetAddress = deviceAddressList[0];
                }
            }
            return returnValue;
        }
        #endregion
    }
}
