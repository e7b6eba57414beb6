using System.Collections;
using System.Collections.Generic;
using System.Text;
using HPServiceCommunicator;
using Xunit;

namespace CyvoNex.Tests
{
    public class DeviceRequestTests
    {
        /// <summary>
        /// Runs once before the first test of the class. It points Preferences at the folder that
        /// holds a newly written settings file.
        /// </summary>
        static DeviceRequestTests()
        {
            new Com.HP.App.HPTools.Preferences(System.IO.Path.GetDirectoryName(TestEnvironment.WriteSettings(TestEnvironment.NewFolder())));
        }

        /// <summary>
        /// Served as product_information.xml. The discovery assertions expect exactly its name,
        /// serial, datecode, hardware address and the two addresses.
        /// </summary>
        private const string ProductInformation =
            "<ProductInformation><ProductName>LaserJet Test</ProductName><ProductSerialNumber>SN123</ProductSerialNumber>" +
            "<FirmwareDatecode>20120703</FirmwareDatecode><HardwareAddress>001B78AABBCC</HardwareAddress>" +
            "<IPAddress>127.0.0.61</IPAddress><IPv6Address>::1</IPv6Address></ProductInformation>";

        // A PLSXML device on the network gives model, serial, version, MAC and addresses, and its alerts;
        // once it stops answering, requests give 904 and it is marked disconnected
        [Fact]
        public void PlsxmlDeviceIsDiscoveredAndFiresOnAlerts()
        {
            Dictionary<string, string> documents = new Dictionary<string, string> {
                { "product_information.xml", ProductInformation },
                { "alerts.xml", "<Alerts><Status><Code>-19928</Code></Status></Alerts>" } };
            HPPLSXMLDevice device = new HPPLSXMLDevice(TestEnvironment.Printer("127.0.0.61"), "127.0.0.1", null);
            using (new TestPrinter("127.0.0.61", 80, TestPrinter.Documents(documents)))
            {
                Assert.True(device.DeviceDiscovery());

                Assert.True(device.IsDeviceConnected);
                Assert.Equal("LaserJet Test", device.InternalPrinterStruct.ModelName);
                Assert.Equal("SN123", device.InternalPrinterStruct.SerialNumber);
                Assert.Equal("20120703", device.InternalPrinterStruct.Version);
                Assert.Equal("001B78AABBCC", device.MAC);
                Assert.Equal(new[] { "127.0.0.61", "::1" }, device.DeviceAddressList);

                // The alert code is the same one served at discovery, so ProcessEvents reports
                // false. Once alerts.xml carries a different code, the next call reports true.
                Assert.False(device.ProcessEvents());
                documents["alerts.xml"] = "<Alerts><Status><Code>-19930</Code></Status></Alerts>";
                Assert.True(device.ProcessEvents());
            }

            DeviceResponse response = device.GetRequest(new DeviceRequest("/hp/device/product_information.xml", null, null));
            Assert.Equal(DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR, response.ResponseCode);
            Assert.False(device.IsDeviceConnected);
            Assert.False(device.InternalPrinterStruct.Connected);
        }

        // Requests reach the device and bring back code, body and Location
        [Fact]
        public void RequestsReachTheDevice()
        {
            // POST answers 201 with a Location header. /missing returns null, which the test
            // expects to come back as a 404. Every other request echoes "method path" as its body,
            // so each assertion can see which request arrived.
            TestPrinter.Handler handler = (method, path, body) =>
                method == "POST" ? TestPrinter.Ok("", "201 Created", "Location: /EventMgmt/EventSubscriptions/7\r\n") :
                path == "/missing" ? null :
                TestPrinter.Ok(method + " " + path);
            using (TestPrinter printer = new TestPrinter("127.0.0.62", 8080, handler))
            {
                HPLEDMDevice device = new HPLEDMDevice(TestEnvironment.Printer("127.0.0.62"), "127.0.0.1", null, new Hashtable());

                DeviceResponse get = device.GetRequest(new DeviceRequest("/DevMgmt/ProductConfigDyn.xml", null, null));
                Assert.Equal(DeviceResponse.ResponseCodeEnum.RESP_OK, get.ResponseCode);
                Assert.Equal("GET /DevMgmt/ProductConfigDyn.xml", Encoding.UTF8.GetString(get.ResponseBuffer));
                Assert.Equal("404", device.GetRequest(new DeviceRequest("/missing", null, null)).RawResponseCode);

                DeviceResponse post = device.PostRequest(new DeviceRequest("/EventMgmt/EventSubscriptions", "<sub/>", null));
                Assert.Equal("201", post.RawResponseCode);
                Assert.Equal("/EventMgmt/EventSubscriptions/7", post.Location);
                Assert.Equal("PUT /x", Encoding.UTF8.GetString(device.PutRequest(new DeviceRequest("/x", "<put/>", null)).ResponseBuffer));
                Assert.Contains("PUT /x <put/>", printer.Requests);
                Assert.Contains("POST /EventMgmt/EventSubscriptions <sub/>", printer.Requests);
                Assert.Equal("DELETE /y", Encoding.UTF8.GetString(device.DeleteRequest(new DeviceRequest("/y", null, null)).ResponseBuffer));

                // MultipleGetRequest returns an ArrayList of DeviceResponse in the same order as
                // the requests.
                ArrayList answers = device.MultipleGetRequest(new ArrayList {
                    new DeviceRequest("/a", null, null), new DeviceRequest("/b", null, null) });
                Assert.Equal("GET /a", Encoding.UTF8.GetString(((DeviceResponse)answers[0]).ResponseBuffer));
                Assert.Equal("GET /b", Encoding.UTF8.GetString(((DeviceResponse)answers[1]).ResponseBuffer));
            }
        }
    }
}
