using System.IO;
using System.Linq;
using Xunit;

namespace CyvoNex.Tests
{
    public class EnumerationTests
    {
        public EnumerationTests()
        {
            TestEnvironment.RemovePrinters();
        }

        // Job 2: the printers of the registry come back with driver, port, address and MAC
        [Fact]
        public void PrinterListReadsThePrintersOfTheRegistry()
        {
            Assert.Null(PrinterEnumeration.PrinterList);

            TestEnvironment.InstallPrinter("Office Printer", "Test LEDM Driver", "IP_127.0.0.21", "127.0.0.21", "00:11:22:33:44:55");
            TestEnvironment.InstallPrinter("Desk Printer", "Test USB Driver", "USB001");

            PRINTER_INFO[] printers = PrinterEnumeration.PrinterList;

            Assert.Equal(2, printers.Length);
            PRINTER_INFO office = printers.Single(p => p.szPrinterName == "Office Printer");
            Assert.Equal("Test LEDM Driver", office.szDriverName);
            Assert.Equal("IP_127.0.0.21", office.szPortName);
            Assert.Equal(new[] { "127.0.0.21" }, office.AddressList);
            Assert.Equal("00:11:22:33:44:55", office.MacAddress);
            Assert.Equal(64u, office.Attributes);
            Assert.Null(printers.Single(p => p.szPrinterName == "Desk Printer").AddressList);
        }

        // Job 3: the shipped Enum.xml is read through EnumLoader
        [Fact]
        public void EnumLoaderReadsTheShippedEnumFile()
        {
            PRINTER_INFO[] printers = new EnumLoader(Path.Combine(TestEnvironment.ProgramFolder, "Defaults", "Enum.xml")).ServiceEnumeration;

            Assert.Equal(2, printers.Length);
            Assert.Equal("CyvoNex LEDM Printer Driver", printers[0].szDriverName);
            Assert.Equal(new[] { "127.0.0.11" }, printers[0].AddressList);
            Assert.Equal("127.0.0.12", printers[1].szPortName);
        }
    }
}
