using System.Collections;
using System.Linq;
using Com.HP.App.HPToolkit.HPStreams;
using HPServiceCommunicator;
using Xunit;
using EventTypes = HPServiceCommunicator.ServiceCommunicator.EventTypes;

namespace CyvoNex.Tests
{
    public class UsbTests
    {
        // An LEDM printer on a USB port: discovery, USB subscription, interrupts, offline when it stops answering
        [Fact]
        public void UsbLedmPrinterIsDiscoveredKicksAndGoesOffline()
        {
            // Clears the printers installed in the test registry before the service starts.
            TestEnvironment.RemovePrinters();
            int stamp = EventTests.Stamp();
            StandIn printer = new StandIn("ledm", "127.0.0.101", "usb:USB101");
            TestClient client;
            IHPDevice device;
            TestService service = EventTests.StartService("USB101", out client, out device);
            try
            {
                Assert.Equal(ConnectionType.USB, device.ConnectionType);
                Assert.Equal("LaserJet LEDM Stand-in", device.InternalPrinterStruct.ModelName);
                Assert.Equal("CNLD000001", device.InternalPrinterStruct.SerialNumber);

                client.Service.RegisterForConnectionChangeEvents(client.Guid);
                Assert.True(client.Service.RegisterForEvents(device.DeviceGUID, client.Guid, new[] { EventTypes.AlertTable }));
                Assert.Equal(1, printer.Count("POST /EventMgmt/SubscriptionList.xml"));
                string subscriptions = new System.Net.WebClient().DownloadString("http://127.0.0.101:" +
                    UsbPorts.Resolve("USB101")[1] + "/EventMgmt/SubscriptionList.xml");
                Assert.Contains("<ProtocolType>WebPostUSB</ProtocolType><UsbInterface>FF#04#01</UsbInterface>", subscriptions);

                // A new event table carries the aging stamp stamp+"-7"; the wait passes once a
                // kick with that stamp arrives.
                printer.Write("EventTable.xml", EventTests.EventTable(stamp + "-7"));
                Assert.True(TestEnvironment.WaitFor(() => EventTests.Kicks(client).Any(k => k.AgingStamp == stamp + "-7")));

                printer.Dispose();
                Assert.True(client.Got("ConnectionChangeEventKick"));
                Assert.Equal(new object[] { device.DeviceGUID, ServiceCommunicator.ConnectionState.Offline },
                    client.Arguments[client.Calls.IndexOf("ConnectionChangeEventKick")]);
                Assert.False(device.IsDeviceConnected);
            }
            finally
            {
                // Halting in finally closes the service even when an assertion fails.
                service.Halt();
            }
        }

        // A PLSXML printer on a DOT4 port and one on a USB port answer through Dot4Stream and LegacyCompositeStream
        [Theory]
        [InlineData("DOT4_102", "127.0.0.102")]
        [InlineData("USB103", "127.0.0.103")]
        public void UsbPlsxmlPrintersAnswer(string port, string address)
        {
            new Com.HP.App.HPTools.Preferences(System.IO.Path.GetDirectoryName(TestEnvironment.WriteSettings(TestEnvironment.NewFolder())));
            using (StandIn printer = new StandIn("plsxml", address, "usb:" + port))
            {
                // The address is null, so the printer is known only by its port name.
                HPPLSXMLDevice device = new HPPLSXMLDevice(TestEnvironment.Printer(null, port), "127.0.0.1", null);

                Assert.Equal(ConnectionType.USB, device.ConnectionType);
                Assert.True(device.DeviceDiscovery());
                Assert.Equal("LaserJet PLSXML Stand-in", device.InternalPrinterStruct.ModelName);
                // Discovery must have read product_information.xml exactly once.
                Assert.Equal(1, printer.Count("GET /hp/device/product_information.xml"));
            }
        }
    }
}
