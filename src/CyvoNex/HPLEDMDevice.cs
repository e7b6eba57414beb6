/*
 * Talks to a printer that uses the LEDM XML resource model, over USB or the network, through the
 * base device class's GET, POST, PUT and DELETE helpers. Most queries first need the discovery
 * tree. It is fetched lazily into _discoveryTree and then used to resolve the URIs for product
 * configuration, IO management, IO configuration, the event table and subscriptions. Model, serial
 * number, firmware version, MAC, hostname and address data land in the shared _transportStruct,
 * _deviceAddressList and RenewedIPValueType, and adapter details and the last seen aging stamp are
 * persisted per port name. Event registration creates or reuses a device subscription. On USB a
 * poller thread reports kicks, which trigger an event table read, an aging stamp check and one
 * queued notification per client in _syncdClients; network devices are handed to a UDP listener
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using HPServiceCommunicator;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using System.Net.Sockets;
using HPDebug = Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPTools.HPDebug;
using Com.HP.HPXML.DD;
using Com.HP.HPXML.DD.LEDMObjects;
using Com.HP.App.HPTools;
using Com.HP.App.HPToolkit.HPStreams;
using Com.HP.App.HPTools.LogTools;
using Com.HP.HPXML.DD.LEDMObjects.Eventing;
using Com.HP.HPXML.DD.LEDMObjects.IOMgmt;
using ProtocolType = Com.HP.HPXML.DD.LEDMObjects.Eventing.ProtocolType;

namespace CyvoNex
{
    /// <summary>
    /// Holds one device's connection, discovery and subscription state. Callers reach it through
    /// the base-class overrides (USBPing, MACPing, DoModelInfoGathering, ProcessEvents,
    /// RegisterEventListener, UnregisterEventListener) and through the public subscribe methods.
    /// </summary>
    public class HPLEDMDevice : HPDevice
    {
        /// <summary>
        /// The callback port, callback URI and retry duration fields are the values sent in network
        /// subscriptions. HandleNetworkEventRegistration passes them both to the duplicate check
        /// and to EventSubscribeNetwork, so changing one of them means existing device
        /// subscriptions stop matching and a new subscription is created.
        /// </summary>
        private String _defaultLEDMCallBackPortNumber;
        private String _defaultLEDMCallBackURI;
        private string _defaultLEDMRetryDuration;
        /// <summary>
        /// Absolute URL of the subscription this object created or adopted. Only its path is ever
        /// used (through Uri.AbsolutePath), so the scheme and host part only need to make the
        /// string parse. Null means no subscription is known, which makes the duplicate checks scan
        /// the device's subscription list instead.
        /// </summary>
        private string _ledmSubscriptionURL;
        /// <summary>
        /// Trailing segment of the subscription URL including its leading slash, e.g. "/ID1" from a
        /// URL ending in "/ID1". Here it is only written to the log.
        /// </summary>
        private string _ledmCurrentSubscriptionID;
        /// <summary>
        /// Dedicated thread running the interrupt poller; BeginUSBThreadListener replaces it only
        /// when it is null or no longer alive.
        /// </summary>
        private Thread _ledmUsbListeningThread;
        private Hashtable _syncdClients;
        /// <summary>
        /// Set true only by a successful GetDiscoveryTree and never cleared in this class. After
        /// one success, later methods reuse _discoveryTree without fetching it again, while USBPing
        /// fetches on every call and replaces the tree when that fetch succeeds.
        /// </summary>
        private bool _discoveryTreeRetrieved;
        private hpLedmDiscoveryTree _discoveryTree;
        /// <summary>
        /// Records whether OpenUsbConnection obtained the exclusive bulk lock and for which raw
        /// port name, so CloseConnection can release exactly that lock, and only once.
        /// </summary>
        private bool _exclusiveLockObtained;
        private String _rawUsbPortName;
        /// <summary>
        /// Poller whose PollForInterruptEvent runs on _ledmUsbListeningThread and raises
        /// LEDMUSBEventDelEvent on each device kick.
        /// </summary>
        private InterruptEventPoller _interruptPollingObj;
        /// <summary>
        /// Starts true, meaning no poller is running. BeginUSBThreadListener clears it when it
        /// starts a thread, and TearDownLedmUsbListeningThread sets it again after asking the
        /// poller to stop.
        /// </summary>
        private bool _usbListeningThreadTerminated;
        
        /// <summary>
        /// _logger is handed only to the 32-bit CompositeStream. _compStreamsInterface supplies the
        /// exclusive bulk lock and unlock calls used around USB streams.
        /// </summary>
        ILogger _logger;
        ICompStreamsInterface _compStreamsInterface;


        /// <summary>
        /// Sets fixed defaults, flags the transport record for this printer kind and picks the USB
        /// stream helper. No device I/O happens during construction.
        /// </summary>
        public HPLEDMDevice(PRINTER_INFO EnumData, String IPAddressOfHost, String emulate, Hashtable syncdClients)
            : base(EnumData, IPAddressOfHost, emulate)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: Constructor - Entering.", DebugLevels.LedmDevCommonFiles);

            // These string defaults feed network subscription creation and matching. _port is a
            // base-class field that is overwritten here.
            _defaultLEDMCallBackPortNumber = "3911";
            _defaultLEDMCallBackURI = String.Empty;
            _defaultLEDMRetryDuration = "1800";
            _port = "8080";
            _discoveryTreeRetrieved = false;

            // Only USB devices start out able to receive kick events. For USB the flag is set
            // again after every kick-triggered event table read that reaches the device.
            if (_connection == ConnectionType.USB)
            {
                CanReceiveKickEvents = true;
            }

            if (EnumData != null)
            {

                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: Constructor - Enum Data isn't null, continue.", DebugLevels.LedmDevCommonFiles);

                if (_transportStruct != null)
                {
                    _transportStruct.LedmPrinter = true;
                }

                // _syncdClients is assigned only when EnumData is non-null.
                // ProcessEventTableAndSendKick locks on this table and iterates it to notify
                // clients, so event delivery depends on a non-null EnumData at construction.
                _syncdClients = syncdClients;
            }


            _usbListeningThreadTerminated = true;
            
            _logger = new HPLogger(false);

            // Helper preference: the UIO helper whenever isPresent reports it, otherwise the
            // 64-bit or 32-bit helper chosen by _is64bit. The chosen helper serves every lock and
            // unlock call for the lifetime of this object.
            if (UIOUSBCompStreamInterface.isPresent())
            {
                _compStreamsInterface = new UIOUSBCompStreamInterface() ;
            }
            else if (_is64bit)
            {
                _compStreamsInterface = new USBCompStreamsInterface64();
            }
            else
            {
                _compStreamsInterface = new USBCompStreamsInterface();                
            }
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: Constructor - Exiting.", DebugLevels.LedmDevCommonFiles);
            
        }

        /// <summary>
        /// Opens the USB stream after first trying to take an exclusive bulk lock on the port for
        /// this device GUID. With the lock, the stream opens on the shimmed name "port[guid]", e.g.
        /// port "USB001" and GUID g give "USB001[g]". Without the lock, the plain port name is
        /// used. Both word sizes follow the same pattern; only the stream class differs, and the
        /// 32-bit class also takes the logger.
        /// </summary>
        protected override HPStream OpenUsbConnection(String portName, int timeOut)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OpenUsbConnection - Entering Method", DebugLevels.LedmDevCommonFiles);

            HPStream LedmUsbStream = null;

            try
            {
                String shimmedPortName = String.Format("{0}[{1}]", portName, _guid );

                // Reset before every attempt so that an unlocked open never leaves a stale true
                // behind that would make CloseConnection unlock. The raw name is kept because the
                // unlock call needs it.
                _exclusiveLockObtained = false;
                _rawUsbPortName = portName;
                if (_is64bit) // If this is 64-bit, just use the 64-BIT version of CompositeStream
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OpenUsbConnection - Creating LEDM USB stream (64-bit)", DebugLevels.LedmDevCommonFiles);

                    // The 180 is passed unchanged to the helper. A false return is not treated as
                    // an error; the stream simply opens on the plain port name.
                    bool shimExclusiveBulkLockRetVal = _compStreamsInterface.ExclusiveBulkLockShim(portName, _guid, 180);

                    if (shimExclusiveBulkLockRetVal)
                    {
                        // The flag is set only after the stream constructor has returned, so if
                        // construction throws, no lock is recorded as held.
                        LedmUsbStream = new CompositeStream64(shimmedPortName, timeOut);
                        _exclusiveLockObtained = true;
                    }
                    else
                    {
                        LedmUsbStream = new CompositeStream64(portName, timeOut);
                    }
                }
                else
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OpenUsbConnection - Creating LEDM USB stream (32-bit)", DebugLevels.LedmDevCommonFiles);
                    
                    bool shimExclusiveBulkLockRetVal = _compStreamsInterface.ExclusiveBulkLockShim(portName, _guid, 180);

                    if (shimExclusiveBulkLockRetVal)
                    {
                        LedmUsbStream = new CompositeStream(shimmedPortName, timeOut, _logger);
                        _exclusiveLockObtained = true;
                    }
                    else
                    {
                        LedmUsbStream = new CompositeStream(portName, timeOut, _logger);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from taking the lock or creating the stream propagates to the
                // caller, and no stream is returned.
                throw(ex);
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OpenUsbConnection - Exiting Method", DebugLevels.LedmDevCommonFiles);

            return LedmUsbStream;
        }

        /// <summary>
        /// Closes the stream through the base class first. Then, for USB only, it releases the
        /// exclusive bulk lock if OpenUsbConnection recorded one. Clearing both fields afterwards
        /// makes a second close a no-op as far as the lock is concerned.
        /// </summary>
        protected override void CloseConnection(HPStream connectionStream)
        {
            base.CloseConnection(connectionStream);

            if (_connection == ConnectionType.USB)
            {
                if (_exclusiveLockObtained && _rawUsbPortName != null)
                {
                    if (_is64bit)
                    {
                        _compStreamsInterface.ExclusiveBulkUnlockShim(_rawUsbPortName, _guid);
                    }
                    else
                    {
                        _compStreamsInterface.ExclusiveBulkUnlockShim(_rawUsbPortName, _guid);
                    }
                    _exclusiveLockObtained = false;
                    _rawUsbPortName = null;
                }
            }
        }

        /// <summary>
        /// Reads the product configuration resource and copies make and model, serial number and
        /// firmware version into _transportStruct. _modelInfoGathered turns true only when all
        /// three are non-empty. Because it is a field, once true it stays true and is returned even
        /// when a later call cannot reach the device or the discovery tree.
        /// </summary>
        protected override bool DoModelInfoGathering()
        {
            HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: DoModelInfoGathering({0}) - Entering Method", PortName), DebugLevels.LedmDevCommonFiles);
            String modelName = null;

            {
                // Fetches the discovery tree lazily. If that fails, the second check skips all
                // device work and the current value of _modelInfoGathered is returned.
                if (!_discoveryTreeRetrieved)
                {
                    GetDiscoveryTree();
                }
                if (_discoveryTreeRetrieved)
                {
                    // The resource path comes from the discovery tree by name rather than from a
                    // fixed path.
                    DeviceResponse response = GetRequest(new DeviceRequest(_discoveryTree.GetTreeUri("hpLedmProductConfigDyn"), null, null));

                    // Any response code other than PROXY_CONN_ERROR is accepted as long as a
                    // response exists and its body is non-empty; the parsed object must then
                    // report itself supported.
                    if (response != null && response.ResponseCode != DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
                    {
                        hpLedmProductConfigDyn ledmProductConfigDyn = new hpLedmProductConfigDyn(response.ResponseBuffer, _discoveryTree);

                        // verify the device came back with good data
                        if (ledmProductConfigDyn.Supported)
                        {
                            bool modelObtained = false;
                            bool serialNumberObtained = false;
                            bool versionObtained = false;

                            if (String.IsNullOrEmpty(ledmProductConfigDyn.MakeAndModel) == false)
                            {
                                modelName = ledmProductConfigDyn.MakeAndModel;
                                modelObtained = true;
                            }

                            if (String.IsNullOrEmpty(ledmProductConfigDyn.SerialNumber) == false)
                            {
                                // Serial number and version are written straight into the
                                // transport record when present. A missing value leaves the
                                // earlier value in place.
                                _transportStruct.SerialNumber = ledmProductConfigDyn.SerialNumber;
                                serialNumberObtained = true;
                            }

                            if (String.IsNullOrEmpty(ledmProductConfigDyn.FWVersionDate) == false)
                            {
                                _transportStruct.Version = ledmProductConfigDyn.FWVersionDate;
                                versionObtained = true;
                            }

                            // Example: model and serial number present but version empty leaves
                            // _modelInfoGathered unchanged. A first call then returns false, even
                            // though the transport record already holds the new model and serial
                            // number.
                            if (modelObtained == true)
                            {
                                if (serialNumberObtained == true)
                                {
                                    if (versionObtained == true)
                                    {
                                        _modelInfoGathered = true;
                                    }
                                }
                            }
                        }
                    }
                    if (modelName != null)
                    {
                        HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: DoModelInfoGathering({0}) - ModelName is: {1}", PortName, modelName), DebugLevels.LedmDevCommonFiles);
                    }
                    if (_transportStruct.SerialNumber != null)
                    {
                        HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: DoModelInfoGathering({0}) - SerialNumber is: {1}", PortName, _transportStruct.SerialNumber), DebugLevels.LedmDevCommonFiles);
                    }
                    if (_transportStruct.Version != null)
                    {
                        HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: DoModelInfoGathering({0}) - Version is: {1}", PortName, _transportStruct.Version), DebugLevels.LedmDevCommonFiles);
                    }
                    // Assigned even when null, so a failed or partial product configuration read
                    // clears a model name known from before.
                    _transportStruct.ModelName = modelName;

                    HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: DoModelInfoGathering({0}) - Exiting Method", PortName), DebugLevels.LedmDevCommonFiles);
                }
            }

            return _modelInfoGathered;
        }

        /// <summary>
        /// Returns the device MAC address and, as a side effect, refreshes the hostname, the
        /// address list and RenewedIPValueType. The IO management interface is preferred. The IO
        /// configuration tree is used when IO management is absent, or when reading IO management
        /// sets hasToUseIoConfigTree. Null is returned when no discovery tree can be fetched.
        /// </summary>
        protected override String MACPing()
        {
            HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: MACPing({0}) - Entering Method", PortName), DebugLevels.LedmDevCommonFiles);

            string macAddress = null;
            bool hasToUseIoConfigTree = false;
            // Reset first so that the address steps below start from Unknown and build up IPV4,
            // IPV6 or IPV4andIPV6 from what this ping finds.
            RenewedIPValueType = RenewedIPType.Unknown;


            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: MACPING("+PortName+") - _discoveryTreeRetrieved="+_discoveryTreeRetrieved.ToString(), DebugLevels.LedmDevCommonFiles);

            if (!_discoveryTreeRetrieved)
            {
                GetDiscoveryTree();
            }
            if (_discoveryTreeRetrieved)
            {
                if (IsIoMgmtSupported())
                {
                    macAddress = UpdateMACandIpAddrFromIOMgmt(ref hasToUseIoConfigTree);
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: MACPing(" + PortName + ") - " + "IsIoMgmtSupported()= TRUE and RV=" + (( String.IsNullOrEmpty(macAddress) == false)?macAddress: String.Empty ), DebugLevels.LedmDevCommonFiles);
                    // Example: IO management exists but its active profile query fails, which sets
                    // the flag and returns an empty MAC. If the tree also lists the IO config
                    // dynamic resource, that resource's MAC replaces the empty one; otherwise the
                    // next branch applies.
                    if (hasToUseIoConfigTree && IsIoConfigDynTreeSupported())
                    {
                        macAddress = UpdateMACandIPAddrFromIOConfig();
                        HPDebug.DebugOutput.WriteLine("HPLEDMDevice: MACPing(" + PortName + ") - " + "IsIoConfigDynTreeSupported()= TRUE and RV=" + ((String.IsNullOrEmpty(macAddress) == false) ? macAddress : String.Empty), DebugLevels.LedmDevCommonFiles);
                    }
                    else if (hasToUseIoConfigTree)
                    {
                        // The flag is set but no IO config tree exists, so the result is forced to
                        // an empty string. This applies even when IO management had produced a MAC
                        // before it set the flag.
                        macAddress = String.Empty;
                    }
                }
                else
                {
                    macAddress = UpdateMACandIPAddrFromIOConfig();
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: MACPing(" + PortName + ") - " + "IsIoMgmtSupported()= FALSE and RV=" + ((String.IsNullOrEmpty(macAddress) == false) ? macAddress : String.Empty), DebugLevels.LedmDevCommonFiles);
                }
            }

            HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: MACPing({0}) - Exiting Method", PortName), DebugLevels.LedmDevCommonFiles);
            return macAddress;
        }

        /// <summary>
        /// Both support checks only inspect the already-fetched discovery tree, so they need
        /// _discoveryTree to be set before they are called.
        /// </summary>
        private bool IsIoMgmtSupported()
        {
            return _discoveryTree.DoesInterfaceExist<hpLedmIoMgmt>();
        }

        private bool IsIoConfigDynTreeSupported()
        {
            return _discoveryTree.DoesTreeExist<hpLedmIoConfigDyn>();
        }

        /// <summary>
        /// Update LedmPrinter properties from the data gather in hpLedmIoMgmt interface
        /// </summary>
        /// <param name="hasToUseIoConfigTree">true if need to read from IOConfig else false</param>
        /// <returns>MAC address of the printer</returns>
        private String UpdateMACandIpAddrFromIOMgmt(ref bool hasToUseIoConfigTree)
        {
            HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: UpdateMACandIpAddrFromIOMgmt({0}) - Entering Method", PortName), DebugLevels.LedmDevCommonFiles);

            string macAddress = null;

            DeviceResponse response = GetRequest(new DeviceRequest(_discoveryTree.GetInterfaceManifestUri<hpLedmIoMgmt>(), null, null));

            if (response != null && response.ResponseCode != DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
            {
                hpLedmIoMgmt ioMgmtConfig = new hpLedmIoMgmt(response.ResponseBuffer, _discoveryTree);

                // verify the data obtained from device is valid
                if (ioMgmtConfig.Supported)
                {
                    macAddress = GetandPersistMACIPValues(ioMgmtConfig, ref hasToUseIoConfigTree);
                }
            }

            HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: UpdateMACandIpAddrFromIOMgmt({0}) - Exiting Method", PortName), DebugLevels.LedmDevCommonFiles);
            return macAddress;
        }

       /// <summary>
        /// Retrieves MAC address and persists the adapter information
        /// </summary>
        /// <param name="ioMgmtConfig">hpLedmIoMgmt instance</param>
        /// <param name="hasToUseIoConfigTree">if true we need to get further info from IOComfig tree</param>
        private string GetandPersistMACIPValues(hpLedmIoMgmt ioMgmtConfig, ref bool hasToUseIoConfigTree)
        {
          HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: GetandPersistMACIPValues({0}) - Entering Method", PortName), DebugLevels.LedmDevCommonFiles);

            string macAddress = string.Empty;
            HPDevice.AdapterType aType = HPDevice.AdapterType.UnkownState;

            Adapters adapters = new Adapters();
            Com.HP.HPXML.DD.LEDMObjects.LedmManifestHelper.ManifestDetails manifest = ioMgmtConfig.GetAdaptersManifestDetails();
                       
            DeviceResponse response = GetRequest(new DeviceRequest(manifest.Uri, null, null));

            // get the list of adapter in the printer
            Com.HP.HPXML.DD.LEDMObjects.IOMgmt.Adapters returnAdapters = ioMgmtConfig.GetAdapters(response.ResponseBuffer);

            // Cleared up front so that addresses from an earlier ping never survive; the loop
            // rebuilds the list from the adapters.
            _deviceAddressList = null;

            for (int i = 0; i < returnAdapters.Adapter.Length; i++)
            {
                Com.HP.HPXML.DD.LEDMObjects.IOMgmt.Adapter adapter = returnAdapters.Adapter[i];
              
                // only if the adapter is connected to the printer
                if (adapter.HardwareConfig.IsConnectedSpecified && adapter.HardwareConfig.IsConnected)
                {
                  // Names are matched by substring in this order, so a name containing both "eth"
                  // and "wifi" is treated as Ethernet. The access point case reads the Ethernet
                  // active profile resource. Any other name keeps aType unknown and produces no
                  // entry.
                  if (adapter.HardwareConfig.Name.Contains("eth"))
                  {
                      manifest = ioMgmtConfig.GetEthActiveProfileManifestDetails();
                      aType = HPDevice.AdapterType.EthernetAdapter;
                  }
                  else if (adapter.HardwareConfig.Name.Contains("wifi"))
                  {
                      manifest = ioMgmtConfig.GetWifiActiveProfileManifestDetails();
                      aType = HPDevice.AdapterType.WifiAdapter;
                  }
                  else if (adapter.HardwareConfig.Name.Contains("accesspoint"))
                  {
                      manifest = ioMgmtConfig.GetEthActiveProfileManifestDetails();
                      aType = HPDevice.AdapterType.AccessPointAdapter;
                  }
                  else
                  {
                      aType = HPDevice.AdapterType.UnkownState;
                  }
				  
                  Adapter adapterTCP = null;
                  if (aType != HPDevice.AdapterType.UnkownState)
                  {
                      adapterTCP = new Adapter();
                      adapterTCP.MacAddress = adapter.HardwareConfig.MacAddress;

                      // store the global macaddress 
                      if (String.IsNullOrEmpty(macAddress))
                      {
                        macAddress = adapter.HardwareConfig.MacAddress;
                      }  

                      // get the active profile setting i.e., IPv4/IPv6        
                      response = GetRequest(new DeviceRequest(manifest.Uri, null, null));

                      Profile activeProfile = null;
                      // This request must return exactly RESP_OK. Any other outcome tells the
                      // caller to fall back to the IO config tree and abandons the whole walk, so
                      // entries already gathered for earlier adapters are not persisted.
                      if (response != null && response.ResponseCode == DeviceResponse.ResponseCodeEnum.RESP_OK && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
                      {
                        activeProfile = ioMgmtConfig.GetActiveProfile(response.ResponseBuffer);
                      }
                      else
                      {
                        hasToUseIoConfigTree = true;
                        HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: GetandPersistMACIPValues({0}) - error in Querying {1} from IOMgmt Interface", PortName, manifest.Uri), 1);
                        return string.Empty;
                      }

                    
                      // A profile that is missing, not explicitly selected, or without a network
                      // section adds no hostname or address. The adapter entry with its MAC is
                      // still added below.
                      if (activeProfile != null && activeProfile.IsSelectedSpecified && activeProfile.IsSelected && activeProfile.NetworkProfile != null)
                      {
                        // get the hostname and domain from IOConfigDyn tree and not hpLedmIoMgmt
                        // this is because host name is not found in IO Mgmt tree
                        manifest = ioMgmtConfig.GetIoConfigManifestDetails();
                        response = GetRequest(new DeviceRequest(manifest.Uri, null, null));

                        if (response != null &&  response.ResponseCode == DeviceResponse.ResponseCodeEnum.RESP_OK && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
                        {
                          IoConfig ioConfig = ioMgmtConfig.GetIOConfig(response.ResponseBuffer);

                          // Hostname rules: Manual uses the default hostname as-is. The automatic
                          // methods use the current hostname, falling back to the default
                          // hostname, and an empty result leaves the previous hostname untouched.
                          // Unspecified, or any method not listed, changes nothing.
                          if (ioConfig.IoDeviceConfig.CurrentHostnameConfigByMethod != ConfigMethod.Unspecified)
                          {
                            if (ioConfig.IoDeviceConfig.CurrentHostnameConfigByMethod == ConfigMethod.Manual)
                            {
                              _transportStruct.szHostName = ioConfig.IoDeviceConfig.DefaultHostname;
                              adapterTCP.HostName = ioConfig.IoDeviceConfig.DefaultHostname;
                            }
                            else if (ioConfig.IoDeviceConfig.CurrentHostnameConfigByMethod == ConfigMethod.Zeroconf ||
                                      ioConfig.IoDeviceConfig.CurrentHostnameConfigByMethod == ConfigMethod.Other ||
                                      ioConfig.IoDeviceConfig.CurrentHostnameConfigByMethod == ConfigMethod.Dhcp ||
                                      ioConfig.IoDeviceConfig.CurrentHostnameConfigByMethod == ConfigMethod.Bootp ||
                                      ioConfig.IoDeviceConfig.CurrentHostnameConfigByMethod == ConfigMethod.Dhcpv6 ||
                                      ioConfig.IoDeviceConfig.CurrentHostnameConfigByMethod == ConfigMethod.Slaac)
                            {
                              // Example: Hostname empty and DefaultHostname "X" gives "X". If both
                              // are empty the result is an empty string, which the next check
                              // discards.
                              string hostName = String.IsNullOrEmpty(ioConfig.IoDeviceConfig.Hostname) ? (String.IsNullOrEmpty(ioConfig.IoDeviceConfig.DefaultHostname) ? string.Empty : ioConfig.IoDeviceConfig.DefaultHostname) : ioConfig.IoDeviceConfig.Hostname;
                              if (String.IsNullOrEmpty(hostName) == false)
                              {
                                _transportStruct.szHostName = hostName;
                                adapterTCP.HostName = hostName;
                              }
                            }
                          }
                        }
                        else
                        {
                            HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: GetandPersistMACIPValues({0}) - error in Querying {1} from IOMgmt Interface", PortName, manifest.Uri), 1);
                            // Returns without setting hasToUseIoConfigTree, so MACPing takes the
                            // empty string as the MAC and does not consult the IO config tree.
                            return string.Empty;
                        }

                        // An enabled IPv4 address with non-empty text replaces _deviceAddressList
                        // with a one-element array and also becomes this adapter's IpAddress.
                        if (activeProfile.NetworkProfile.IPv4Network.IPv4Specified && activeProfile.NetworkProfile.IPv4Network.IPv4 == EnableDisable.Enable && !string.IsNullOrEmpty(activeProfile.NetworkProfile.IPv4Network.IPAddress))
                        {
                          _deviceAddressList = new string[1];
                          _deviceAddressList[0] = activeProfile.NetworkProfile.IPv4Network.IPAddress;
                          adapterTCP.IpAddress = activeProfile.NetworkProfile.IPv4Network.IPAddress;

                          // set the renewed ip value type to indicate that characteristic ip has been reported
                              if (RenewedIPValueType == RenewedIPType.Unknown)
                              {
                                  RenewedIPValueType = RenewedIPType.IPV4;
                              }
                              else if (RenewedIPValueType == RenewedIPType.AllJoynIPMessageActionDone )
                              {
                                  RenewedIPValueType = RenewedIPType.IPV4;
                              }
                              else if (RenewedIPValueType == RenewedIPType.IPV6)
                              {
                                  RenewedIPValueType = RenewedIPType.IPV4andIPV6;
                              }
                              else if (RenewedIPValueType == RenewedIPType.IPV4andIPV6)
                              {
                                  // this is just to let compiler know that all cases are handled
                              }
                              else 
                              {
                                  RenewedIPValueType = RenewedIPType.Unknown;
                              }
                        }

                        if (activeProfile.NetworkProfile.IPv6Network.IPv6Specified && activeProfile.NetworkProfile.IPv6Network.IPv6 == EnableDisable.Enable && !string.IsNullOrEmpty(activeProfile.NetworkProfile.IPv6Network.IPAddress))
                        {
                          // Grows the array by one element. The list is copied into a same-size
                          // temporary, a new array of length + 1 is allocated, the temporary is
                          // copied back, and the new address goes into the last slot. Example: a
                          // one-entry IPv4 list becomes two entries with the IPv6 address at index
                          // 1. With no list yet, the IPv6 address is the only entry.
                          if (_deviceAddressList == null)
                          {
                            _deviceAddressList = new string[1];
                          }
                          else
                          {
                            string[] tempList = new string[_deviceAddressList.Length];
                            Array.Copy(_deviceAddressList, tempList, _deviceAddressList.Length);
                            _deviceAddressList = new string[_deviceAddressList.Length + 1];
                            Array.Copy(tempList, _deviceAddressList, tempList.Length);
                          }
                          
                          _deviceAddressList[_deviceAddressList.Length - 1] = activeProfile.NetworkProfile.IPv6Network.IPAddress;
                          // When both families are enabled, the adapter's IpAddress ends up
                          // holding the IPv6 address, because this assignment runs after the IPv4
                          // one.
                          adapterTCP.IpAddress = activeProfile.NetworkProfile.IPv6Network.IPAddress;

                          // set the renewed ip value type to indicate that characteristic ip has been reported
                              if (RenewedIPValueType == RenewedIPType.Unknown)
                              {
                                  RenewedIPValueType = RenewedIPType.IPV6;
                              }
                              else if (RenewedIPValueType == RenewedIPType.AllJoynIPMessageActionDone || RenewedIPValueType == RenewedIPType.IPV4)
                              {
                                  RenewedIPValueType = RenewedIPType.IPV4andIPV6;
                              }
                              else if (RenewedIPValueType == RenewedIPType.IPV6)
                              {
                                  RenewedIPValueType = RenewedIPType.IPV6;
                              }
                              else if (RenewedIPValueType == RenewedIPType.IPV4andIPV6)
                              {
                                  // this is just to let compiler know that all cases are handled
                              }
                              else
                              {
                                  RenewedIPValueType = RenewedIPType.Unknown;
                              }

                          // if the ipv6 address is not sent and ipv6 isnt enabled then we nned to
                          // query the ipv6 address from IOConfigDyn tree
                        }
                        else if (activeProfile.NetworkProfile.IPv6Network.IPv6Specified && activeProfile.NetworkProfile.IPv6Network.IPv6 == EnableDisable.Enable && string.IsNullOrEmpty(activeProfile.NetworkProfile.IPv6Network.IPAddress))
                        {
                          // we can reach here if IO Mgmt is not version 1.0
                          hasToUseIoConfigTree = true;
                          // The walk continues after the flag is set, so MAC, hostname and IPv4
                          // data are still returned and persisted. MACPing then consults the IO
                          // config tree, or returns an empty string when that tree is missing.
                          HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: GetandPersistMACIPValues({0}) - profile.NetworkProfile.IPv6Network.IPAddress is null in {1}", PortName, manifest.Uri), 1);
                        }
                      }
                    }
                    
                    if (adapterTCP != null)
                    {
                        adapters.Adapter.Add(adapterTCP);
                    }
                }
            }

            // as a caller i should check for count >0 before writing, this conforms to the HP engineering guidelines
            if (adapters.Adapter.Count > 0)
            {
                // Persistence happens only when the loop finishes without an early return. An
                // empty adapter collection writes nothing, so previously persisted data stays in
                // place.
                AppUtilities.SetPersistedValue(PortName, adapters);
            }

            HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: GetandPersistMACIPValues({0}) -Exiting Method", PortName), DebugLevels.LedmDevCommonFiles);
            return macAddress;
        }

        /// <summary>
        /// Update LedmPrinter properties with the data from IOConfig interface
        /// </summary>
        /// <returns>MAC address of the printer</returns>
        private String UpdateMACandIPAddrFromIOConfig()
        {
            String _macAddress = null;

            DeviceResponse response = GetRequest(new DeviceRequest(_discoveryTree.GetTreeUri("hpLedmIoConfigDyn"), null, null));

              if (response != null)
              {
                  if (response.ResponseBuffer != null)
                  {
                      if (response.ResponseBuffer.Length > 0)
                      {
                          if (response.ResponseCode != DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR)
                          {
                              hpLedmIoConfigDyn ioConfigDyn = new hpLedmIoConfigDyn(response.ResponseBuffer, _discoveryTree);

                              if (ioConfigDyn.Supported)
                              {
                                  // A null or empty hardware address leaves the MAC null, while
                                  // hostname and addresses are still processed.
                                  if (ioConfigDyn.HardwareAddress != null)
                                  {
                                      if (ioConfigDyn.HardwareAddress.Equals(String.Empty) == false)
                                      {
                                          // 04/07/2011 - should always get the real Mac address back from the device, no need to test, set this DIRECTLY
                                          _macAddress = ioConfigDyn.HardwareAddress;
                                      }
                                  }

                                  //retrieving the hostname from CurrentHostnameConfigByMethod. for bug 27430=
                                  if (ioConfigDyn.CurrentHostnameConfigByMethod != ConfigMethod.Unspecified)
                                  {
                                      // Hostname by method: Manual takes the default hostname;
                                      // Zeroconf, Other, Bootp and Slaac take the current
                                      // hostname; Dhcp takes the IPv4 hostname; Dhcpv6 takes the
                                      // preferred IPv6 hostname. Each non-manual choice falls back
                                      // to the default hostname and then to an empty string.
                                      // Manual, Zeroconf, Dhcp and Dhcpv6 also require
                                      // CurrentHostnameConfigByMethodSupported, while Other, Bootp
                                      // and Slaac do not.
                                      if( ioConfigDyn.CurrentHostnameConfigByMethodSupported  &&
                                          ioConfigDyn.CurrentHostnameConfigByMethod == ConfigMethod.Manual )
                                      {
                                          _transportStruct.szHostName = ioConfigDyn.DefaultHostname;
                                      }
                                      else if( (ioConfigDyn.CurrentHostnameConfigByMethodSupported && ioConfigDyn.CurrentHostnameConfigByMethod == ConfigMethod.Zeroconf)  ||
                                                ioConfigDyn.CurrentHostnameConfigByMethod == ConfigMethod.Other ||
                                                ioConfigDyn.CurrentHostnameConfigByMethod == ConfigMethod.Bootp ||
                                                ioConfigDyn.CurrentHostnameConfigByMethod == ConfigMethod.Slaac )
                                      {
                                          // Unlike the IO management path, an empty fallback
                                          // result is written here, so this path can clear the
                                          // hostname.
                                          _transportStruct.szHostName = String.IsNullOrEmpty(ioConfigDyn.CurrentHostname) ? (String.IsNullOrEmpty(ioConfigDyn.DefaultHostname) ? string.Empty : ioConfigDyn.DefaultHostname) : ioConfigDyn.CurrentHostname;
                                      }
                                      else if(  ioConfigDyn.CurrentHostnameConfigByMethodSupported &&  ioConfigDyn.CurrentHostnameConfigByMethod == ConfigMethod.Dhcp )
                                      {
                                          _transportStruct.szHostName = String.IsNullOrEmpty(ioConfigDyn.Ipv4Hostname) ? (String.IsNullOrEmpty(ioConfigDyn.DefaultHostname) ? string.Empty : ioConfigDyn.DefaultHostname) : ioConfigDyn.Ipv4Hostname;
                                      }
                                      else if( ioConfigDyn.CurrentHostnameConfigByMethodSupported && ioConfigDyn.CurrentHostnameConfigByMethod == ConfigMethod.Dhcpv6 )
                                      {
                                          _transportStruct.szHostName = String.IsNullOrEmpty(ioConfigDyn.Ipv6PreferredHostName) ? (String.IsNullOrEmpty(ioConfigDyn.DefaultHostname) ? string.Empty : ioConfigDyn.DefaultHostname) : ioConfigDyn.Ipv6PreferredHostName;
                                      }                        

                                  }
                                  //Bug 64260- Available network setting is not
                                  //populated with right value
                                  _deviceAddressList = null;
                                  
                                
                                  // The list was just reset, so the IPv4 address always lands at
                                  // index 0 and IPv6 addresses are appended after it. Example: one
                                  // IPv4 and two IPv6 entries give a three-element array in that
                                  // order.
                                  if (ioConfigDyn.Ipv4Address != null)
                                  {
                                      
                                      if (ioConfigDyn.Ipv4Address.Equals(String.Empty) == false)
                                      {
                                          _deviceAddressList = new string[1];
                                          _deviceAddressList[0] = ioConfigDyn.Ipv4Address;

                                          // set the renewed ip value type to indicate that characteristic ip has been reported
                                          if (RenewedIPValueType == RenewedIPType.Unknown)
                                          {
                                              RenewedIPValueType = RenewedIPType.IPV4;
                                          }
                                          else if (RenewedIPValueType == RenewedIPType.AllJoynIPMessageActionDone)
                                          {
                                              RenewedIPValueType = RenewedIPType.IPV4;
                                          }
                                          else if (RenewedIPValueType == RenewedIPType.IPV6)
                                          {
                                              RenewedIPValueType = RenewedIPType.IPV4andIPV6;
                                          }
                                          else if (RenewedIPValueType == RenewedIPType.IPV4andIPV6)
                                          {
                                              // this is just to let compiler know that all cases are handled
                                          }
                                          else
                                          {
                                              RenewedIPValueType = RenewedIPType.Unknown;
                                          }
                                      }
                                  }

                                  // the valid data structure for Ipv6Address is not defined by LEDM but differ by device
                                  // version number, since client apps use non-link-local address we will distinguish those

                                  // MarvinCetus in LEDM 1.0
                                  if (ioConfigDyn.Version == LowEndDataModel.LEDMVersion.LEDM_1_0)
                                  {
                                      IPConfig1[] ledmIPv6Config = ioConfigDyn.GetIpv6IPConfigList();
                                      if (ledmIPv6Config != null)
                                      {
                                          // Every non-empty address is appended, link-local ones
                                          // included, and the IPv6 transition is applied each
                                          // time. Once IPV6 or IPV4andIPV6 is reached, repeating
                                          // the transition changes nothing.
                                          foreach (IPConfig1 ipv6IPConfig in ledmIPv6Config)
                                          {
                                              if (ipv6IPConfig.IPAddress != null)
                                              {
                                                  if (ipv6IPConfig.IPAddress.Equals(String.Empty) == false)
                                                  {
                                                      // NOTE: can get link-local address here
                                                      if (_deviceAddressList == null)
                                                      {
                                                          _deviceAddressList = new string[1];
                                                      }
                                                      else
                                                      {
                                                          string[] tempList = new string[_deviceAddressList.Length];
                                                          Array.Copy(_deviceAddressList, tempList, _deviceAddressList.Length);
                                                          _deviceAddressList = new string[_deviceAddressList.Length + 1];
                                                          Array.Copy(tempList, _deviceAddressList, tempList.Length);
                                                      }
                                                      _deviceAddressList[_deviceAddressList.Length - 1] = ipv6IPConfig.IPAddress;

                                                      // set the renewed ip value type to indicate that characteristic ip has been reported
                                                      if (RenewedIPValueType == RenewedIPType.Unknown)
                                                      {
                                                          RenewedIPValueType = RenewedIPType.IPV6;
                                                      }
                                                      else if (RenewedIPValueType == RenewedIPType.AllJoynIPMessageActionDone || RenewedIPValueType == RenewedIPType.IPV4)
                                                      {
                                                          RenewedIPValueType = RenewedIPType.IPV4andIPV6;
                                                      }
                                                      else if (RenewedIPValueType == RenewedIPType.IPV6)
                                                      {
                                                          RenewedIPValueType = RenewedIPType.IPV6;
                                                      }
                                                      else if (RenewedIPValueType == RenewedIPType.IPV4andIPV6)
                                                      {
                                                          // this is just to let compiler know that all cases are handled
                                                      }
                                                      else
                                                      {
                                                          RenewedIPValueType = RenewedIPType.Unknown;
                                                      }
                                                  }
                                              }
                                          }
                                      }
                                  }
                                  // MarvinCetus in LEDM 1.5 (LEDM version 1.0
                                  else if (ioConfigDyn.Version == LowEndDataModel.LEDMVersion.LEDM_1_5)
                                  {
                                      IPConfig2[] ledmIPv6Config2 = ioConfigDyn.GetIpv6IPConfigList2();
                                      if (ledmIPv6Config2 != null)
                                      {
                                          // Same append and transition logic as the 1.0 branch,
                                          // over the 1.5 list type.
                                          foreach (IPConfig2 ipv6IPConfig in ledmIPv6Config2)
                                          {
                                              if (ipv6IPConfig.IPAddress != null)
                                              {
                                                  if (ipv6IPConfig.IPAddress.Equals(String.Empty) == false)
                                                  {
                                                      // NOTE: can get link-local address here
                                                      if (_deviceAddressList == null)
                                                      {
                                                          _deviceAddressList = new string[1];
                                                      }
                                                      else
                                                      {
                                                          string[] tempList = new string[_deviceAddressList.Length];
                                                          Array.Copy(_deviceAddressList, tempList, _deviceAddressList.Length);
                                                          _deviceAddressList = new string[_deviceAddressList.Length + 1];
                                                          Array.Copy(tempList, _deviceAddressList, tempList.Length);
                                                      }
                                                      _deviceAddressList[_deviceAddressList.Length - 1] = ipv6IPConfig.IPAddress;

                                                      // set the renewed ip value type to indicate that characteristic ip has been reported
                                                      if (RenewedIPValueType == RenewedIPType.Unknown)
                                                      {
                                                          RenewedIPValueType = RenewedIPType.IPV6;
                                                      }
                                                      else if (RenewedIPValueType == RenewedIPType.AllJoynIPMessageActionDone || RenewedIPValueType == RenewedIPType.IPV4)
                                                      {
                                                          RenewedIPValueType = RenewedIPType.IPV4andIPV6;
                                                      }
                                                      else if (RenewedIPValueType == RenewedIPType.IPV6)
                                                      {
                                                          RenewedIPValueType = RenewedIPType.IPV6;
                                                      }
                                                      else if (RenewedIPValueType == RenewedIPType.IPV4andIPV6)
                                                      {
                                                          // this is just to let compiler know that all cases are handled
                                                      }
                                                      else
                                                      {
                                                          RenewedIPValueType = RenewedIPType.Unknown;
                                                      }
                                                  }
                                              }
                                          }
                                      }
                                  }
                              }
                          }
                      }
                  }
              }

              // Null when any of the gates failed or when the device reported no hardware address.
              return _macAddress;
        }


        #region USB

        /// <summary>
        /// A USB ping succeeds exactly when the discovery tree can be fetched, and a success also
        /// refreshes _discoveryTree.
        /// </summary>
        public override bool USBPing()
        {
            return GetDiscoveryTree();
        }

        /// <summary>
        /// Fetches the discovery tree from its fixed path; it is the only resource here not
        /// resolved through the tree itself. It needs exactly RESP_OK and a non-empty body. On
        /// failure the previous tree and flag are left as they were, so an earlier success still
        /// counts for every other method.
        /// </summary>
        private bool GetDiscoveryTree()
        {
            bool returnValue = false;

            DeviceResponse response = GetRequest(new DeviceRequest("/DevMgmt/DiscoveryTree.xml", null, null));

            if (response != null && response.ResponseCode == DeviceResponse.ResponseCodeEnum.RESP_OK && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
            {
                _discoveryTree = new hpLedmDiscoveryTree(response.ResponseBuffer);
                _discoveryTreeRetrieved = true;
                returnValue = true;

                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: GetDiscoveryTree(), discovery tree retrieved", DebugLevels.LedmDevCommonFiles);
            }
            else
            {
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: GetDiscoveryTree(), could NOT retrieve discovery tree", DebugLevels.LedmDevCommonFiles);
            }

            return returnValue;
        }

        /// <summary>
        /// Reads the event table and notifies clients synchronously on the calling thread. The
        /// response code is discarded and true is always returned.
        /// </summary>
        public override bool ProcessEvents()
        {
          HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: ProcessEvents({0}) - Entering Method", PortName), DebugLevels.LedmDevCommonFiles);

          ProcessEventTableAndSendKick();

          HPDebug.DebugOutput.WriteLine(String.Format("HPLEDMDevice: ProcessEvents({0}) - Exiting Method", PortName), DebugLevels.LedmDevCommonFiles);
          return true;
        }

        /// <summary>
        /// Reads the device event table and turns it into sub-packets. When IsAgingStampNew accepts
        /// them, it queues one notification per registered client on the thread pool, carrying the
        /// chosen sub-packet. Returns UNDEFINED_RESP_CODE when no discovery tree is available;
        /// otherwise returns the table request's code, even when nothing was sent. The USB kick
        /// path uses this code to tell a reachable device from a lost one.
        /// </summary>
        private DeviceResponse.ResponseCodeEnum ProcessEventTableAndSendKick()
        {

            if (!_discoveryTreeRetrieved)
            {
                GetDiscoveryTree();
            }
            if (!_discoveryTreeRetrieved)
            {
                return DeviceResponse.ResponseCodeEnum.UNDEFINED_RESP_CODE;
            }
            DeviceResponse eventTableResponse = GetRequest(new DeviceRequest(_discoveryTree.GetTreeUri("hpLedmEventTable"), null, null));

            // Only RESP_OK with a non-null, non-empty body is parsed. Exceptions from
            // ProcessLEDMEventTable propagate out of this method.
            if (eventTableResponse.ResponseCode == DeviceResponse.ResponseCodeEnum.RESP_OK)
            {
                if (eventTableResponse.ResponseBuffer != null)
                {
                    if (eventTableResponse.ResponseBuffer.Length > 0)
                    {
                        List<EventingPacket.SubPacket> packet = ProcessLEDMEventTable(eventTableResponse.ResponseBuffer);
                        EventingPacket eventPacket = new EventingPacket(DeviceGUID, packet);

                        EventingPacket.SubPacket eventPacketToSend = null;
                        if (IsAgingStampNew(eventPacket, ref eventPacketToSend))
                        {
                          HPDebug.DebugOutput.WriteLine("HPLEDMDevice: ProcessEventTableAndSendKick - Found Matching device that triggered Kick: " + InternalPrinterStruct.szPrinterName, DebugLevels.LedmDevCommonFiles);
                          
                          // Holding the table's own lock keeps the enumeration consistent with any
                          // other code that locks the same Hashtable. The notifications themselves
                          // run later on pool threads, after the lock has been released.
                          lock (_syncdClients)
                          {
                            foreach (ClientInfo info in _syncdClients.Values)
                            {
                              ThreadPool.QueueUserWorkItem(new WaitCallback(info.KickNotificationFromService), eventPacketToSend);
                            }
                          }
                        }
                    }
                }
            }

            return eventTableResponse.ResponseCode;
        }

        /// <summary>
        /// Determines whether the event packet carries a new aging stamp
        /// </summary>
        private bool IsAgingStampNew(EventingPacket eventPacket, ref EventingPacket.SubPacket returnSubPacket)
        {
          int newAgingStamp = 0;
          int currentCounter = 0;

          string agingStampToPersist = null;
          ServiceCommunicator.EventTypes eventType = ServiceCommunicator.EventTypes.Unknown;
          String eventURL = string.Empty;
          String eventResourceType = string.Empty;

          // Examine events for device (should only be 1 or 0)
          if (AreEventsPresentInPacket(eventPacket))
          {
            foreach (EventingPacket.SubPacket subPacket in eventPacket.ListOfEvents)
            {
              // for now, there is only ever one event at a time, but we loop through anyway in case this changes in the future
              // get the agingStamp

              if (subPacket.AgingStamp != null)
              {
                string agingStamp = subPacket.AgingStamp;
                // Split on '-' and parsed as two integers. A stamp without '-' or with non-numeric
                // parts throws from the index or from int.Parse, and this method does not catch
                // it. Every stamped sub-packet is parsed, not only alert table ones.
                string[] subStrings = agingStamp.Split('-');
                int agingStampValue = int.Parse(subStrings[0]);
                int counter = int.Parse(subStrings[1]);

                HPDebug.DebugOutput.WriteLine(" HPLEDMDevice.IsAgingStampNew(): Ageing Stamp = {0}", DebugLevels.LedmDevCommonFiles, subPacket.AgingStamp);

                if (subPacket.EventType == ServiceCommunicator.EventTypes.AlertTable)
                {
                  // set class variables to work with and send later
                  currentCounter = counter;
                  newAgingStamp  = agingStampValue;
                  // protect the parameter we'll need for the current
                  // port and newly read event type and update values
                  agingStampToPersist = agingStamp; 
                  returnSubPacket = subPacket;
                  // set local copies of packet data for later use
                  eventType = subPacket.EventType;
                  eventURL  = subPacket.URL;
                  eventResourceType = subPacket.ResourceType;
                }
                else
                {
                  //this is an unhandled event scenario.  simply ignore the event and move on
                  HPDebug.DebugOutput.WriteLine("HPLEDMDevice.IsAgingStampNew(): AgingStamp is NOT AlertTableChanged. ", DebugLevels.LedmDevCommonFiles);
                }
              }
              else
              {
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice.IsAgingStampNew(): no AgingStamp in subPacket!", DebugLevels.LedmDevCommonFiles);
              }
            }


            // agingStampToPersist stays null unless an AlertTable sub-packet carried a stamp, so
            // packets holding only other event types end here with false.
            if (!IsAgingStampPacketValid(agingStampToPersist))
            {
              HPDebug.DebugOutput.WriteLine("HPLEDMDevice.IsAgingStampNew(): AgingStamp is NOT valid.  Returning false.", DebugLevels.LedmDevCommonFiles);
              return false;
            }

            if (returnSubPacket == null)
            {
              returnSubPacket = new EventingPacket.SubPacket(eventType, agingStampToPersist, eventURL, eventResourceType, _guid);
            }

            // Stored stamp read from the per-port persisted settings; null or empty means nothing
            // has been recorded yet.
            string storedAgingStamp = GetPersistedAgingStamp();

            // this first branch is to handle the very first time we see an event since 
            if (!string.IsNullOrEmpty(storedAgingStamp))
            {
              // Decision table with stored stamp "120-3": new "121-0" has a higher value and is
              // accepted. New "120-4" or "120-2" has the same value but a different counter and is
              // accepted. New "120-3" matches both parts and is rejected. New "90-0" is lower and
              // is accepted as the new baseline, which is the reset case below.
              string[] compAgingStampArray = storedAgingStamp.Split('-');
              int compAgingStampValue = int.Parse(compAgingStampArray[0]);
              int compCurrentCounter = int.Parse(compAgingStampArray[1]);

              // this handles the current case.  we crossed over a 24 hour boundary, discard
              // this aging stamp, but record the new aging stamp, it's our new baseline
              if (newAgingStamp >= compAgingStampValue)
              {
                // must also guard a case where the new aging stamp equals the old one
                // and we can't be sure it was a new event having taken place.  check the count
                if (newAgingStamp == compAgingStampValue)
                {
                  // The count differs for every event, 0 to N in chronological order.
                  // This means that if the count matches for the same aging stamp, the event has already been consumed from the table
                  if (currentCounter != compCurrentCounter)
                  {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: IsAgingStampNew - Aging stamp is new: " + agingStampToPersist, DebugLevels.LedmDevCommonFiles);
                    SetPersistedAgingStamp(agingStampToPersist);
                    return true;
                  }
                }
                else
                {
                    // if the newAgingStamp is > the compAgingStampValue we are in the first day the new ageing stamp is in action 
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: IsAgingStampNew - Aging stamp is new: " + agingStampToPersist, DebugLevels.LedmDevCommonFiles);
                    SetPersistedAgingStamp(agingStampToPersist);
                    return true;
                }
              }
              else
              {
                // this is what goes on in the case where we lose power on the device, so the new aging stamp will be lower than what we have in memeory
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: IsAgingStampNew - Stored aging stamp value is greater than the highest value on the device.  Resetting stored valueto " + agingStampToPersist, DebugLevels.LedmDevCommonFiles);
                SetPersistedAgingStamp(agingStampToPersist);
                return true;
              }
            }
            else
            {
              // if we have no stored aging stamp, this is the first time through and we need to hang onto the aging stamp for comparison
              HPDebug.DebugOutput.WriteLine("HPLEDMDevice: IsAgingStampNew - Aging stamp is new: " + agingStampToPersist, DebugLevels.LedmDevCommonFiles);
              SetPersistedAgingStamp(agingStampToPersist);
              return true;
            }
          }
          else
          {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice.IsAgingStampNew(): no events in eventPacket, returning false", DebugLevels.LedmDevCommonFiles);
          }

          // if we get this far, return false
          returnSubPacket = null;
          return false;
        }

        /// <summary>
        /// True only for a non-null packet with a non-null, non-empty event list.
        /// </summary>
        private bool AreEventsPresentInPacket(EventingPacket eventPacket)
        {
          return 
              (
              (eventPacket != null  ) &&  
              (eventPacket.ListOfEvents != null ) && 
              (eventPacket.ListOfEvents.Count > 0) 
              );
        }

        private bool IsAgingStampPacketValid(string agingStamp)
        {
          // True for any non-null, non-empty stamp. String.Empty.CompareTo(null) returns a
          // positive value, so the null case passes the first test and is rejected by the second.
          return (((string.Empty.CompareTo(agingStamp) != 0) && (agingStamp != null)));
        }

        private string GetPersistedAgingStamp()
        {
          // Stamps are stored per port name under AdapterProperty.AgingStamp, so devices on
          // different ports keep separate baselines.
          string retVal = AppUtilities.GetPersistedValue(PortName, AdapterProperty.AgingStamp);
          return retVal;
        }

        private void SetPersistedAgingStamp(string agingStamp)
        {
          AppUtilities.SetPersistedValue(PortName, AdapterProperty.AgingStamp, agingStamp);
        }

        /// <summary>
        /// Deserializes the event table XML with XmlSerializer and emits one sub-packet per
        /// payload. Each sub-packet carries its event's aging stamp, the mapped category, the
        /// payload's resource URI and type, and the device GUID. An event with three payloads
        /// therefore yields three sub-packets with the same stamp. On any error the raw table is
        /// logged as UTF-8 text and the exception is rethrown.
        /// </summary>
        private List<EventingPacket.SubPacket> ProcessLEDMEventTable(Byte[] eventtablebuffer)
        {
            DebugOutput.WriteLine("Service: ProcessLEDMEventTable - Entering Method.", DebugLevels.LedmDevCommonFiles);

            Type serializeType = null;
            List<EventingPacket.SubPacket> packetToSend = new List<EventingPacket.SubPacket>();

            try
            {
                serializeType = typeof(EventTable);
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("Service: ProcessLEDMEventTable - Exception occurred while obtaining type for EventTable: {0}", DebugLevels.LedmDevCommonFiles, e.Message);
            }


            try
            {
                XmlSerializer serializer = new XmlSerializer(serializeType);

                MemoryStream stream = new MemoryStream(eventtablebuffer);

                DebugOutput.WriteLine("Service: ProcessLEDMEventTable - Just Before Deserialize.", DebugLevels.LedmDevCommonFiles);

                object obj = serializer.Deserialize(stream);

                EventTable evtTable = (EventTable)obj;

                if (evtTable.Event != null)
                {
                    foreach (Com.HP.HPXML.DD.LEDMObjects.Eventing.Event evt in evtTable.Event)
                    {
                        string agingStamp = evt.AgingStamp;
                        ServiceCommunicator.EventTypes eventType = ServiceCommunicator.EventTypes.Unknown;
                        // The qualified category takes precedence over the unqualified one. With
                        // neither specified the type stays Unknown, and IsAgingStampNew later
                        // ignores such sub-packets.
                        if (evt.EventCategorySpecified)
                        {
                            eventType = MapEventingType(evt.EventCategory.ToString());
                        }
                        else if (evt.UnqualifiedEventCategorySpecified)
                        {
                            eventType = MapEventingType(evt.UnqualifiedEventCategory.ToString());
                        }

                        // Added 12/07/11 for Bug 65514 - Distinguish button events better.
                        Com.HP.HPXML.DD.LEDMObjects.Eventing.Payload[] payloads = evt.Payload;
                        foreach (Com.HP.HPXML.DD.LEDMObjects.Eventing.Payload payload in payloads)
                        {
                            String resourceURI = payload.ResourceURI;
                            String resourceType = payload.ResourceType;
                            EventingPacket.SubPacket packet = new EventingPacket.SubPacket(eventType, agingStamp, resourceURI, resourceType, DeviceGUID);

                            packetToSend.Add(packet);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The buffer is decoded as UTF-8 only for the log line, so the failing XML can be
                // inspected alongside the message.
                string eventTable = System.Text.Encoding.UTF8.GetString(eventtablebuffer);
                DebugOutput.WriteLine("Service: ProcessLEDMEventTable - exception: {0}, event table: {1}", 1, e.Message, eventTable);
                throw e;
            }

            DebugOutput.WriteLine("Service: ProcessLEDMEventTable - Exiting Method.", DebugLevels.LedmDevCommonFiles);

            return packetToSend;
        }

        /// <summary>
        /// Maps category names, as produced by the enums' ToString, to service event types. Several
        /// names map to one type, e.g. "DeviceAlertTableChanged" and "AlertTableChanged" both give
        /// AlertTable. Matching is exact and case-sensitive, and anything else yields Unknown.
        /// </summary>
        private HPServiceCommunicator.ServiceCommunicator.EventTypes MapEventingType(string incoming)
        {
            ServiceCommunicator.EventTypes retVal = ServiceCommunicator.EventTypes.Unknown;
            switch (incoming)
            {
                case "AlertTableChanged":
                    retVal = ServiceCommunicator.EventTypes.AlertTable;
                    break;

                case "DeviceAlertTableChanged":
                    retVal = ServiceCommunicator.EventTypes.AlertTable;
                    break;

                case "DeviceEmailButtonEvent":
                    retVal = ServiceCommunicator.EventTypes.EmailButton;
                    break;

                case "JobEvent":
                    retVal = ServiceCommunicator.EventTypes.Job;
                    break;

                case "JobJobEvent":
                    retVal = ServiceCommunicator.EventTypes.Job;
                    break;

                case "DevicePowerUpEvent":
                    retVal = ServiceCommunicator.EventTypes.PowerUp;
                    break;

                case "PowerUpEvent":
                    retVal = ServiceCommunicator.EventTypes.PowerUp;
                    break;

                case "DeviceScanButtonEvent":
                    retVal = ServiceCommunicator.EventTypes.ScanButton;
                    break;

                case "ScanEvent":
                    retVal = ServiceCommunicator.EventTypes.ScanButton;
                    break;

                default:
                    retVal = ServiceCommunicator.EventTypes.Unknown;
                    break;
            }

            return retVal;
        }

        #endregion USB
        #region EVENTING

        #region EVENT REGISTRATION

        /// <summary>
        /// Creates or reuses a device event subscription and starts the matching listener: an
        /// interrupt poller thread for USB, or registration with the UDP listener for network and
        /// WSD devices. Any other connection type does nothing and returns false. Exceptions are
        /// logged, and the method returns whatever returnValue held when the exception was thrown.
        /// </summary>
        private bool EventRegister()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Entering Method", DebugLevels.LedmDevCommonFiles);

            bool returnValue = false;

            try
            {

                string fileName = "CyvoNex";

                if (_connection == ConnectionType.USB)
                {
                    returnValue = HandleUsbEventRegistration(fileName);
                    if (returnValue)
                    {
                        // The poller is started only after a subscription exists, because a kick
                        // is only useful if the device will report events for this subscription.
                        BeginUSBThreadListener();
                    }
                    else
                    {
                        HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - USB event registration failed", DebugLevels.LedmDevCommonFiles);
                    }
                }
                else if (_connection == ConnectionType.NETWORK || _connection == ConnectionType.WSD)
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Register Network Device", DebugLevels.LedmDevCommonFiles);

                    // Network registration is tried up to 15 times with 2000 ms sleeps between
                    // attempts. A device that never accepts therefore costs 14 sleeps, about 28
                    // seconds, plus request time. The logged time is the sleep total so far: 0 on
                    // the first attempt, 4000 on the third.
                    int count = 15;
                    do
                    {
                        returnValue = HandleNetworkEventRegistration(fileName);
                        HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Time Taken {0}", DebugLevels.LedmDevCommonFiles, (15 - count) * 2000);
                        count--;
                        if (count == 0 || returnValue == true)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(2000);
                    } while (true);

                    if (returnValue)
                    {
                        // This device is added to the listener obtained from
                        // UdpListener.Instance() only after a subscription exists.
                        // UnregisterEventListener removes it again for the same connection types.
                        IUdpListener listener = UdpListener.Instance();
                        listener.RegisterUdpListener(this);
                    }
                }
            }
            catch (Exception e)
            {
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Exception occurred: " + e.Message, DebugLevels.LedmDevCommonFiles);
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Stack Trace: " + e.StackTrace, DebugLevels.LedmDevCommonFiles);
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Exiting Method", DebugLevels.LedmDevCommonFiles);

            return returnValue;
        }

        /// <summary>
        /// Starts a dedicated thread running the poller only when no live thread exists, so
        /// repeated registrations do not stack pollers. Each start creates a fresh poller and hooks
        /// UsbKickOccurred to its kick event before the thread begins.
        /// </summary>
        private void BeginUSBThreadListener()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: BeginUSBThreadListener - Entering Method", DebugLevels.LedmDevCommonFiles);

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: BeginUSBThreadListener -- Polling on this USB Port: {0}", DebugLevels.LedmDevCommonFiles, PortName);

            if (_ledmUsbListeningThread == null || _ledmUsbListeningThread.IsAlive == false ||
                _ledmUsbListeningThread.ThreadState == ThreadState.Stopped)
            {
                _interruptPollingObj = new InterruptEventPoller(PortName, this);
                _interruptPollingObj.LEDMUSBEventDelEvent += new InterruptEventPoller.LEDMUSBEventDel(UsbKickOccurred);
                _ledmUsbListeningThread = new Thread(new ThreadStart(_interruptPollingObj.PollForInterruptEvent));
                _ledmUsbListeningThread.Start();
                _usbListeningThreadTerminated = false;
            }
            else
            {
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: BeginUSBThreadListener - USB listening thread already created and alive", DebugLevels.LedmDevCommonFiles);
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: BeginUSBThreadListener - Exiting Method", DebugLevels.LedmDevCommonFiles);
        }

        /// <summary>
        /// Invoked through the poller's event. The table read is queued to a pool thread, so the
        /// poller's thread returns as soon as the item is queued.
        /// </summary>
        public void UsbKickOccurred()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UsbKickOccurred - Entering Method", DebugLevels.LedmDevCommonFiles);

            ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessEventTableAndSendKickThread));

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UsbKickOccurred - Exiting Method", DebugLevels.LedmDevCommonFiles);

        }

        /// <summary>
        /// Pool-thread body for a USB kick. lock(this) serialises kick-triggered table reads and
        /// aging stamp updates for this device. A PROXY_CONN_ERROR or UNDEFINED_RESP_CODE result is
        /// treated as a lost device and disconnect handling is queued; any other code re-enables
        /// kick events.
        /// </summary>
        private void ProcessEventTableAndSendKickThread(object state)
        {
            DeviceResponse.ResponseCodeEnum connResult = DeviceResponse.ResponseCodeEnum.UNDEFINED_RESP_CODE;

            lock (this)
            {
                connResult = ProcessEventTableAndSendKick();
            }
            
            if (connResult != DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR && connResult != DeviceResponse.ResponseCodeEnum.UNDEFINED_RESP_CODE)
            {
                _canReceiveKickEvents = true;
            }
            else
            {
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UsbKickOccurred - connection error trying to retrieve event table", DebugLevels.LedmDevCommonFiles);

                ThreadPool.QueueUserWorkItem(new WaitCallback(UsbDeviceDisconnected));
            }
        }

        /// <summary>
        /// Handler for an unhandled-exception event: it logs the exception message and stops the
        /// USB listening thread.
        /// </summary>
        private void OnUsbInterruptDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OnUsbInterruptDomain_UnhandledException() called: {0}", 
                DebugLevels.LedmDevCommonFiles,
                ((Exception)e.ExceptionObject).Message
                );

            TearDownLedmUsbListeningThread();
        }

        /// <summary>
        /// Marks the device and its transport record offline, raises the offline connection event
        /// for this GUID, and then stops the polling thread. The subscription fields are left as
        /// they are.
        /// </summary>
        private void UsbDeviceDisconnected(Object stateInfo)
        {
            _deviceConnected = false;
            _transportStruct.Connected = false;
            FireConnectionChangeEvent(_guid, ServiceCommunicator.ConnectionState.Offline);

            TearDownLedmUsbListeningThread();
        }

        /// <summary>
        /// Stops the poller only if a live thread and a poller exist and the thread is not already
        /// marked terminated. In that case it calls RequestStop and waits up to 10 seconds (Join
        /// takes milliseconds), keeping the references. Otherwise the references are simply
        /// cleared. BeginUSBThreadListener checks IsAlive, so it starts a new thread once the old
        /// one has ended.
        /// </summary>
        private void TearDownLedmUsbListeningThread()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: TearDownLedmUsbListeningThread - Entering Method", DebugLevels.LedmDevCommonFiles);

            if ((_ledmUsbListeningThread != null) && _ledmUsbListeningThread.IsAlive &&
                _interruptPollingObj != null && _usbListeningThreadTerminated == false)
            {
                _interruptPollingObj.RequestStop();
                _ledmUsbListeningThread.Join(10000);
                // Set whether or not Join returned before its timeout, so a second teardown does
                // not wait again.
                _usbListeningThreadTerminated = true;
            }
            else
            {
                _ledmUsbListeningThread = null;
                _interruptPollingObj = null;
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: TearDownLedmUsbListeningThread - Exiting Method", DebugLevels.LedmDevCommonFiles);
        }


        #endregion EVENT REGISTRATION

        #region EVENT SUBSCRIPTION HELPERS

        /// <summary>
        /// Removes the active event subscription from the device
        /// </summary>
        /// <returns>True if event subscription has been removed, false if not</returns>
        private bool RemoveEventSubscription()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Entering Method", DebugLevels.LedmDevCommonFiles);

            bool returnValue = false;

            if (_ledmSubscriptionURL != null)
            {
                try
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Active subscription full URL path :: {0}", DebugLevels.LedmDevCommonFiles, _ledmSubscriptionURL);

                    // Example: a URL whose path is /DevMgmt/Subscription.xml/ID1 yields exactly
                    // that path, and the DELETE request uses only the path.
                    Uri subURI = new Uri(_ledmSubscriptionURL);
                    string subscriptionUrl = subURI.AbsolutePath;

                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Active subscription removing :: {0}", DebugLevels.LedmDevCommonFiles, subscriptionUrl);

                    returnValue = RemoveEventSubscription(subscriptionUrl);

                    if (returnValue == true)
                    {
                        // NOTE: according to the specification (PrintPath12.5_LinkPC_EngineeringSpec021709.doc) 
                        // in section 8.16.1 "Event registration on Unregister Event Listener":
                        //
                        // If HPLedmXMLObjectManager.EventSubscribe was issued with param persist==false, 
                        // then the HPLEDMDevice object destructor shall delete the event subscription.

                        _ledmSubscriptionURL = null;
                    }
                }
                catch (Exception e)
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Exception while parsing URL, {0}: {1}", DebugLevels.LedmDevCommonFiles, _ledmSubscriptionURL, e.Message);
                    _ledmSubscriptionURL = null; // Unsubscribe cannot continue with runtime error
                }
            }
            else
            {
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - No active subscriptions", DebugLevels.LedmDevCommonFiles);
                returnValue = true;
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Exiting Method", DebugLevels.LedmDevCommonFiles);

            return returnValue;
        }

        /// <summary>
        /// Reuses an existing USB subscription on the device when one matches the protocol and
        /// interface string; otherwise it creates a new one for all events without persistence.
        /// Success caches the returned location in _ledmSubscriptionURL, and a null location means
        /// failure.
        /// </summary>
        private bool HandleUsbEventRegistration(String fileName)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - Entering Method", DebugLevels.LedmDevCommonFiles);
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - Setup protocol and USB interface", DebugLevels.LedmDevCommonFiles);

            bool returnValue = false;

            ProtocolType protocol = ProtocolType.WebPostUSB;
            // For reuse, the device's subscription must carry this interface string exactly,
            // together with WebPostUSB.
            string usbInterface = "FF#04#01";
            if (IsAlreadySubscribedToUsbDevice(protocol, usbInterface) == false)
            {
                String subscribeURI = EventSubscribeUsb(protocol, usbInterface, null, false);

                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - After EventSubscribeUsb", DebugLevels.LedmDevCommonFiles);

                if (subscribeURI != null)
                {
                    // the subscription url will be in the form: "http://FF0401/DevMgmt/Subscription.xml/ID1"
                    _ledmSubscriptionURL = subscribeURI;

                    // cache last part ID1 or ID4 etc, use when removing subscriptions
                    int pos = subscribeURI.LastIndexOf('/');
                    // Substring from the last '/' keeps the slash, so a URL ending in "/ID1" gives
                    // "/ID1".
                    string id = subscribeURI.Substring(pos);
                    _ledmCurrentSubscriptionID = id;
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - Subscription is OK! ID is: " + _ledmCurrentSubscriptionID, DebugLevels.LedmDevCommonFiles);

                    returnValue = true;
                }
                else
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - tried to subscribe, but no subscription URL was obtained", DebugLevels.LedmDevCommonFiles);
                }
            }
            else
            {
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - already subscribed", DebugLevels.LedmDevCommonFiles);
                returnValue = true;
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - Exiting Method", DebugLevels.LedmDevCommonFiles);

            return returnValue;
        }

        /// <summary>
        /// Network version of the same pattern. The callback URI, the chosen host IP, the port, the
        /// raw post protocol and the retry duration are compared against existing device
        /// subscriptions. A new non-persistent subscription for all events is created only when
        /// none of them matches.
        /// </summary>
        private bool HandleNetworkEventRegistration(String fileName)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleNetworkEventRegistration - Entering Method", DebugLevels.LedmDevCommonFiles);

            bool returnValue = false;

            string callBackUrl = _defaultLEDMCallBackURI;               // Name of the URI on which client apps listen for event notification
            
            //Uses the Address property of the class to figure out which IP address is being used.
            //In the case of IPv6 it compares the current IP to the list of IPv6 addresses and uses the first one that matches
            string callBackIpAddr = GetIpAddressToRegister();
            string callBackNetworkPortNum = _defaultLEDMCallBackPortNumber;  // Default LEDM synchronous HTTP listening port 
            ProtocolType protocol = ProtocolType.WebPostRaw;            // Default LEDM Postinterface protocol
            string retryDurationTime = _defaultLEDMRetryDuration;        // Default to 1800 seconds to retry a problematic subscription

            // A match needs all five values to be equal, so a changed host address or a different
            // retry duration leads to a new subscription rather than reuse. The host IP is
            // resolved again on every retry from EventRegister.
            if (IsAlreadySubscribedToNetworkDevice(callBackUrl, callBackIpAddr, callBackNetworkPortNum, protocol, retryDurationTime) == false)
            {
                String subscriptionUrl = EventSubscribeNetwork(callBackUrl, callBackIpAddr, callBackNetworkPortNum, protocol, null, retryDurationTime, false);

                if (subscriptionUrl != null)
                {
                    // the subscription url will be in the form: "http://xxx.xxx.xxx.xxx:[asyncHttpPort]/LEDMAsyncListener/DevMgmt/Subscription.xml/ID1"
                    _ledmSubscriptionURL = subscriptionUrl;

                    // cache last part ID1 or ID4 etc, use when removing subscriptions
                    int pos = subscriptionUrl.LastIndexOf('/');
                    string id = subscriptionUrl.Substring(pos);
                    _ledmCurrentSubscriptionID = id;
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleNetworkEventRegistration - Subscription is OK! ID is: " + _ledmCurrentSubscriptionID, DebugLevels.LedmDevCommonFiles);

                    returnValue = true;
                }
            }
            else
            {
                returnValue = true;
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleNetworkEventRegistration - Exiting Method", DebugLevels.LedmDevCommonFiles);

            return returnValue;
        }

        /// <summary>
        /// Chooses the host address the device should call back to, in the same address family as
        /// the address used to reach the device. Address wins over the first IPv6 address; with
        /// neither, IsIpv4Address(null) is false and the IPv6 path runs. The configured host
        /// address is returned if its family fits, otherwise the first suitable local address from
        /// a DNS lookup of this machine's name, and otherwise the configured host address anyway.
        /// </summary>
        private string GetIpAddressToRegister()
        {
            //Uses the Address property of the class to figure out which IP address is being used.
            //In the case of IPv6 it compares the current IP to the list of IPv6 addresses and uses the first one that matches
            string IPToMatch = null;
            if( Address != null)
            {
              IPToMatch = Address;
            }
            else if(IPv6Addresses != null)
            {
              IPToMatch = IPv6Addresses[0];
            }
                    
            //Checks if the IP being used is IPv4 or IPv6
            bool IsIPv4 = IsIpv4Address(IPToMatch);

            //Gets the local IP addresses
            string hostName = Dns.GetHostName();
            IPHostEntry LocalIPs = Dns.GetHostEntry(hostName);

            string result;

            //Tries to match the IP being used to the IP address list
            if (IsIPv4)
            {
                // When the device is reached over IPv4 and _ipAddressOfHost has dotted IPv4 form,
                // it is returned as-is and the DNS result is not used.
                if (IsIpv4Address(_ipAddressOfHost))
                {
                    return _ipAddressOfHost;
                }
                foreach (IPAddress localIP in LocalIPs.AddressList)
                {
                    //Get IPv4 address from list
                    string ip = localIP.ToString();
                    if (localIP.AddressFamily == AddressFamily.InterNetwork && !ip.Equals("127.0.0.1"))
                    {
                        result = localIP.ToString();
                        return result;
                    }
                }
            }
            else
            {
                if (!IsIpv4Address(_ipAddressOfHost))
                {
                    return _ipAddressOfHost;
                }

                foreach (IPAddress localIP in LocalIPs.AddressList)
                {
                    //Get IPv6 address from list
                    if (localIP.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        string ipv6Result = localIP.ToString();

                        // remove the scopeId if its present 
                        if (localIP.IsIPv6LinkLocal == true)
                        {
                            var index = ipv6Result.IndexOf('%');
                            if (index != -1)
                                ipv6Result = ipv6Result.Remove(index);
                        }

                        result = ipv6Result;
                        return result;
                    }
                }
            }
            return _ipAddressOfHost;
        }

        /// <summary>
        /// Decides by shape only: true when the string splits on '.' into exactly four parts. A
        /// dotted quad gives 4 parts, an IPv6 literal without dots gives 1, and null gives false.
        /// </summary>
        private bool IsIpv4Address(string ipAddr)
        {
            //Checks for null address
            if (ipAddr != null)
            {
                //Tries to parse the IP address as IPv4
                string[] splittedAddr = ipAddr.Split('.');
                if (splittedAddr != null)
                {
                    if (splittedAddr.Length == 4)
                    {
                        //Returns true if the IP address is in the right format for IPv4
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for a device subscription that this object can reuse, and requires a connected
        /// device. With a cached URL it re-reads that one subscription and compares protocol and
        /// interface. Without one it scans the subscription list and, on a match, rebuilds an
        /// absolute URL so that later removal works through its path. Returns false when
        /// disconnected, on a non-OK response, or when nothing matches.
        /// </summary>
        private bool IsAlreadySubscribedToUsbDevice(ProtocolType protocol, String usbInterface)
        {
            if (IsDeviceConnected == true)
            {
                if (_ledmSubscriptionURL != null)
                {
                    // check if the URL you are carrying is valid against the printer
                    Uri subscriptionUri = new Uri(_ledmSubscriptionURL);
                    // Only the path is requested, so the host part of the cached URL never matters
                    // here.
                    string url = subscriptionUri.AbsolutePath;

                    DeviceRequest request = new DeviceRequest(url, null, null);

                    DeviceResponse response = GetRequest(request);

                    if (response.ResponseCode == DeviceResponse.ResponseCodeEnum.RESP_OK && response.ResponseBuffer != null)
                    {
                        hpLedmEventSubscription subscription = new hpLedmEventSubscription(response.ResponseBuffer, _discoveryTree);

                        ProtocolType eProtocol = subscription.ProtocolType;
                        string eUsbInterface = subscription.UsbInterface;

                        if ((eProtocol == protocol) && (eUsbInterface != null && eUsbInterface.Equals(usbInterface) == true))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // get the url from the printer			
                    DeviceRequest listRequest = new DeviceRequest(_discoveryTree.GetTreeUri("hpLedmSubscriptionList"), null, null);

                    DeviceResponse listResponse = GetRequest(listRequest);

                    if (listResponse.ResponseCode == DeviceResponse.ResponseCodeEnum.RESP_OK && listResponse.ResponseBuffer != null)
                    {
                        hpLedmSubscriptionList subscriptionList = new hpLedmSubscriptionList(listResponse.ResponseBuffer, _discoveryTree);
                        if (subscriptionList.SubscriptionList != null)
                        {
                            foreach (EventSubscription eventSubscription in subscriptionList.SubscriptionList)
                            {
                                SubscriptionDetails subscription = subscriptionList.GetSubscription(eventSubscription.SubscriptionId);

                                if (subscription != null)
                                {
                                    ProtocolType eProtocol = subscription.ProtocolType;
                                    string eUsbInterface = subscription.UsbInterface;

                                    // On a match the cached URL is rebuilt as a fixed prefix, the
                                    // subscription list URI, "/" and the ID. The prefix only lets
                                    // the string parse as a Uri, because later code uses just its
                                    // path.
                                    if ((eProtocol == protocol) && (eUsbInterface.Equals(usbInterface) == true))
                                    {
                                        // save for later when removing subscriptions, we are using the od "URL/ID4" format
                                        _ledmSubscriptionURL = "http://FF0401" + _discoveryTree.GetTreeUri("hpLedmSubscriptionList") + "/" + eventSubscription.SubscriptionId;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Network version of the reuse check. A cached URL is checked by reading that subscription
        /// and comparing protocol, callback IP, relative URL, port and retry duration. Without a
        /// cached URL the subscription list is scanned with the same five-way comparison. A match
        /// found by scanning rebuilds _ledmSubscriptionURL from the callback IP and port, the
        /// tree's subscription list URI and the ID.
        /// </summary>
        private bool IsAlreadySubscribedToNetworkDevice(string callBackUrl, string callBackIpAddr, string callBackNetworkPortNum, ProtocolType protocol, string durationTime)
        {
            if (IsDeviceConnected == true)
            {
                if (_ledmSubscriptionURL != null)
                {
                    // check if the URL you are carrying is valid against the printer
                    Uri subscriptionUri = new Uri(_ledmSubscriptionURL);
                    string url = subscriptionUri.AbsolutePath;

                    DeviceRequest request = new DeviceRequest(url, null, null);
                    DeviceResponse response = GetRequest(request);

                    if (response.ResponseCode == DeviceResponse.ResponseCodeEnum.RESP_OK && response.ResponseBuffer != null)
                    {
                        hpLedmEventSubscription subscription = new hpLedmEventSubscription(response.ResponseBuffer, _discoveryTree);

                        ProtocolType eProtocol = subscription.ProtocolType;
                        string eCallbackIp = subscription.IpAddress;
                        string eCallbackUrl = subscription.ClientRelativeUrl;
                        string eCallbackPort = subscription.ClientPort;
                        string eRetryDuration = subscription.RetryDuration;

                        // On the cached-URL path every field is null-checked before comparison, so
                        // a subscription missing any of them is not reused.
                        if ((eProtocol == protocol) &&
                            (eCallbackIp != null && eCallbackIp.Equals(callBackIpAddr) == true) &&
                            (eCallbackUrl != null && eCallbackUrl.Equals(callBackUrl) == true) &&
                            (eCallbackPort != null && eCallbackPort.Equals(callBackNetworkPortNum) == true) &&
                            (eRetryDuration != null && eRetryDuration.Equals(durationTime) == true))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // get the url from the printer	
                    DeviceRequest listRequest = new DeviceRequest("/EventMgmt/SubscriptionList.xml", null, null);
                    DeviceResponse listResponse = GetRequest(listRequest);


                    if (listResponse.ResponseCode == DeviceResponse.ResponseCodeEnum.RESP_OK && listResponse.ResponseBuffer != null)
                    {
                        hpLedmSubscriptionList subscriptionList = new hpLedmSubscriptionList(listResponse.ResponseBuffer, _discoveryTree);
                        if (subscriptionList.SubscriptionList != null)
                        {
                            foreach (EventSubscription eventSubscription in subscriptionList.SubscriptionList)
                            {
                                SubscriptionDetails subscription = subscriptionList.GetSubscription(eventSubscription.SubscriptionId);

                                if (subscription != null)
                                {
                                    ProtocolType eProtocol = subscription.ProtocolType;
                                    string eCallbackPort = subscription.CallbackPort;
                                    string eCallbackUrl = subscription.CallbackUrl;
                                    string eCallbackHostname = subscription.CallbackHostname;
                                    string eCallbackIp = subscription.CallbackIpAddress;
                                    string eRetryDuration = subscription.RetryDuration;

                                    if ((eProtocol == protocol) &&
                                        (eCallbackIp != null && eCallbackIp.Equals(callBackIpAddr) == true) &&
                                        (eCallbackUrl.Equals(callBackUrl) == true) &&
                                        (eCallbackPort.Equals(callBackNetworkPortNum) == true) &&
                                        (eRetryDuration.Equals(durationTime) == true))
                                    {
                                        // save for later when removing subscriptions, we are using the od "URL/ID4" format
                                        _ledmSubscriptionURL = "http://" + eCallbackIp + ":" + eCallbackPort + _discoveryTree.GetTreeUri("hpLedmSubscriptionList") + "/" + eventSubscription.SubscriptionId;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        #endregion EVENT SUBSCRIPTION HELPERS

        #region EVENT INTERFACE IMPLEMENTATION

        /// <summary>
        /// Always attempts registration, and _isRegisteredForEvents mirrors the result. A failed
        /// attempt after an earlier success therefore marks the device as unregistered.
        /// </summary>
        public override bool RegisterEventListener()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RegisterEventListener - Entering Method", DebugLevels.LedmDevCommonFiles);
            bool returnValue = false;

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RegisterEventListener - Printer is not currently registered", DebugLevels.LedmDevCommonFiles);
            returnValue = EventRegister();
            if (returnValue)
            {
                _isRegisteredForEvents = true;
            }
            else
            {
                _isRegisteredForEvents = false;
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RegisterEventListener - Exiting Method", DebugLevels.LedmDevCommonFiles);
            return returnValue;
        }

        /// <summary>
        /// Removes the device subscription if the device is registered. The UDP listener is
        /// released only when removal succeeded, so a failed delete leaves the device registered
        /// with its listener attached. Not being registered counts as success.
        /// </summary>
        public override bool UnregisterEventListener()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener - Entering Method", DebugLevels.LedmDevCommonFiles);

            bool returnValue = false;

            if (_isRegisteredForEvents == true)
            {
                returnValue = RemoveEventSubscription();
                if (returnValue)
                {
                    _isRegisteredForEvents = false;
                }

                if (_isRegisteredForEvents == false)
                {
                    if (_connection == ConnectionType.USB)
                    {
                        HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener - Unregister USB Device", DebugLevels.LedmDevCommonFiles);
                    }
                    else if (_connection == ConnectionType.NETWORK || _connection == ConnectionType.WSD)
                    {
                        HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener - Unregister Network Device", DebugLevels.LedmDevCommonFiles);
                        IUdpListener listener = UdpListener.Instance();
                        listener.UnregisterUdpListener(this);
                    }
                }
            }
            else
            {
                returnValue = true;
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener - Exiting Method", DebugLevels.LedmDevCommonFiles);

            return returnValue;
        }

        #endregion EVENT INTERFACE IMPLEMENTATION

        #region ILEDMXMLObjectManager IMPLEMENTATION

        #region EventSubscribe

        /// 
        /// <summary>
        /// Access the EventCapabilities interface supported by the device. Will return null if
        /// the device does not implement the interface. Not supported pre-Pharos...
        /// </summary>
        /// 
        private hpLedmEventCapabilities EventCapabilities
        {
            // Every read sends a new request to the fixed capabilities path; nothing is cached.
            // Example: EventSubscribeUsb with a three-event list reads it once itself and once per
            // event in IsEventSupportedByDevice, four requests in all. Any non-proxy-error
            // response with a body is parsed, and null means there was no usable answer.
            get
            {
                DeviceRequest request = new DeviceRequest("/EventMgmt/EventCapabilities.xml", null, null);

                DeviceResponse response = GetRequest(request);

                if (response != null && response.ResponseCode != DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
                {
                    return new hpLedmEventCapabilities(response.ResponseBuffer, _discoveryTree);
                }
                else
                {
                    // the printer doesn't respond to this interface
                    return null;
                }
            }
        }


        /// <summary>
        /// Check whether the device supports creating a subscription with a specific event list
        /// </summary>
        public bool IsEventSubscribeListSupported
        {
            // False when the capabilities resource is unavailable; otherwise the device's own
            // flag.
            get
            {
                hpLedmEventCapabilities capabilities = EventCapabilities;
                return capabilities != null && capabilities.IsEventSubscribeListSupported;
            }
        }

        /// <summary>
        /// Create an event subscription using the supplied parameters
        /// </summary>
        /// <param name="protocol">only protocol POSTUSB shall be supported im USB connection, all other
        /// types cause and exception</param>
        /// <param name="usbInterface">required if the protocol is POSTUSB</param>
        /// <param name="eventList">list of events to subscribe defaults to all events if null is supplied</param>
        /// <param name="persist">should this subscription outlive the current process</param>
        /// <returns>the url of the created subscription</returns>
        public string EventSubscribeUsb(ProtocolType protocol, String usbInterface, EventList eventList, bool persist)
        {
            // Only the two web post variants named here are refused. Any other protocol value,
            // including the WebPostUSB used by HandleUsbEventRegistration, is passed on.
            if (protocol == ProtocolType.WebPostRaw || protocol == ProtocolType.WebPostAJ)
            {
                throw new NotSupportedException(string.Format("ProtocolType requested is {0}, but you are subscribing using the USB method", protocol.ToString()));
            }

            hpLedmEventCapabilities capabilities = this.EventCapabilities;
            string url;
            // A null list subscribes to all events without consulting capabilities. A supplied
            // list is validated first and then sent through the same call.
            if (eventList == null)
            {
                url = EventSubscribe(_discoveryTree.GetTreeUri("hpLedmSubscriptionList"), null, null, null, usbInterface, protocol, eventList, null, persist, SetType.New);
            }
            else
            {
                //
                // Validate the event list
                //
                if (capabilities.SupportedEventList != null)
                {
                    foreach (Category eventType in eventList.EventCategory)
                    {
                        if (!IsEventSupportedByDevice(eventType))
                        {
                            throw new NotSupportedException(string.Format("LedmXmlObjectManager.EventSubscribe(): Event {0} is not supported by the device", eventType.ToString()));
                        }
                    }
                }
                else if (capabilities.SupportedUnqualifiedEventList != null)
                {
                    foreach (UnqualifiedCategory eventType in eventList.UnqualifiedEventCategory)
                    {
                        if (!IsEventSupportedByDevice(eventType))
                        {
                            throw new NotSupportedException(string.Format("LedmXmlObjectManager.EventSubscribe(): Event {0} is not supported by the device", eventType.ToString()));
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("EventList is not supported by the device, please call IsEventSubscribeListSupported and determine if the EventList first");
                }
                url = EventSubscribe(_discoveryTree.GetTreeUri("hpLedmSubscriptionList"), null, null, null, usbInterface, protocol, eventList, null, persist, SetType.New);
            }

            return url;
        }

        /// 
        /// <summary>
        /// Create an event subscription using the supplied parameters
        /// </summary>
        /// <param name="callbackUrl">relative URL on which to receive the notify</param>
        /// <param name="callbackIpAddress">the ip address on which the event sink is listening</param>
        /// <param name="callbackPort">the port on which the event sink is listening</param>
        /// <param name="protocol">type of event notification</param>
        /// <param name="eventList">list of events to subscribe defaults to all events if null is supplied</param>
        /// <param name="retry"></param>
        /// <param name="persist"></param>
        /// <returns>the url of the created subscription</returns>
        /// 
        public string EventSubscribeNetwork(string callbackUrl, string callbackIpAddress, string callbackPort, ProtocolType protocol, EventList eventList, string retry, bool persist)
        {
            // printer-based determination get's us a command not supported error (DeviceResponse.ResponseCodeEnum.RESP_NOT_SUPPORTED)
            if (protocol == ProtocolType.WebPostRaw || protocol == ProtocolType.WebPostAJ)
            {
                // WebPostRaw and WebPostAJ are refused only when the device is on USB; every other
                // protocol passes for any connection.
                if (_connection == ConnectionType.USB)
                {
                    throw new NotSupportedException(string.Format("ProtocolType requested is {0}, but the device is directly connected via USB", protocol.ToString()));
                }
            }

            hpLedmEventCapabilities capabilities = this.EventCapabilities;

            string url;

            if (eventList == null)
            {
                url = EventSubscribe(_discoveryTree.GetTreeUri("hpLedmSubscriptionList"), callbackUrl, callbackIpAddress, callbackPort, null, protocol, eventList, retry, persist, SetType.New);
            }
            else
            {
                //
                // Validate the event list
                //
                if (capabilities.SupportedEventList != null)
                {
                    foreach (Category eventType in eventList.EventCategory)
                    {
                        if (!IsEventSupportedByDevice(eventType))
                        {
                            throw new NotSupportedException(string.Format("LedmXmlObjectManager.EventSubscribe(): Event {0} is not supported by the device", eventType.ToString()));
                        }
                    }
                }
                else if (capabilities.SupportedUnqualifiedEventList != null)
                {
                    foreach (UnqualifiedCategory eventType in eventList.UnqualifiedEventCategory)
                    {
                        if (!IsEventSupportedByDevice(eventType))
                        {
                            throw new NotSupportedException(string.Format("LedmXmlObjectManager.EventSubscribe(): Event {0} is not supported by the device", eventType.ToString()));
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("EventList is not supported by the device, please call IsEventSubscribeListSupported and determine if the EventList first");
                }
                url = EventSubscribe(_discoveryTree.GetTreeUri("hpLedmSubscriptionList"), callbackUrl, callbackIpAddress, callbackPort, null, protocol, eventList, retry, persist, SetType.New);
            }

            return url;
        }


        /// <summary>
        /// Determines if the device supports this type of event
        /// </summary>
        /// <param name="requestedEvent">The event to check</param>
        /// <returns>True if the event list supports the event</returns>
        private bool IsEventSupportedByDevice(Category requestedEvent)
        {
            //
            // Device must implement the hpLedmEventCapabilities interface
            //
            hpLedmEventCapabilities capabilities = EventCapabilities;

            // Linear search of the device's qualified event list, fetched fresh on every call. A
            // missing capabilities resource or a missing list means unsupported.
            if (capabilities != null)
            {
                Category[] supportedEventList = capabilities.SupportedEventList;

                if (supportedEventList != null)
                {
                    foreach (Category type in supportedEventList)
                    {
                        if (type == requestedEvent)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }



        private bool IsEventSupportedByDevice(UnqualifiedCategory requestedEvent)
        {
            //
            // Device must implement the hpLedmEventCapabilities interface
            //
            hpLedmEventCapabilities capabilities = EventCapabilities;

            // Same search as above, over the unqualified event list.
            if (capabilities != null)
            {
                UnqualifiedCategory[] supportedEventList = capabilities.SupportedUnqualifiedEventList;

                if (supportedEventList != null)
                {
                    foreach (UnqualifiedCategory type in supportedEventList)
                    {
                        if (type == requestedEvent)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        #endregion EventSubscribe

        #region EventSubscribeUpdate

        private void UpdateEventSubscriptionUsb(string subscriptionUrl, string usbInterface, ProtocolType protocol, EventList eventList, string retry, bool persist)
        {
            // Sends a change (PUT) to an existing subscription URL. The protocol argument is not
            // written, because EventSubscribe turns ProtocolTypeSupported off for changes.
            EventSubscribe(subscriptionUrl, null, null, null, usbInterface, protocol, eventList, retry, persist, SetType.Change);
        }

        private void UpdateEventSubscriptionNetwork(string subscriptionUrl, string callbackUrl, string callbackIpAddress, string callbackPort, ProtocolType protocol, EventList eventList, string retry, bool persist)
        {
            // Network form of the change call; the USB interface is passed as null.
            EventSubscribe(subscriptionUrl, callbackUrl, callbackIpAddress, callbackPort, null, protocol, eventList, retry, persist, SetType.Change);
        }

        #endregion EventSubscribeUpdate

        #region RemoveEventSubcription

        /// <summary>
        /// Remove a subscription from the device
        /// </summary>
        /// <param name="subscriptionUrl">event subscription url as returned from "EventSubscribe..." methods</param>
        private bool RemoveEventSubscription(string subscriptionUrl)
        {
            bool returnValue = false;
            if (IsDeviceConnected == true)
            {
                DeviceRequest request = new DeviceRequest(subscriptionUrl, null, null);

                DeviceResponse response = DeleteRequest(request);

                // RESP_OK and PROXY_CONN_ERROR both count as removed, and a disconnected device
                // counts as removed without any request being sent. Any other code, or a null
                // response, is a failure.
                if (response != null && (response.ResponseCode == DeviceResponse.ResponseCodeEnum.RESP_OK || response.ResponseCode == DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR))
                {
                    returnValue = true;
                }
            }
            else
            {
                returnValue = true;
            }
            return returnValue;
        }

        #endregion RemoveEventSubcription

        #region internal methods

        /// <summary>
        /// Selects the request verb in EventSubscribe: New posts and Change puts. Remove has no
        /// branch there, so it sends nothing and yields null.
        /// </summary>
        private enum SetType
        {
            New,    // create new subscription
            Change, // change existing subscription
            Remove  // remove subscription
        }


        /// <summary>
        /// Create a subscription on the device for receiving event notifications
        /// </summary>
        /// <param name="subscriptionUrl">URL to use for the subscription</param>
        /// <param name="callbackUrl">Relative URL on which to receive notifications</param>
        /// <param name="callbackIpAddress">The sink's ip address, used together with the port number</param>
        /// <param name="callbackPort">The port on which to send notifications to the sink</param>
        /// <param name="usbInterface">The usb interface on which to send notifications to the sink</param>
        /// <param name="protocol">Protocol to use for notification</param>
        /// <param name="eventList">List of events to subscribe to</param>
        /// <param name="retry">String to pass as retry value</param>
        /// <param name="persist">True to save the subscription in persistent storage, false to save it in memory</param>
        /// <param name="setType">Operation to be performed</param>
        /// <returns>the location of the subscription, or null</returns>
        private string EventSubscribe(string subscriptionUrl, string callbackUrl, string callbackIpAddress, string callbackPort, string usbInterface, ProtocolType protocol, EventList eventList, string retry, bool persist, SetType setType)
        {
            // Builds a subscription XML object from the arguments and sends it to subscriptionUrl,
            // returning the response's Location or null when no request was made. Callers treat
            // null as a failed subscription.
            hpLedmEventSubscribe eventSubscribe = new hpLedmEventSubscribe(_discoveryTree);

            // For a change the protocol is left out of the XML; for a new subscription it is
            // included. Callback and USB fields are assigned as given, so a USB subscription
            // carries null callback fields.
            if (setType == SetType.Change)
            {
                // docs state this works for USB only, for network connections it returns command not supported (02/01/2012)
                eventSubscribe.ProtocolTypeSupported = false;
            }
            else
            {
                eventSubscribe.ProtocolTypeSupported = true;
                eventSubscribe.ProtocolType = protocol;
            }
            // if protocol is unsupported leave usb interface as null and it will not be serialized to xml
            eventSubscribe.UsbInterface = usbInterface;
            eventSubscribe.IpAddress = callbackIpAddress;
            eventSubscribe.ClientRelativeUrl = callbackUrl;
            eventSubscribe.ClientPort = callbackPort;
            eventSubscribe.RetryDuration = retry;
            eventSubscribe.PersistSubscription = persist;

            // Qualified categories take precedence. Unqualified ones are used only when the
            // qualified array is null, so a list carrying both sends only the qualified part.
            if (eventList != null)
            {
                if (eventList.EventCategory != null)
                {
                    eventSubscribe.Events = eventList.EventCategory;
                }
                else if (eventList.UnqualifiedEventCategory != null)
                {
                    eventSubscribe.UnqualifiedEvents = eventList.UnqualifiedEventCategory;
                }
            }

            DeviceResponse response = null;

            // For New, subscriptionUrl is the subscription list URI and the XML is posted to it.
            // For Change it is an existing subscription's own URL, which receives the PUT.
            if (setType == SetType.Change)
            {
                // NOTE: this closes the connection on a network based postsubscription request
                DeviceRequest request = new DeviceRequest(subscriptionUrl, eventSubscribe.ExtractXmlData(), null);

                response = PutRequest(request);
            }
            else if (setType == SetType.New)
            {
                DeviceRequest request = new DeviceRequest(subscriptionUrl, eventSubscribe.ExtractXmlData(), null);

                response = PostRequest(request);
            }

            if (response != null)
                return response.Location;
            else
                return null;
        }

        #endregion internal methods

        #endregion ILEDMXMLObjectManager IMPLEMENTATION

        #endregion EVENTING


    }
}
