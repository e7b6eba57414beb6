/*
 * Drives the service end to end over .NET Remoting IPC. The test starts a TestService on a fresh
 * channel URI and builds TestClient objects that fetch the service's InitializationMessage proxy
 * and publish their own call-back object. It then checks registration, the device list, HTTP
 * requests by device GUID, and the enumeration and exit notices. TestClient records each call-back
 * by name and arguments, and Got polls that record because the notices arrive on remoting threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Text;
using HPServiceCommunicator;
using ServiceCommunicationObjects;
using Xunit;

namespace CyvoNex.Tests
{
    /// <summary>
    /// A client of the test's own: its own IPC channel, its published call-back object and
    /// the calls it got.
    /// </summary>
    public class TestClient
    {
        /// <summary>
        /// Shared by every TestClient in the process and created by the first one, because
        /// registering a second channel under the same name fails in Remoting.
        /// </summary>
        private static IpcChannel _channel;
        public readonly string Guid = System.Guid.NewGuid().ToString();
        public readonly string Url;
        public readonly List<string> Calls = new List<string>();
        public readonly List<object[]> Arguments = new List<object[]>();
        public readonly InitializationMessage Service;

        public TestClient(string channelUri, string objectUri)
            : this((InitializationMessage)Activator.GetObject(typeof(InitializationMessage), "ipc://" + channelUri + "/" + objectUri))
        {
        }

        public TestClient(InitializationMessage service)
        {
            if (_channel == null)
            {
                Hashtable properties = new Hashtable();
                // A random port name keeps one run's pipe from colliding with a pipe another
                // process still holds.
                properties["portName"] = "CyvoNexTestClient_" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                properties["name"] = "CyvoNexTestClient";
                // Full type filtering lets the server side of this channel deserialize the
                // arguments that the service's call-backs pass in.
                _channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(),
                    new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
                ChannelServices.RegisterChannel(_channel, false);
            }
            ClientCallBackClass callBack = new ClientCallBackClass();
            // Call-backs arrive on remoting threads, so both lists are filled together under the
            // Calls lock and stay index-aligned: Arguments[i] holds the arguments of Calls[i].
            callBack.Notified += (call, args) => { lock (Calls) { Calls.Add(call); Arguments.Add(args); } };
            // Each client publishes its call-back under a URI built from its own GUID. Url is the
            // address the service is handed at registration to reach this client.
            RemotingServices.Marshal(callBack, "Client" + Guid + ".rem");
            Url = _channel.GetUrlsForUri("Client" + Guid + ".rem")[0];
            Service = service;
        }

        public bool Got(string call)
        {
            // Polls until the named call-back has been recorded, so a notice that arrives a little
            // after the triggering request still counts.
            return TestEnvironment.WaitFor(() => { lock (Calls) { return Calls.Contains(call); } });
        }
    }

    public class ClientIpcTests
    {
        // A client registers, lists the devices, sends requests by device GUID and gets the notices
        [Fact]
        public void ClientTalksToTheServiceOverIpc()
        {
            TestEnvironment.RemovePrinters();
            string products = TestEnvironment.EmulatedProducts();
            TestEnvironment.InstallPrinter("Ipc Printer", "Emulated Driver", "IP_127.0.0.81", "127.0.0.81");
            string channelUri = "CyvoNexIpcTest" + System.Guid.NewGuid().ToString("N").Substring(0, 8);

            TestService service = new TestService();
            service.Start(TestEnvironment.WriteSettings(TestEnvironment.NewFolder(), "ProductsDirectory string " + products,
                "ChannelURI string " + channelUri, "ObjectURI string IpcTest.rem"));
            // Set once the body has halted the service, so the finally block halts it only when an
            // assertion failed before that point.
            bool stopped = false;
            try
            {
                Assert.True(TestEnvironment.WaitFor(() => service.IsPipeActivated && service.Device("Ipc Printer") != null));
                TestClient client = new TestClient(channelUri, "IpcTest.rem");
                TestClient leaving = new TestClient(channelUri, "IpcTest.rem");

                client.Service.OnFirstRegister(client.Guid, client.Url);
                leaving.Service.OnFirstRegister(leaving.Guid, leaving.Url);
                Assert.True(client.Got("ConfirmWithClient"));
                // The leaving client unregisters right after its confirmation. The last assertion
                // checks that it got no later enumeration or exit call-back.
                leaving.Service.OnUnregister(leaving.Guid, leaving.Url);

                ArrayList devices = null;
                Assert.True(client.Service.ReturnDeviceList(ref devices));
                PRINTER_INFORMATION_TRANSPORT_STRUCT printer = devices.Cast<PRINTER_INFORMATION_TRANSPORT_STRUCT>().Single();
                Assert.Equal("Ipc Printer", printer.szPrinterName);
                Assert.Equal("IP_127.0.0.81", printer.szPortName);

                DeviceResponse response = null;
                Assert.True(client.Service.HttpGetRequest(printer.GUID, new DeviceRequest("/hp/device/status.xml", null, null), ref response));
                Assert.Equal("<status>ready</status>", Encoding.ASCII.GetString(response.ResponseBuffer));
                // A 404 from the device still counts as a completed call: the method returns true
                // and the status shows up in RawResponseCode.
                Assert.True(client.Service.DeviceCommunication(printer.GUID, new DeviceRequest("/missing.xml", null, null), ref response));
                Assert.Equal("404", response.RawResponseCode);
                ArrayList responses = null;
                Assert.True(client.Service.HttpMultipleGetRequests(printer.GUID, new ArrayList { new DeviceRequest("/status.xml", null, null) }, ref responses));
                Assert.Equal("200", ((DeviceResponse)responses[0]).RawResponseCode);
                Assert.True(client.Service.HttpPutRequest(printer.GUID, new DeviceRequest("/x", "<x/>", null), ref response));
                Assert.True(client.Service.HttpPostRequest(printer.GUID, new DeviceRequest("/x", "<x/>", null), ref response));
                // The Location of the created resource comes back as a path without scheme or
                // host.
                Assert.Equal("/file/1", response.Location);
                Assert.True(client.Service.HttpDeleteRequest(printer.GUID, new DeviceRequest("/x", null, null), ref response));
                // A GUID that matches no device makes the call return false instead of throwing.
                Assert.False(client.Service.HttpGetRequest("no-such-device", new DeviceRequest("/status.xml", null, null), ref response));

                TestEnvironment.InstallPrinter("Second Printer", "Emulated Driver", "IP_127.0.0.82", "127.0.0.82");
                client.Service.ClientForcedEnumerationRequest();
                Assert.True(client.Got("NotifyClientEnumerationAdd"));
                string secondGuid = service.Device("Second Printer").DeviceGUID;
                // Deleting the spooler key directly removes the second printer without the service
                // being told. The forced enumeration must notice this and pass the removed GUID,
                // in an array, as the first call-back argument.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(PrinterEnumeration.PrintersKey + @"\Second Printer");
                client.Service.ClientForcedEnumerationRequest();
                Assert.True(client.Got("NotifyClientEnumerationRemove"));
                Assert.Equal(new[] { secondGuid }, client.Arguments[client.Calls.IndexOf("NotifyClientEnumerationRemove")][0]);

                service.Halt();
                stopped = true;
                Assert.True(client.Got("NotifyClientServiceExiting"));
                // After unregistering, the leaving client saw neither the enumeration notices nor
                // the exit notice.
                Assert.Equal(new[] { "ConfirmWithClient" }, leaving.Calls.ToArray());
            }
            finally
            {
                if (!stopped)
                {
                    service.Halt();
                }
            }
        }
    }
}
