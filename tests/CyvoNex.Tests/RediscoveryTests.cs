using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace CyvoNex.Tests
{
    public class RediscoveryTests
    {
        private const string Mac = "00:1b:78:44:55:66";

        /// <summary>
        /// Runs once before any test in the class, so every device built below finds a Preferences
        /// made on a settings folder of the test's own.
        /// </summary>
        static RediscoveryTests()
        {
            new Com.HP.App.HPTools.Preferences(System.IO.Path.GetDirectoryName(TestEnvironment.WriteSettings(TestEnvironment.NewFolder())));
        }

        /// <summary>
        /// A neighbour table entry of this machine for a loopback address: a veth pair of the
        /// test's own with a permanent entry (connections to the address still go over lo).
        /// </summary>
        private sealed class NeighbourEntry : IDisposable
        {
            public NeighbourEntry(string address, string mac)
            {
                // `ip link` needs the right to change network links, usually root; the exit codes
                // are not checked here.
                Ip("link add cyvotestA type veth peer name cyvotestB");
                Ip("link set cyvotestA up");
                // "replace" overwrites an entry left for the address instead of failing, and "nud
                // permanent" keeps it from ageing out during the test.
                Ip("neigh replace " + address + " lladdr " + mac + " dev cyvotestA nud permanent");
            }

            private static void Ip(string arguments)
            {
                using (Process ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false }))
                {
                    ip.WaitForExit();
                }
            }

            public void Dispose()
            {
                // Deleting one end of a veth pair removes both ends and the neighbour entries on
                // them.
                Ip("link del cyvotestA");
            }
        }

        private static HPLEDMDevice Device(string port, string mac, params string[] addresses)
        {
            // Printer takes the first address; the full list then replaces it in enumeration
            // order, so at least one address is required.
            PRINTER_INFO info = TestEnvironment.Printer(addresses[0], port, mac);
            info.AddressList = addresses;
            return new HPLEDMDevice(info, "127.0.0.1", null, new Hashtable());
        }

        // A device not answering at its address is found at the next enumerated address that answers with its MAC
        [Fact]
        public void DeviceIsFoundAtAnotherEnumeratedAddress()
        {
            // Only the second enumerated address has a listener, so connecting to the first is
            // refused.
            using (new TestPrinter("127.0.0.113", 8080, TestPrinter.Documents(TestPrinter.Example("ledm", "127.0.0.113"))))
            {
                // A null port makes Printer generate a unique "IP_<address>_<6 hex>" name, so
                // persisted values from other tests never match it.
                HPLEDMDevice device = Device(null, Mac, "127.0.0.112", "127.0.0.113");

                Assert.True(device.DeviceDiscovery());

                Assert.True(device.IsDeviceConnected);
                Assert.Equal("127.0.0.113", device.Address);
                Assert.Equal("127.0.0.113", AppUtilities.GetPersistedValue(device.PortName, AdapterProperty.IpAddress));
            }
        }

        // A device found at none of its addresses, nor by its MAC, stays disconnected
        [Fact]
        public void DeviceFoundNowhereStaysDisconnected()
        {
            // This MAC has no neighbour entry and neither address has a listener.
            HPLEDMDevice device = Device(null, "00:1b:78:00:00:01", "127.0.0.117", "127.0.0.118");

            Assert.False(device.DeviceDiscovery());

            Assert.False(device.IsDeviceConnected);
            // With nothing found, the address stays the first enumerated one.
            Assert.Equal("127.0.0.117", device.Address);
        }

        // A WSD printer takes the address of its registry LocationInformation
        [Fact]
        public void WsdPrinterTakesItsAddressFromTheRegistry()
        {
            string key = @"SYSTEM\CurrentControlSet\Enum\IPBusEnumRoot\UMB\" + Guid.NewGuid().ToString("N");
            // The port name starts with "WSD-", which the assertion below expects to give
            // ConnectionType.WSD.
            PRINTER_INFO info = TestEnvironment.Printer(null, "WSD-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            using (RegistryKey umb = Registry.LocalMachine.CreateSubKey(key))
            {
                umb.SetValue("FriendlyName", info.szPrinterName);
                umb.SetValue("LocationInformation", "http://127.0.0.114:3910/wsd/device");
            }
            using (new TestPrinter("127.0.0.114", 8080, TestPrinter.Documents(TestPrinter.Example("ledm", "127.0.0.114"))))
            {
                HPLEDMDevice device = new HPLEDMDevice(info, "127.0.0.1", null, new Hashtable());

                Assert.Equal(ConnectionType.WSD, device.ConnectionType);
                Assert.True(device.DeviceDiscovery());
                Assert.Equal("127.0.0.114", device.Address);
            }
            Registry.LocalMachine.DeleteSubKeyTree(key);
        }

        // A device at none of its enumerated addresses is found by its MAC in the neighbour table (hpzjcd01)
        [Fact]
        public void DeviceIsFoundByItsMacInTheNeighbourTable()
        {
            // The neighbour entry is made before the printer and disposed after it, as nested
            // usings run in reverse.
            using (new NeighbourEntry("127.0.0.116", Mac))
            using (new TestPrinter("127.0.0.116", 8080, TestPrinter.Documents(TestPrinter.Example("ledm", "127.0.0.116"))))
            {
                // The only enumerated address has no listener, so the device can only be found
                // through its MAC.
                HPLEDMDevice device = Device(null, Mac, "127.0.0.115");

                Assert.True(device.DeviceDiscovery());

                Assert.Equal("127.0.0.116", device.Address);
                Assert.Equal("127.0.0.116", AppUtilities.GetPersistedValue(device.PortName, AdapterProperty.IpAddress));
            }
        }

        // A device whose MAC only an IPv6 neighbour entry holds is found there (the IPv6 branch)
        [Fact]
        public void DeviceIsFoundByItsMacAmongTheIPv6Neighbours()
        {
            using (new NeighbourEntry("::1", Mac))
            using (new TestPrinter("::1", 8080, TestPrinter.Documents(TestPrinter.Example("ledm", "::1"))))
            {
                HPLEDMDevice device = Device(null, Mac, "127.0.0.120");

                Assert.True(device.DeviceDiscovery());

                Assert.Equal("::1", device.Address);
                Assert.Equal(new[] { "::1" }, device.IPv6Addresses);
                Assert.Equal("::1", AppUtilities.GetPersistedValue(device.PortName, AdapterProperty.IpAddress));
            }
        }

        // hpzjcd01: a MAC of the neighbour table gives its address, whatever its separators; an unknown MAC none
        [Fact]
        public void NeighbourTableLookup()
        {
            // The field is read by name through reflection, so renaming it makes GetField return
            // null and the test fail.
            DiscoverDevice discover = new DiscoverDevice(null, ConnectionType.NETWORK, "port", null, null);
            FieldInfo address = typeof(DiscoverDevice).GetField("_ipv4DiscoveredAddress", BindingFlags.NonPublic | BindingFlags.Instance);
            using (new NeighbourEntry("127.0.0.119", "02:1b:78:aa:bb:cc"))
            {
                // Dashes and upper case must match the colon-separated lower-case entry.
                Assert.True(discover.Discover("02-1B-78-AA-BB-CC"));
                Assert.Equal("127.0.0.119", address.GetValue(discover));
                // A MAC with no separators must match too.
                Assert.True(discover.Discover("021b78aabbcc"));
                // Only the last byte differs from the entry.
                Assert.False(discover.Discover("02:1b:78:aa:bb:cd"));
                // The failed lookup must clear the discovered flag set by the earlier successful
                // ones.
                Assert.False(discover.IsDeviceDiscovered);
            }
        }
    }
}
