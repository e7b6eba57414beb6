/*
 * Tests LEDM discovery against a TestPrinter serving the example LEDM documents, edited by string
 * replacement for each case. The cases are identity and IoMgmt addresses, addresses from
 * IoConfigDyn when IoMgmt is absent, and how the address kinds enabled in Active.xml set
 * RenewedIPValueType and the address lists. The static constructor sets up Preferences once for
 * the class.
 */
using System.Collections;
using System.Collections.Generic;
using HPServiceCommunicator;
using Xunit;

namespace CyvoNex.Tests
{
    public class LedmDeviceTests
    {
        static LedmDeviceTests()
        {
            new Com.HP.App.HPTools.Preferences(System.IO.Path.GetDirectoryName(TestEnvironment.WriteSettings(TestEnvironment.NewFolder())));
        }

        // Model, serial and firmware date; MAC, host name and address through IoMgmt; adapters
        // persisted for the port; connected, told once
        [Fact]
        public void NetworkLedmDeviceIsDiscoveredThroughIoMgmt()
        {
            using (new TestPrinter("127.0.0.71", 8080, TestPrinter.Documents(TestPrinter.Example("ledm", "127.0.0.71"))))
            {
                HPLEDMDevice device = new HPLEDMDevice(TestEnvironment.Printer("127.0.0.71"), "127.0.0.1", null, new Hashtable());
                List<ServiceCommunicator.ConnectionState> told = new List<ServiceCommunicator.ConnectionState>();
                // Records each connection state raised. Two discoveries must give exactly one
                // Online, so discovering an already connected device raises nothing.
                device.DeviceConnectionChangeEvent += (guid, state) => told.Add(state);

                Assert.True(device.DeviceDiscovery());
                Assert.True(device.DeviceDiscovery());

                Assert.Equal("LaserJet LEDM Stand-in", device.InternalPrinterStruct.ModelName);
                Assert.Equal("CNLD000001", device.InternalPrinterStruct.SerialNumber);
                Assert.Equal("2012-07-03", device.InternalPrinterStruct.Version);
                Assert.Equal("001B78445566", device.MAC);
                Assert.Equal("ledm-standin", device.HostName);
                Assert.Equal(new[] { "127.0.0.71" }, device.DeviceAddressList);
                // Discovery stores the host name and MAC under the device's port name.
                Assert.Equal("ledm-standin", AppUtilities.GetPersistedValue(device.PortName, AdapterProperty.HostName));
                Assert.Equal("001B78445566", AppUtilities.GetPersistedValue(device.PortName, AdapterProperty.MacAddress));
                Assert.True(device.IsDeviceConnected);
                Assert.Equal(new[] { ServiceCommunicator.ConnectionState.Online }, told.ToArray());
            }
        }

        // Without IoMgmt, MAC, host name and addresses come from IoConfigDyn, with the IPv6 list of its LEDM version
        [Theory]
        [InlineData("1.0")]
        [InlineData("1.5")]
        public void WithoutIoMgmtTheAddressesComeFromIoConfigDyn(string version)
        {
            Dictionary<string, string> documents = TestPrinter.Example("ledm", "127.0.0.72");
            // Renaming hpLedmIoMgmt in the discovery tree leaves no IoMgmt resource, so discovery
            // has to use IoConfigDyn.
            documents["DiscoveryTree.xml"] = documents["DiscoveryTree.xml"].Replace("hpLedmIoMgmt", "hpLedmOther");
            // Sets the revision to the theory's version and puts two IPv6 addresses in place of
            // ::1. Both revisions must list IPv4 first, then the IPv6 addresses in document order.
            documents["IoConfigDyn.xml"] = documents["IoConfigDyn.xml"].Replace("<dd:Revision>1.5</dd:Revision>", "<dd:Revision>" + version + "</dd:Revision>")
                .Replace("<dd:IPAddress>::1</dd:IPAddress>", "<dd:IPAddress>fe80::72</dd:IPAddress><dd:IPAddress>2001:db8::72</dd:IPAddress>");
            using (new TestPrinter("127.0.0.72", 8080, TestPrinter.Documents(documents)))
            {
                HPLEDMDevice device = new HPLEDMDevice(TestEnvironment.Printer("127.0.0.72"), "127.0.0.1", null, new Hashtable());

                Assert.True(device.DeviceDiscovery());

                Assert.Equal("001B78445566", device.MAC);
                Assert.Equal("ledm-standin", device.HostName);
                Assert.Equal(new[] { "127.0.0.72", "fe80::72", "2001:db8::72" }, device.DeviceAddressList);
                Assert.Equal(RenewedIPType.IPV4andIPV6, device.RenewedIPValueType);
                Assert.Equal(new[] { "127.0.0.72", "fe80::72", "2001:db8::72" }, device.AddressList);
            }
        }

        // The RenewedIPType rules: the addresses the device reports replace the enumerated ones by their kind
        [Theory]
        [InlineData("Enable", "Disable", RenewedIPType.IPV4)]
        [InlineData("Disable", "Enable", RenewedIPType.IPV6)]
        [InlineData("Enable", "Enable", RenewedIPType.IPV4andIPV6)]
        public void RenewedAddressesFollowTheirKind(string ipv4, string ipv6, RenewedIPType expected)
        {
            Dictionary<string, string> documents = TestPrinter.Example("ledm", "127.0.0.73");
            // Sets the two enable flags from the theory, and the IPv6 replacement also adds
            // fe80::73 after the IPv6 element.
            documents["Active.xml"] = documents["Active.xml"].Replace("<dd:IPv4>Enable</dd:IPv4>", "<dd:IPv4>" + ipv4 + "</dd:IPv4>")
                .Replace("<dd:IPv6>Disable</dd:IPv6>", "<dd:IPv6>" + ipv6 + "</dd:IPv6><dd:IPAddress>fe80::73</dd:IPAddress>");
            using (new TestPrinter("127.0.0.73", 8080, TestPrinter.Documents(documents)))
            {
                HPLEDMDevice device = new HPLEDMDevice(TestEnvironment.Printer("127.0.0.73"), "127.0.0.1", null, new Hashtable());

                Assert.True(device.DeviceDiscovery());

                // IPV4 alone leaves only IPv4Addresses set, to 127.0.0.73. IPV6 alone leaves only
                // IPv6Addresses set, to fe80::73. With both enabled, both lists are null. In every
                // case AddressList equals DeviceAddressList, and Address is its first entry.
                Assert.Equal(expected, device.RenewedIPValueType);
                Assert.Equal(device.DeviceAddressList, device.AddressList);
                Assert.Equal(device.DeviceAddressList[0], device.Address);
                Assert.Equal(expected == RenewedIPType.IPV4 ? new[] { "127.0.0.73" } : null, device.InternalPrinterStruct.IPv4Addresses);
                Assert.Equal(expected == RenewedIPType.IPV6 ? new[] { "fe80::73" } : null, device.InternalPrinterStruct.IPv6Addresses);
            }
        }
    }
}
