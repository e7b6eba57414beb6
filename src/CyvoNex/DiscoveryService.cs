/*
 * Finds a working address for a device port and confirms it by comparing the MAC address the
 * device reports with the expected one. Discover() branches on the connection type. WSD ports take
 * an address from the registry entry that matches the printer name. Network ports try, in order,
 * the current address, the supplied address list, the device's stored IPv6 addresses, and finally
 * an address found by a MAC search in the native discovery library. Each candidate is assigned to
 * the device and then checked with DidDeviceConnect. Working addresses and MAC values are stored
 * per port through AppUtilities, and Discover(string) fills the discovered-address fields that the
 * network path reads right after calling it.
 */
using System;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using System.Runtime.Remoting;
using Com.HP.App.HPTools.HPDebug;

namespace CyvoNex
{
    /// <summary>
    /// Discovers a device and verifies that it can be reached.
    /// </summary>
    public class DiscoverDevice
    {
        #region Members
        /// <summary>
        /// Device whose address is overwritten with each candidate in turn; its MAC is read back to
        /// confirm that the candidate reached the expected device.
        /// </summary>
        private IHPDevice _theDevice;
        /// <summary>
        /// Chooses which branch of Discover() runs; only NETWORK and WSD use the address search.
        /// </summary>
        private ConnectionType _connectionType;
        /// <summary>
        /// Key under which the MAC and IP address are stored through AppUtilities, and the
        /// identifier in every log line.
        /// </summary>
        private string _portName;
        /// <summary>
        /// Candidate addresses tried after the current address fails; null skips this step, and
        /// empty entries or entries equal to the device's current address are not tried.
        /// </summary>
        private string[] _addressList;
        /// <summary>
        /// Expected MAC address; when it is null or empty, any device that reports a MAC passes the
        /// connect checks, and CanDeviceConnect may replace an empty value with the stored one.
        /// </summary>
        private string _macAddress;
        /// <summary>
        /// Set by Discover(string) together with _ipv4DiscoveredAddress and cleared at the start of
        /// each such call, so it only describes the most recent MAC search.
        /// </summary>
        private bool _ipv4AddressDiscovered;
        /// <summary>
        /// After a successful MAC search exactly one of this flag and _ipv4AddressDiscovered is
        /// true.
        /// </summary>
        private bool _ipv6AddressDiscovered;
        private string _ipv4DiscoveredAddress;
        /// <summary>
        /// Result of splitting the native IPv6 list on spaces; entries can be empty and are skipped
        /// when tried.
        /// </summary>
        private string[] _ipv6DiscoveredAddressList;
        /// <summary>
        /// True only after Discover(string) stored an address; read through IsDeviceDiscovered.
        /// </summary>
        private bool _isDeviceDiscovered;
        #endregion
        #region sdi API
        /// <summary>
        /// Status codes returned by the native discovery calls; members after SDI_SUCCESS take
        /// consecutive values, so inserting or reordering members changes the numbers compared
        /// against native results.
        /// </summary>
        protected enum SDIERR
        {
            SDI_SUCCESS = 0,
            SDI_FALSE,
            SDI_SYNTAX_ERROR,
            SDI_GENERAL_ERROR,
            SDI_NETWORK_ERROR,
            SDI_INVALID_INDEX,
            SDI_INVALID_FILE_PATH,
            SDI_INVALID_LANGUAGE,
            SDI_INVALID_FILTER,
            SDI_INVALID_PRINT_PATH,
            SDI_INVALID_JETDIRECT_COMMUNITY_NAME,
            SDI_INVALID_JETDIRECT_PASSWORD,
            SDI_NOT_CONFIGURED_IP,
            SDI_NOT_CONFIGURED_IPX,
            SDI_NOT_CONFIGURED_BINDERY,
            SDI_NOT_CONFIGURED_NDS,
            SDI_NOT_LOGGED_IN,
            SDI_NOT_ENOUGH_CHAR_SPACE,
            SDI_DISCOVERY_IN_PROGRESS,
            SDI_NO_DISCOVERY_IN_PROGRESS,
            SDI_NO_PRINT_PATH_FOUND,
            SDI_BINDERY_NOT_SUPPORTED,
            SDI_NDS_NOT_SUPPORTED,
            SDI_IPX_NOT_SUPPORTED,
            SDI_IP_NOT_SUPPORTED,
            SDI_NDS_ILLEGAL_CONTEXT,
            SDI_NDS_DUPLICATE_OBJECT,
            SDI_NDS_INSUFFICIENT_RIGHTS,
            SDI_PORT_MONITOR_ERROR,
            SDI_DUPLICATE_PORT_NAME,
            SDI_FUNCTION_NOT_SUPPORTED,
            SDI_INVALID_IP,
            SDI_INVALID_TICKET,
            /// <summary>
            /// Returned by the IPv6 query when the device has none; Discover(string) uses it to
            /// switch to the IPv4 query.
            /// </summary>
            SDI_NO_V6_ADDRESSES,
        };

