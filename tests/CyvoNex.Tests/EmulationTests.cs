/*
 * Checks that a service started with ProductsDirectory set to the folder from EmulatedProducts
 * finds the installed printer, and that its device answers from the product files. A file that
 * exists gives 200 with its contents and a missing one gives 404, both for /hp/device/ paths and
 * for bare paths in a batched GET. PUT, POST and DELETE each answer 200. The service is halted in
 * finally, so a failed assertion does not leave it running.
 */
using System.Collections;
using System.IO;
using System.Text;
using HPServiceCommunicator;
using Xunit;

namespace CyvoNex.Tests
{
    public class EmulationTests
    {
        // A product folder with an hp/ folder makes its devices answer from its files
        [Fact]
        public void EmulatedDeviceAnswersFromItsProductFiles()
        {
            // Removing the installed printers first means the one installed on the next line is
            // the device the service finds.
            TestEnvironment.RemovePrinters();
            string products = TestEnvironment.EmulatedProducts();
            TestEnvironment.InstallPrinter("Emulated Printer", "Emulated Driver", "IP_127.0.0.51", "127.0.0.51");

            TestService service = new TestService();
            service.Start(TestEnvironment.WriteSettings(TestEnvironment.NewFolder(), "ProductsDirectory string " + products));
            try
            {
                // The service enumerates printers on its own, so the test polls until the named
                // device exists.
                Assert.True(TestEnvironment.WaitFor(() => service.Device("Emulated Printer") != null));
                IHPDevice device = service.Device("Emulated Printer");

                DeviceResponse found = device.GetRequest(new DeviceRequest("/hp/device/status.xml", null, null));
                Assert.Equal(DeviceResponse.ResponseCodeEnum.RESP_OK, found.ResponseCode);
                Assert.Equal("<status>ready</status>", Encoding.ASCII.GetString(found.ResponseBuffer));
                Assert.Equal("404", device.GetRequest(new DeviceRequest("/hp/device/missing.xml", null, null)).RawResponseCode);

                ArrayList answers = device.MultipleGetRequest(new ArrayList {
                    new DeviceRequest("/status.xml", null, null), new DeviceRequest("/none.xml", null, null) });
                Assert.Equal("200", ((DeviceResponse)answers[0]).RawResponseCode);
                Assert.Equal("404", ((DeviceResponse)answers[1]).RawResponseCode);

                Assert.Equal("200", device.PutRequest(new DeviceRequest("/hp/device/x", "<x/>", null)).RawResponseCode);
                Assert.Equal("200", device.PostRequest(new DeviceRequest("/hp/device/x", "<x/>", null)).RawResponseCode);
                Assert.Equal("200", device.DeleteRequest(new DeviceRequest("/hp/device/x", null, null)).RawResponseCode);
            }
            finally
            {
                service.Halt();
            }
        }
    }
}
