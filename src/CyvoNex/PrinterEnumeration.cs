/*
 * Builds the printer list from the registry keys the Windows spooler keeps. PrinterList walks
 * every subkey under PrintersKey and reads the name, driver, port and attributes into a
 * PRINTER_INFO. It then calls ReadTcpPort, which adds the host name, MAC, port number and address
 * for ports found under the Standard TCP/IP monitor. The list is rebuilt on every get, so each
 * read reflects the registry as it is at that moment. PRINTER_INFO is the shared record that
 * EnumLoader fills from a file instead.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Com.HP.App.HPTools.HPDebug;

namespace CyvoNex
{
    /// <summary>
    /// One installed printer, as the enumeration finds it.
    /// </summary>
    public class PRINTER_INFO
    {
        public string szPrinterName;
        public string szPortName;
        public string szDriverName;
        public string szHostName;
        public string MacAddress;
        public string[] AddressList;
        public string[] IPv6Addresses;
        public uint Attributes;
        public uint dwPortNum;
    }

    /// <summary>
    /// Enumerates the installed printers the way the spooler keeps them in the registry.
    /// </summary>
    public static class PrinterEnumeration
    {
        public const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers";
        public const string TcpPortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";

        /// <summary>
        /// The installed printers, or null when there is none.
        /// </summary>
        public static PRINTER_INFO[] PrinterList
        {
            get
            {
                // Collected in a list because the number of printers is only known after walking
                // the subkeys.
                List<PRINTER_INFO> printers = new List<PRINTER_INFO>();

                using (RegistryKey printersKey = Registry.LocalMachine.OpenSubKey(PrintersKey))
                {
                    // When the Printers key cannot be opened, the loop is skipped and the getter
                    // returns null.
                    if (printersKey != null)
                    {
                        foreach (string keyName in printersKey.GetSubKeyNames())
                        {
                            using (RegistryKey printerKey = printersKey.OpenSubKey(keyName))
                            {
                                PRINTER_INFO info = new PRINTER_INFO();
                                // A printer key without a Name value falls back to the subkey's
                                // own name.
                                info.szPrinterName = (string)printerKey.GetValue("Name", keyName);
                                // With no default given, the driver and port are null when their
                                // values are absent.
                                info.szDriverName = (string)printerKey.GetValue("Printer Driver");
                                info.szPortName = (string)printerKey.GetValue("Port");
                                // A missing Attributes value gives the default 0.
                                info.Attributes = Convert.ToUInt32(printerKey.GetValue("Attributes", 0));
                                // This must come after the Port read, because ReadTcpPort looks
                                // the port up by szPortName.
                                ReadTcpPort(info);
                                printers.Add(info);

                                DebugOutput.WriteLine("PrinterEnumeration: {0}, driver {1}, port {2}", DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE,
                                    info.szPrinterName, info.szDriverName, info.szPortName);
                            }
                        }
                    }
                }

                // An empty list gives null, not an empty array, so callers have to check for null.
                return printers.Count > 0 ? printers.ToArray() : null;
            }
        }

        private static void ReadTcpPort(PRINTER_INFO info)
        {
            // Without a port name there is no key to look up, and the TCP fields keep their
            // defaults of null and 0.
            if (string.IsNullOrEmpty(info.szPortName))
            {
                return;
            }

            // A port not created by the Standard TCP/IP monitor has no key here, so portKey is
            // null and the host, MAC, port number and addresses stay unset.
            using (RegistryKey portKey = Registry.LocalMachine.OpenSubKey(TcpPortsKey + @"\" + info.szPortName))
            {
                if (portKey != null)
                {
                    string address = (string)portKey.GetValue("IPAddress");
                    info.szHostName = (string)portKey.GetValue("HostName");
                    info.MacAddress = (string)portKey.GetValue("HWAddress");
                    // A missing PortNumber gives the default 0.
                    info.dwPortNum = Convert.ToUInt32(portKey.GetValue("PortNumber", 0));
                    // Only the single IPAddress value goes into AddressList, and an empty or
                    // missing value leaves the list null. IPv6Addresses is not set on this path.
                    info.AddressList = string.IsNullOrEmpty(address) ? null : new string[] { address };
                }
            }
        }
    }
}