        // Used by various discovery methods.
        [System.Runtime.InteropServices.DllImport("hpzjcd01.dll", EntryPoint = "SDI_discoverMAC")]
        private static extern SDIERR SDI_discoverMAC(string addr,
                        string modelFilter, IntPtr pDiscoveryCallback,
                        IntPtr pPrivateData);

        // Get number of Discovered Devices
        [System.Runtime.InteropServices.DllImport("hpzjcd01.dll", EntryPoint = "SDI_getNumDiscoveredDevices")]
        private static extern SDIERR SDI_getNumDiscoveredDevices(out int numDevices);

        // Get the printers current IP address
        [System.Runtime.InteropServices.DllImport("hpzjcd01.dll", EntryPoint = "SDI_getIPAddress", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern SDIERR SDI_getIPAddress(int iDeviceIndex,
                                                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
                                                System.Text.StringBuilder addr,
                                                uint bufSize, out uint sizeCopied );

        /// <summary>
        /// Writes the device's IPv6 addresses into an ANSI buffer (LPStr) that Discover(string)
        /// splits on spaces; with a null buffer it is used only to obtain sizes and status.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("hpzjcd01.dll", EntryPoint = "SDI_getIPv6Addresses", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern SDIERR SDI_getIPv6Addresses(int iDeviceIndex,
                                                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
                                                System.Text.StringBuilder addrList,
                                                uint bufSize, out uint numAddresses, out uint numCopied );
        #endregion
        #region ctor
        /// <summary>
        /// Creates a discovery helper for a device.
        /// </summary>
        /// <param name="device">The device to discover.</param>
        /// <param name="connectionType">The connection type.</param>
        /// <param name="portName">The port name.</param>
        /// <param name="addressList">The IP/Host addresses.</param>
        /// <param name="macAddress">The MAC address.</param>
        public DiscoverDevice(IHPDevice device, ConnectionType connectionType, string portName, string[] addressList, string macAddress)
        {
            // All setup is done by InitializeVars; no discovery happens until Discover() is
            // called.
            InitializeVars(device, connectionType, portName, addressList, macAddress);
        }
        #endregion
        #region Methods
        /// <summary>
        /// Initialize the local variables.
        /// </summary>
        /// <param name="device">The device to discover.</param>
        /// <param name="connectionType">The connection type.</param>
        /// <param name="portName">The port name.</param>
        /// <param name="addressList">The IP/Host addresses.</param>
        /// <param name="macAddress">The MAC address.</param>
        private void InitializeVars(IHPDevice device, ConnectionType connectionType, string portName, string[] addressList, string macAddress)
        {
            _theDevice = device;
            _connectionType = connectionType;
            _portName = portName;
            _addressList = addressList;
            _macAddress = macAddress;
            // The discovered-address fields are not reset here and stay null until
            // Discover(string) assigns them.
            _ipv4AddressDiscovered = false;
            _ipv6AddressDiscovered = false;
            _isDeviceDiscovered = false;
        }

        /// <summary>
        /// Discover the device.
        /// </summary>
        /// <returns></returns>
        public bool Discover()
        {
            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Entering", 1, _portName);
            DebugOutput.WriteLine("   connection type for {0} is: {1}", 3, _portName, _connectionType.ToString());
            // NETWORK and WSD share this block so that every failure path in it reaches the
            // address restore after the inner branches.
            if (_connectionType == ConnectionType.NETWORK || _connectionType == ConnectionType.WSD)
            {
                // Starting address, saved because each candidate overwrites the device address; it
                // is put back if no candidate works.
                string address = _theDevice.Address;
                if(_connectionType == ConnectionType.WSD)
                {
                    string ipAddress = string.Empty;
                    // A null result means no registry entry matched the printer name or its
                    // location could not be parsed as a URI.
                    ipAddress = GetWsdIpAddr(_theDevice.PrinterName);
                    if (ipAddress != null && !ipAddress.Equals(string.Empty))
                    {
                        DebugOutput.WriteLine("      WSD port({0}) IP address discovered: {1}, trying to connect", 1, _portName, ipAddress);
                        // Assigned before the check because DidDeviceConnect reads the MAC from
                        // the device object that now holds this address.
                        _theDevice.SetAddress = ipAddress;
                        // Unlike the network paths, a WSD success does not store the address
                        // through AppUtilities.
                        if (this.DidDeviceConnect())
                        {
                            DebugOutput.WriteLine("      WSD port({0}) IP address discovered: {1}", 1, _portName, ipAddress);
                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                            return true;
                        }
                    }
                    // WSD has no further fallback; control goes on to restore the saved address
                    // and return false.
                    DebugOutput.WriteLine("   failed to discover IP address via WSD for port {0}", 1, _portName);
                    DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                }
                else
                {
                    DebugOutput.WriteLine("   trying IP addr: {0}, for port {1}", 1, address, _portName);
                    // Checks the current address first, with the stored-MAC lookup that
                    // DidDeviceConnect lacks; on success the else branch keeps this address.
                    if (!this.CanDeviceConnect())
                    {

                        // Records whether any list entry was actually tried, so the device's IP
                        // values are refreshed only when the list was used.
                        bool tryingIPAddress = false;
                        // if not, try default printer address
                        if (_addressList != null)
                        {
                            tryingIPAddress = false;
                            foreach (string ipAddress in _addressList)
                            {
                                // The current address was already rejected by CanDeviceConnect, so
                                // only other non-empty entries are tried.
                                if (!ipAddress.Equals(string.Empty) && !ipAddress.Equals(_theDevice.Address))
                                {
                                    DebugOutput.WriteLine("      trying IP addr: {0}, for port {1}", 1, ipAddress, _portName);
                                    _theDevice.SetAddress = ipAddress;

                                    tryingIPAddress = true;
                                    if (this.DidDeviceConnect())
                                    {
                                        DebugOutput.WriteLine("      using IP addr: {0}, for port {1}", 1, ipAddress, _portName);

                                        DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, ipAddress, _portName);
                                        // Stores the working address under this port's name so the
                                        // port is linked to it from now on.
                                        AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, (string)ipAddress);
                                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                        return true;
                                    }
                                }
                            }
                            // Did the try with at least one of the addresses...
                            if (tryingIPAddress)
                            {
                                // Refreshes the device's IP values from the list after every entry
                                // failed; the success path for the current address passes true
                                // instead.
                                _theDevice.UpdateDeviceIPAddressValues(_addressList, false);
                            }
                        }
                        else
                        {
                            DebugOutput.WriteLine("_addressList is null for port {0}", 1, _portName);
                        }
                        // try known persisted id'd ip addresses for this printer
                        string[] ipv6Addresses = _theDevice.IPv6Addresses;
                        // Stored IPv6 addresses of the device; after an earlier IPv6 MAC search
                        // succeeded they hold the list assigned further down.
                        if (ipv6Addresses != null)
                        {
                            foreach (string ipv6Address in ipv6Addresses)
                            {
                                DebugOutput.WriteLine("      trying persisted IP addr: {0}, for port {1}", 1, ipv6Address, _portName);
                                // Only empty entries are skipped here, so an address already tried
                                // from _addressList can be tried again.
                                if (!ipv6Address.Equals(string.Empty))
                                {
                                    _theDevice.SetAddress = ipv6Address;
                                    if (this.DidDeviceConnect())
                                    {
                                        DebugOutput.WriteLine("      using persisted IP addr: {0}, for port {1}", 1, ipv6Address, _portName);

                                        DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, ipv6Address, _portName);
                                        AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, (string)ipv6Address);
                                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                        return true;
                                    }
                                }
                            }
                        }
                        // If we get this far, the device was not discovered with the default or recorded 
                        // ip address, so let's start with the hardcoded ip address and attempt to force an
                        // update to any device with that ip address, if one exists.
                        if (this.Discover(_macAddress))
                        {
                            // IPv4 is tested first, but Discover(string) sets the IPv4 flag only
                            // when the device reports no IPv6 addresses, so the two branches do
                            // not overlap.
                            if (_ipv4AddressDiscovered)
                            {
                                // Address, enumeration list and IPv4 list are all replaced by the
                                // single discovered address before the check, and they stay set
                                // even if the check fails.
                                _theDevice.SetAddress = _ipv4DiscoveredAddress;
                                _theDevice.SetAddressListFromEnumeration = new string[] { _ipv4DiscoveredAddress };
                                _theDevice.SetIPv4Addresses = new string[] { _ipv4DiscoveredAddress };
                                DebugOutput.WriteLine("      trying IPv4 addr discovered from MAC address: {0}, for port {1}", 1, _ipv4DiscoveredAddress, _portName);
                                if (this.DidDeviceConnect())
                                {
                                    DebugOutput.WriteLine("      using IPv4 addr discovered from MAC address: {0}, for port {1}", 1, _ipv4DiscoveredAddress, _portName);

                                    DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, _ipv4DiscoveredAddress, _portName);
                                    AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, (string)_ipv4DiscoveredAddress);
                                    DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                    return true;
                                }
                            }
                            else if (_ipv6AddressDiscovered)
                            {
                                // Each non-empty entry is tried in list order, and the whole list
                                // is assigned as the enumeration and IPv6 lists on every attempt.
                                foreach (string ipv6DiscoveredAddress in _ipv6DiscoveredAddressList)
                                {
                                    if (!ipv6DiscoveredAddress.Equals(string.Empty))
                                    {
                                        _theDevice.SetAddress = ipv6DiscoveredAddress;
                                        _theDevice.SetAddressListFromEnumeration = _ipv6DiscoveredAddressList;
                                        _theDevice.SetIPv6Addresses = _ipv6DiscoveredAddressList;
                                        DebugOutput.WriteLine("      trying IPv6 addr discovered from MAC address: {0}, for port {1}", 1, ipv6DiscoveredAddress, _portName);
                                        if (this.DidDeviceConnect())
                                        {
                                            DebugOutput.WriteLine("      using IPv6 addr discovered from MAC address: {0}, for port {1}", 1, ipv6DiscoveredAddress, _portName);

                                            DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, ipv6DiscoveredAddress, _portName);
                                            // Kept on the device only on success, which makes the
                                            // stored-IPv6 loop above try these addresses in later
                                            // calls.
                                            _theDevice.IPv6Addresses = _ipv6DiscoveredAddressList;
                                            AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, (string)ipv6DiscoveredAddress);
                                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Reached when the MAC search finds no single device, fails, or the
                            // expected MAC is null or empty.
                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Discover FAILED: {1}", 1, _portName, _macAddress);
                        }
                    }
                    else
                    {
                        // The current address reached the expected device, so it is kept and its
                        // values are refreshed and stored.
                        DebugOutput.WriteLine("   using IP addr: {0}, for port {1}", 1, address, _portName);
                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                        _theDevice.UpdateDeviceIPAddressValues(_theDevice.DeviceAddressList, true);
                        AppUtilities.SetPersistedValue(_portName, AdapterProperty.IpAddress, (string)address);
                        return true;
                    }
                }
                // Puts back the starting address after every candidate failed, so the device does
                // not keep the last address tried.
                _theDevice.SetAddress = address;
            }
            else if (_connectionType == ConnectionType.FILE)
            {
                // FILE ports are not searched; this branch returns false.
                DebugOutput.WriteLine("   using FILE, returing true for port {0}", 1, _portName);
                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                return false;
            }
            else if (_connectionType == ConnectionType.USB)
            {
                // USB devices are judged only by the ping result, with no MAC comparison.
                bool pingResult = _theDevice.USBPing();
                DebugOutput.WriteLine("   USB device, ping returned {0} for port {1}", 1, pingResult.ToString(), _portName);
                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                return pingResult;
            }
            else
            {
                DebugOutput.WriteLine("   connection type not supported, returing false for port {0}", 1, _portName);
                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                return false;
            }
            // Reached only from the NETWORK and WSD branches when no candidate passed the MAC
            // check.
            DebugOutput.WriteLine("   device discovery failed, returing false for port {0}", 1, _portName);
            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
            return false;
        }

        protected string GetWsdIpAddr(string printerName)
        {
            string ipAddress;

            string regKey = @"SYSTEM\CurrentControlSet\Enum\IPBusEnumRoot\UMB";
            // OpenSubKey returns null when the key does not exist, which leaves the method
            // returning null.
            using (RegistryKey lm = Registry.LocalMachine.OpenSubKey(regKey))
            {
                if (lm != null)
                {
                    string[] keys = lm.GetSubKeyNames();
                    foreach (string key in keys)
                    {
                        // Each subkey is opened by its full path and closed by the using block
                        // before the next one is opened.
                        using (RegistryKey lmk = Registry.LocalMachine.OpenSubKey(regKey+@"\"+key))
                        {
                            if (lmk != null)
                            {
                                string currPrinterName = (string)lmk.GetValue("FriendlyName");
                                // Exact, case-sensitive comparison; a missing FriendlyName is read
                                // as null and skipped.
                                if (currPrinterName != null && currPrinterName.Equals(printerName))
                                {
                                    string locationInformation = (string)lmk.GetValue("LocationInformation");
                                    if (locationInformation != null)
                                    {
                                        try
                                        {
                                            Uri addressToParse = new Uri(locationInformation);
                                            // DnsSafeHost drops scheme, port and path, and for an
                                            // IPv6 literal it also drops the brackets, so the
                                            // result can be assigned directly as a device address.
                                            ipAddress = addressToParse.DnsSafeHost;
                                            return ipAddress;
                                        }
                                        catch (Exception e)
                                        {
                                            // A bad URI is logged and the loop goes on, so a later
                                            // subkey with the same name can still supply an
                                            // address.
                                            DebugOutput.WriteLine("DiscoverDevice.GetWsdIpAddr(): exception parsing Uri ({0}), {1}", 1, locationInformation, e.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Like DidDeviceConnect, except that an empty expected MAC is first replaced with the one
        /// stored for this port, and the method returns false when none is stored. A null expected
        /// MAC is not looked up and matches any reported MAC.
        /// </summary>
        protected bool CanDeviceConnect()
        {
            // Only the empty string starts the lookup; null goes straight to the comparison.
            if (_macAddress != null && _macAddress.Equals(string.Empty))
            {
                DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC address is null, exiting method", 3, _portName);
                string macAddress = AppUtilities.GetPersistedValue(_portName, AdapterProperty.MacAddress);
                if (macAddress == null)
                {
                    return false;
                }
                else
                {
                    // Replaces the field, so every later check in this Discover() run compares
                    // against the stored MAC.
                    _macAddress = macAddress;
                }
            }
            // A device that reports no MAC fails the check whatever the expected value is.
            if (_theDevice.MACSet())
            {
                // Compares without colons and ignoring case, so 00:1A:2B:3C:4D:5E matches
                // 001a2b3c4d5e; the null or empty alternative accepts any reported MAC.
                if ((string.Compare(ConvertMacAddress(_macAddress), ConvertMacAddress(_theDevice.MAC), true) == 0)
                    || _macAddress == null || _macAddress.Equals(string.Empty))
                {
                    DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses match, exiting method", 3, _portName);
                    // Stores the MAC the device reported, which CanDeviceConnect can load on a
                    // later run when the expected MAC is empty.
                    AppUtilities.SetPersistedValue(_portName, AdapterProperty.MacAddress, (string)_theDevice.MAC);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Used after each candidate address is assigned; it does no stored-MAC lookup, so it
        /// compares against _macAddress as CanDeviceConnect last left it.
        /// </summary>
        protected bool DidDeviceConnect()
        {
            DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): Entering Method", 3, _portName);
            if (_theDevice.MACSet())
            {

                if ((string.Compare(ConvertMacAddress(_macAddress), ConvertMacAddress(_theDevice.MAC), true) == 0)
                    || _macAddress == null || _macAddress.Equals(string.Empty))
                {
                    DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses match, exiting method", 3, _portName);
                    AppUtilities.SetPersistedValue(_portName, AdapterProperty.MacAddress, (string)_theDevice.MAC);
                    return true;
                }
            }
            DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses don't match, exiting method", 3, _portName);
            return false;
        }

        /// <summary>
        /// Normalizes a MAC by splitting on colons and joining the parts, so 00:1a:2b becomes
        /// 001a2b. Strings without a colon, null included, are returned unchanged, so a hyphenated
        /// form does not match a colon form.
        /// </summary>
        protected string ConvertMacAddress(string macAddress)
        {
            System.Text.StringBuilder convertedMac = new StringBuilder();
            if (macAddress != null && macAddress.Contains(":"))
            {
                string[] splitAddr = macAddress.Split(':');
                foreach (string x in splitAddr)
                {
                    convertedMac.Append(x);
                }
            }
            else
            {
                return macAddress;
            }
            return convertedMac.ToString();
        }

        /// <summary>
        /// Activates the discovery process.
        /// </summary>
        public bool Discover(string macAddress)
        {
            // Return value; set to true only where a discovered address has been stored in the
            // fields.
            bool runningFlag = false;

            // Cleared first so that Discover() never reads a flag left over from an earlier
            // search.
            _ipv4AddressDiscovered = false;
            _ipv6AddressDiscovered = false;
            _isDeviceDiscovered = false;
            try
            {
                // A null or empty MAC returns false without calling the native library.
                if (macAddress != null && !macAddress.Equals(string.Empty))
                {
                    // Searches by MAC with no model filter and no callback or private data.
                    SDIERR results = SDI_discoverMAC(macAddress, null, IntPtr.Zero, IntPtr.Zero);
                    if (results == SDIERR.SDI_SUCCESS)
                    {
                        int numDevices;
                        SDI_getNumDiscoveredDevices(out numDevices);
                        // Only exactly one matching device is accepted; none or several leave all
                        // flags false.
                        if (numDevices == 1)
                        {
                            uint addressLen, numCopied;
                            // A first call with a null buffer and zero size returns the status and
                            // counts; SDI_NO_V6_ADDRESSES selects the IPv4 query instead.
                            results = SDI_getIPv6Addresses(0, null, 0, out addressLen, out numCopied);
                            if (results == SDIERR.SDI_NO_V6_ADDRESSES)
                            {
                                // Called with a null buffer to get the required length in
                                // numCopied; the buffer is then created with that capacity and the
                                // call is repeated.
                                results = SDI_getIPAddress(0, null, 0, out numCopied);
                                if (numCopied > 0)
                                {
                                    uint size = numCopied;
                                    System.Text.StringBuilder addr = new StringBuilder((Int32)numCopied);
                                    results = SDI_getIPAddress(0, addr, size, out numCopied);
                                    if (results == SDIERR.SDI_SUCCESS)
                                    {
                                        _ipv4DiscoveredAddress = addr.ToString();
                                        _ipv4AddressDiscovered = true;
                                        _ipv6AddressDiscovered = false;
                                        _isDeviceDiscovered = true;
                                        runningFlag = true;
                                    }
                                }
                            }
                            else
                            {
                                // The buffer for the IPv6 list is sized from numCopied returned by
                                // the first IPv6 call.
                                uint size = numCopied;
                                System.Text.StringBuilder addr = new StringBuilder((Int32)numCopied);
                                results = SDI_getIPv6Addresses(0, addr, size, out addressLen, out numCopied);
                                if (results == SDIERR.SDI_SUCCESS && numCopied > 0)
                                {
                                    // Splits on single spaces, so fe80::1 2001:db8::5 gives two
                                    // entries; two spaces in a row would produce an empty entry,
                                    // which Discover() skips.
                                    _ipv6DiscoveredAddressList = addr.ToString().Split(' ');
                                    _ipv4AddressDiscovered = false;
                                    _ipv6AddressDiscovered = true;
                                    _isDeviceDiscovered = true;
                                    runningFlag = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception thisException)
            {
                // Any exception, for example a failure to load the native library, is logged and
                // the method returns false.
                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) exception: {1}", 1, _portName, thisException.Message);
            }

            return runningFlag;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Reflects only the most recent Discover(string) call; false after construction.
        /// </summary>
        public bool IsDeviceDiscovered
        {
            get { return _isDeviceDiscovered; }
        }
        public string PortName
        {
            get { return _portName; }
        }
        #endregion
    }
}
