/*
 * Tests how the service turns printers into devices. It covers ModelFinder reading product lists,
 * registry printers typed by their driver, Enum.xml replacing the system's printers when
 * EnumerateFromFile is set, and the service stopping itself on an enumeration tick that finds no
 * device. Each service test starts a TestService on a fresh settings folder. Every test but the
 * last halts it in finally; in the last, the tick itself is what stops the service.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CyvoNex.Tests
{
    public class DeviceListTests
    {
        /// <summary>
        /// Its InstallFolder value points at a folder whose products list supplies the driver
        /// "Legacy FX Driver".
        /// </summary>
        private const string LegacyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Velvito-Packard\ToolBoxFX\{02091F2D-091D-4809-B881-64E2E642060E}";

        public DeviceListTests()
        {
            // xUnit builds a new instance for each test, so each test starts with no printers
            // installed.
            TestEnvironment.RemovePrinters();
        }

        // The product lists of a folder give the drivers, their models and the parents
        [Fact]
        public void ModelFinderReadsTheProductLists()
        {
            // Each product line holds the model name, its parent type and the driver name. For
            // example, "Alpha LEDM Alpha Driver" gives model Alpha, inheriting LEDM, for driver
            // "Alpha Driver".
            string products = TestEnvironment.WriteProducts(TestEnvironment.NewFolder(),
                "Alpha LEDM Alpha Driver", "Beta PLSXML Beta Driver");
            ModelFinder finder = new ModelFinder();

            Assert.Equal(2, finder.LoadModels(products));
            Assert.Equal("Alpha", finder["Alpha Driver"].name);
            Assert.Equal("PLSXML", finder["Beta Driver"].inherits);
            // A driver that is in no list gives null instead of throwing.
            Assert.Null(finder["Gamma Driver"]);
            Assert.Equal("LEDM", finder.Parents["Alpha"]);
        }

        // Registry printers become devices of their model's type; renames and removals follow
        [Fact]
        public void RegistryPrintersBecomeDevicesOfTheirType()
        {
            string legacy = TestEnvironment.NewFolder();
            TestEnvironment.WriteProducts(Path.Combine(legacy, "products"), "FX PLSXML Legacy FX Driver");
            Registry.SetValue(LegacyKey, "InstallFolder", legacy + Path.DirectorySeparatorChar);
            TestEnvironment.InstallPrinter("Ledm", "CyvoNex LEDM Printer Driver", "IP_127.0.0.41", "127.0.0.41", "00:11:22:33:44:55");
            TestEnvironment.InstallPrinter("Pls", "CyvoNex PLSXML Printer Driver", "IP_127.0.0.42", "127.0.0.42");
            TestEnvironment.InstallPrinter("Marvel", "CyvoNex MarvinCetus Printer Driver", "IP_127.0.0.43", "127.0.0.43");
            TestEnvironment.InstallPrinter("Fx", "Legacy FX Driver", "IP_127.0.0.44", "127.0.0.44");
            TestEnvironment.InstallPrinter("Unknown", "Some Other Driver", "IP_127.0.0.45", "127.0.0.45");
            TestEnvironment.InstallPrinter("File", "CyvoNex LEDM Printer Driver", "FILE:");

            TestService service = new TestService();
            service.Start(TestEnvironment.WriteSettings(TestEnvironment.NewFolder(), "ProductsDirectory string " + Path.Combine(TestEnvironment.ProgramFolder, "Products")));
            try
            {
                // Six printers give four devices: "Unknown" has a driver found in no product list,
                // and "File" sits on FILE:, so neither becomes a device.
                Assert.True(TestEnvironment.WaitFor(() => service.Devices.Count == 4));
                Assert.IsType<HPLEDMDevice>(service.Device("Ledm"));
                Assert.IsType<HPPLSXMLDevice>(service.Device("Pls"));
                Assert.IsType<HPMarvelLEDMDevice>(service.Device("Marvel"));
                // Fx is typed through the legacy list, whose line gives it the PLSXML parent.
                Assert.IsType<HPPLSXMLDevice>(service.Device("Fx"));
                Assert.Equal("00:11:22:33:44:55", service.Device("Ledm").MAC);
                string ledmGuid = service.Device("Ledm").DeviceGUID;

                Registry.LocalMachine.DeleteSubKeyTree(PrinterEnumeration.PrintersKey + @"\Pls");
                // Only the Name value changes; the key stays under "Ledm", so the rename has to be
                // picked up from the value.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + PrinterEnumeration.PrintersKey + @"\Ledm", "Name", "Ledm Renamed");
                // Enumerates at once instead of waiting for the timer, so the assertions below see
                // the change.
                service.Enumerate();

                Assert.Equal(3, service.Devices.Count);
                Assert.Null(service.Device("Pls"));
                // The renamed printer keeps the GUID it had before the rename.
                Assert.Equal(ledmGuid, service.Device("Ledm Renamed").DeviceGUID);
                Assert.Equal("Ledm Renamed", service.Device("Ledm Renamed").InternalPrinterStruct.FriendlyNames[0]);
            }
            finally
            {
                service.Halt();
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Velvito-Packard", false);
            }
        }

        // EnumerateFromFile reads the printers of DefaultsDirectory/Enum.xml instead of the system's
        [Fact]
        public void EnumerateFromFileTracksThePrintersOfEnumXml()
        {
            TestEnvironment.InstallPrinter("Registry Printer", "CyvoNex LEDM Printer Driver", "IP_127.0.0.46", "127.0.0.46");
            string defaults = TestEnvironment.NewFolder();
            File.WriteAllText(Path.Combine(defaults, "Enum.xml"),
                "<EnumerationTree><Device><szPrinterName>From File</szPrinterName><szPortName>127.0.0.47</szPortName>" +
                "<szDriverName>CyvoNex MarvinCetus Printer Driver</szDriverName><AddressList>127.0.0.47</AddressList></Device></EnumerationTree>");

            TestService service = new TestService();
            service.Start(TestEnvironment.WriteSettings(TestEnvironment.NewFolder(), "EnumerateFromFile bool true", "DefaultsDirectory string " + defaults));
            try
            {
                // The registry printer installed above is ignored: only the device from Enum.xml
                // appears.
                Assert.True(TestEnvironment.WaitFor(() => service.Devices.Count == 1));
                Assert.IsType<HPMarvelLEDMDevice>(service.Device("From File"));
                Assert.Equal("127.0.0.47", service.Device("From File").Address);
            }
            finally
            {
                service.Halt();
            }
        }

        // With no device at the enumeration tick, the service stops itself
        [Fact]
        public void WithNoDeviceTheEnumerationTickStopsTheService()
        {
            TestService service = new TestService();
            service.Start(TestEnvironment.WriteSettings(TestEnvironment.NewFolder()));
            Assert.True(TestEnvironment.WaitFor(() => service.IsPipeActivated));
            // Marks the log's current end, so only lines written by the tick below can satisfy the
            // check.
            int mark = TestEnvironment.Log.Length;

            // The tick handler is called directly with a null argument instead of waiting for the
            // timer.
            service.Call("DeviceEnumerationTimer_Tick", new object[] { null });

            Assert.Contains("No devices found, stopping the service", TestEnvironment.Log.Substring(mark));
            Assert.False(service.IsPipeActivated);
        }
    }
}
