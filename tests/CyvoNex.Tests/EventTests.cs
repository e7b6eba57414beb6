/*
 * Tests how printer events reach registered clients. Each service starts on its own remoting
 * channel, and the device on a port is found by calling the discovery timer handler directly. A
 * TestClient records calls made back to it; its EventKick calls carry a SubPacket with device
 * GUID, event type and aging stamp. The tests cover the subscription on the printer, UDP kicks on
 * port 3911 that make the device re-read EventTable.xml, polling by the event timer, restarting
 * the UDP listener, and the IsAgingStampNew rules. Stamp gives each run aging stamps above those
 * persisted for the same port earlier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using HPServiceCommunicator;
using Xunit;
using EventTypes = HPServiceCommunicator.ServiceCommunicator.EventTypes;

namespace CyvoNex.Tests
{
    public class EventTests
    {
        /// <summary>
        /// Builds a table with one event that has the given aging stamp and category, and a payload
        /// pointing at ProductStatusDyn.xml.
        /// </summary>
        internal static string EventTable(string agingStamp, string category = "DeviceAlertTableChanged")
        {
            return "<EventTable><Event><AgingStamp>" + agingStamp + "</AgingStamp><EventCategory>" + category + "</EventCategory>" +
                "<Payload><ResourceURI>/DevMgmt/ProductStatusDyn.xml</ResourceURI><ResourceType>ledm:hpLedmProductStatusDyn</ResourceType></Payload></Event></EventTable>";
        }

        // An aging stamp newer than any this port has seen in earlier runs
        internal static int Stamp()
        {
            // Counts whole seconds since a fixed UTC point, so a run ten seconds later gets a
            // value ten larger.
            return (int)(DateTime.UtcNow - new DateTime(2020, 1, 1)).TotalSeconds;
        }

        /// <summary>Starts the service and discovers the device on the port; a client of the test's own registers.</summary>
        internal static TestService StartService(string portName, out TestClient client, out IHPDevice device)
        {
            // Takes the first 8 of the 32 hex digits of a new GUID, so each service gets a channel
            // and object URI no other test uses.
            string channelUri = "CyvoNexEvents" + Guid.NewGuid().ToString("N").Substring(0, 8);
            TestService service = new TestService();
            service.Start(TestEnvironment.WriteSettings(TestEnvironment.NewFolder(), "ChannelURI string " + channelUri, "ObjectURI string " + channelUri + ".rem"));
            // Waits until the service's pipe is active and the port's device has been enumerated,
            // before forcing discovery.
            Assert.True(TestEnvironment.WaitFor(() => service.IsPipeActivated && service.Devices.Values.Cast<IHPDevice>().Any(d => d.PortName == portName)));
            // Runs the discovery timer handler at once through TestService.Call instead of waiting
            // for the timer. Ports starting with IP_ use the network tick and all others the USB
            // tick.
            service.Call(portName.StartsWith("IP_") ? "DeviceDiscoveryNetworkTimer_Tick" : "DeviceDiscoveryUsbTimer_Tick", new object[] { null });
            Assert.True(TestEnvironment.WaitFor(() => service.Devices.Values.Cast<IHPDevice>().Any(d => d.PortName == portName && d.IsDeviceConnected)));
            device = service.Devices.Values.Cast<IHPDevice>().Single(d => d.PortName == portName);
            client = new TestClient(channelUri, channelUri + ".rem");
            // The client first announces its GUID and URL to the service; only then do
            // RegisterForEvents calls name it.
            client.Service.OnFirstRegister(client.Guid, client.Url);
            return service;
        }

        /// <summary>
        /// Collects the SubPacket of each EventKick call in arrival order. Calls and Arguments
        /// share indexes, and the lock on Calls guards them against calls still arriving on other
        /// threads.
        /// </summary>
        internal static EventingPacket.SubPacket[] Kicks(TestClient client)
        {
            lock (client.Calls)
            {
                return client.Calls.Select((c, i) => c == "EventKick" ? (EventingPacket.SubPacket)client.Arguments[i][0] : null).Where(p => p != null).ToArray();
            }
        }

        // Subscription, UDP kicks, EventKick to the clients registered for the type, unregistration
        [Fact]
        public void NetworkEventsReachTheRegisteredClients()
        {
            TestEnvironment.RemovePrinters();
            int stamp = Stamp();
            using (StandIn printer = new StandIn("ledm", "127.0.0.91"))
            {
                // The printer already holds a table with stamp "-1" before the service starts.
                printer.Write("EventTable.xml", EventTable(stamp + "-1"));
                TestClient client, other;
                IHPDevice device;
                TestService service = StartService("IP_127.0.0.91", out client, out device);
                try
                {
                    // A second client on the same service registers only for Job events. At the
                    // end it must have received no AlertTable kick.
                    other = new TestClient(client.Service);
                    other.Service.OnFirstRegister(other.Guid, other.Url);
                    Assert.True(client.Service.RegisterForEvents(device.DeviceGUID, client.Guid, new[] { EventTypes.AlertTable }));
                    Assert.True(other.Service.RegisterForEvents(device.DeviceGUID, other.Guid, new[] { EventTypes.Job }));

                    // Two clients registering for one device still lead to exactly one
                    // subscription POST to the printer.
                    Assert.Equal(1, printer.Count("POST /EventMgmt/SubscriptionList.xml"));
                    string subscriptions = new WebClient().DownloadString("http://127.0.0.91:8080/EventMgmt/SubscriptionList.xml");
                    Assert.Contains("<ProtocolType>WebPostRaw</ProtocolType>", subscriptions);
                    Assert.Contains("<ClientPort>3911</ClientPort>", subscriptions);
                    Assert.Contains("<RetryDuration>1800</RetryDuration>", subscriptions);
                    // The subscription must carry this machine's first non-loopback IPv4 address,
                    // which is where the printer sends its kicks.
                    Assert.Contains("<IpAddress>" + Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) + "</IpAddress>", subscriptions);

                    // A new table with stamp "-2" must reach the client registered for AlertTable
                    // as one kick, with the device's GUID and the AlertTable type.
                    printer.Write("EventTable.xml", EventTable(stamp + "-2"));
                    Assert.True(TestEnvironment.WaitFor(() => Kicks(client).Any(k => k.AgingStamp == stamp + "-2")));
                    EventingPacket.SubPacket kick = Kicks(client).Single(k => k.AgingStamp == stamp + "-2");
                    Assert.Equal(device.DeviceGUID, kick.DeviceGuid);
                    Assert.Equal(EventTypes.AlertTable, kick.EventType);
                    // the event timer may poll the table first; the stand-in's kick still arrives
                    Assert.True(TestEnvironment.WaitFor(() => device.CanReceiveKickEvents));

                    // These counts are taken before the UDP kick, so the test can tell which reads
                    // and kicks came from it.
                    int kicks = Kicks(client).Length;
                    int reads = printer.Count("GET /EventMgmt/EventTable.xml");
                    // The datagram's source is bound to the printer's address and sent to the
                    // listener on port 3911.
                    using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.91"), 0)))
                    {
                        udp.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, 3911));
                    }
                    // The kick makes the device read EventTable.xml again. The table still holds
                    // "-2", so after a 500 ms wait the kick count must be unchanged.
                    Assert.True(TestEnvironment.WaitFor(() => printer.Count("GET /EventMgmt/EventTable.xml") > reads));
                    Thread.Sleep(500);
                    Assert.Equal(kicks, Kicks(client).Length);
                    Assert.Empty(Kicks(other));

                    // After the first client unregisters, the other still holds a Job
                    // registration, so nothing is deleted yet. Dropping the other's Job types with
                    // the last argument true ends the device's registration. That deletes the
                    // subscription at the Location the printer gave, and stops the UDP listener.
                    Assert.True(client.Service.UnregisterForEvents(device.DeviceGUID, client.Guid));
                    Assert.Equal(0, printer.Count("DELETE"));
                    other.Service.UpdateEventsForDevice(device.DeviceGUID, other.Guid, new[] { EventTypes.Job }, true);
                    Assert.False(device.IsRegisteredForEvents);
                    Assert.Equal(1, printer.Count("DELETE /EventMgmt/SubscriptionList.xml/1"));
                    Assert.False(((UdpListener)UdpListener.Instance()).IsListening);
                }
                finally
                {
                    service.Halt();
                }
            }
        }

        // A listener that gave up on a taken port starts again when a device registers again
        [Fact]
        public void UdpListenerStartsAgainAfterItsPortWasTaken()
        {
            new Com.HP.App.HPTools.Preferences(Path.GetDirectoryName(TestEnvironment.WriteSettings(TestEnvironment.NewFolder())));
            TestPrinter.Handler answer = TestPrinter.Documents(TestPrinter.Example("ledm", "127.0.0.94"));
            // Wraps the example LEDM documents. POST answers 201 with an absolute Location and
            // DELETE answers empty; every other request is served from the documents.
            using (new TestPrinter("127.0.0.94", 8080, (method, path, body) =>
                method == "POST" ? TestPrinter.Ok("", "201 Created", "Location: http://127.0.0.94/EventMgmt/SubscriptionList.xml/1\r\n") :
                method == "DELETE" ? TestPrinter.Ok("") : answer(method, path, body)))
            {
                HPLEDMDevice device = new HPLEDMDevice(TestEnvironment.Printer("127.0.0.94"), "127.0.0.1", null, new Hashtable());
                Assert.True(device.DeviceDiscovery());
                // The listener's thread is private, so it is read through reflection to see
                // whether it ended.
                FieldInfo thread = typeof(UdpListener).GetField("_udpListeningThread", BindingFlags.NonPublic | BindingFlags.Instance);
                // The socket binds port 3911 exclusively before the device registers, so the
                // listener cannot bind. Its thread must end within 5 seconds.
                using (Socket other = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
                {
                    other.Bind(new IPEndPoint(IPAddress.Any, 3911));
                    Assert.True(device.RegisterEventListener());
                    Assert.True(((Thread)thread.GetValue(UdpListener.Instance())).Join(5000));
                }
                // With the port free again, unregistering and registering once more must start the
                // listener. A datagram from the printer's address must then make
                // CanReceiveKickEvents true.
                Assert.True(device.UnregisterEventListener());
                try
                {
                    Assert.True(device.RegisterEventListener());
                    Assert.True(TestEnvironment.WaitFor(() => ((UdpListener)UdpListener.Instance()).IsListening));
                    using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.94"), 0)))
                    {
                        udp.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, 3911));
                    }
                    Assert.True(TestEnvironment.WaitFor(() => device.CanReceiveKickEvents));
                }
                finally
                {
                    // Unregistering in finally keeps the listener off port 3911 for the tests that
                    // follow.
                    device.UnregisterEventListener();
                }
            }
        }

        // A registered device that gets no kicks is polled by the event timer
        [Fact]
        public void RegisteredDeviceWithoutKicksIsPolled()
        {
            TestEnvironment.RemovePrinters();
            int stamp = Stamp();
            // the test's own printer never kicks: a new table reaches the service through the event timer only
            Dictionary<string, string> documents = TestPrinter.Example("ledm", "127.0.0.92");
            TestPrinter.Handler answer = TestPrinter.Documents(documents);
            TestEnvironment.InstallPrinter("Polled Printer", "CyvoNex LEDM Printer Driver", "IP_127.0.0.92", "127.0.0.92");
            // The POST and DELETE answers let the subscription succeed. The handler never sends a
            // kick.
            using (TestPrinter printer = new TestPrinter("127.0.0.92", 8080, (method, path, body) =>
                method == "POST" ? TestPrinter.Ok("", "201 Created", "Location: http://127.0.0.92/EventMgmt/SubscriptionList.xml/1\r\n") :
                method == "DELETE" ? TestPrinter.Ok("") : answer(method, path, body)))
            {
                TestClient client;
                IHPDevice device;
                TestService service = StartService("IP_127.0.0.92", out client, out device);
                try
                {
                    Assert.True(client.Service.RegisterForEvents(device.DeviceGUID, client.Guid, new[] { EventTypes.AlertTable }));
                    // The new table is served only after registration and reaches the service only
                    // when the event timer polls.
                    documents["EventTable.xml"] = EventTable(stamp + "-5");

                    // Calls the event timer handler directly so the poll happens now.
                    service.Call("DeviceEventTimer_Tick", new object[] { null });

                    Assert.True(TestEnvironment.WaitFor(() => Kicks(client).Any(k => k.AgingStamp == stamp + "-5")));
                    // No kick ever arrived, so the device must still not count as able to receive
                    // kicks.
                    Assert.False(device.CanReceiveKickEvents);
                }
                finally
                {
                    service.Halt();
                }

                // Stopping the service unregisters the device's events
                Assert.True(TestEnvironment.WaitFor(() => { lock (printer.Requests) { return printer.Requests.Contains("DELETE /EventMgmt/SubscriptionList.xml/1"); } }));
            }
        }

        // IsAgingStampNew: which aging stamps are new for a port
        [Fact]
        public void AgingStampRules()
        {
            new Com.HP.App.HPTools.Preferences(Path.GetDirectoryName(TestEnvironment.WriteSettings(TestEnvironment.NewFolder())));
            HPLEDMDevice device = new HPLEDMDevice(TestEnvironment.Printer("127.0.0.93"), "127.0.0.1", null, new Hashtable());
            // IsAgingStampNew is private and is invoked through reflection with the packet and
            // null as its second argument.
            MethodInfo isNew = typeof(HPLEDMDevice).GetMethod("IsAgingStampNew", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<string, EventTypes, bool> check = (agingStamp, type) =>
            {
                EventingPacket packet = new EventingPacket(device.DeviceGUID, new List<EventingPacket.SubPacket> {
                    new EventingPacket.SubPacket(type, agingStamp, "/url", "type", device.DeviceGUID) });
                return (bool)isNew.Invoke(device, new object[] { packet, null });
            };

            // Traced for one port: "10-1" new; "12-0" new; "12-1" new; "12-1" again not new; "3-0"
            // new although its first part is smaller; a Job packet "20-0" not new. The persisted
            // stamp stays "3-0", so the rejected Job stamp was not stored.
            Assert.True(check("10-1", EventTypes.AlertTable));
            Assert.True(check("12-0", EventTypes.AlertTable));
            Assert.True(check("12-1", EventTypes.AlertTable));
            Assert.False(check("12-1", EventTypes.AlertTable));
            Assert.True(check("3-0", EventTypes.AlertTable));
            Assert.False(check("20-0", EventTypes.Job));
            Assert.Equal("3-0", AppUtilities.GetPersistedValue(device.PortName, AdapterProperty.AgingStamp));
        }
    }
}
