using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoNex.Tests
{
    /// <summary>
    /// The test run's own registry, folders, settings and log.
    /// </summary>
    public static class TestEnvironment
    {
        /// <summary>
        /// Unique per run, so runs never share registry, folders or settings.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "cyvonex-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly StringWriter _log = new StringWriter();
        // writes lock the synchronized writer itself, so reads of the log lock it too
        private static readonly TextWriter _out = TextWriter.Synchronized(_log);
        private static int _channels;

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            // Mono keeps Microsoft.Win32.Registry in files under this path, so the tests' HKLM
            // writes stay under Root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("CYVONEX_USB_PORTS", Path.Combine(Root, "usb"));
            // From here on, everything written to Console in this process lands in Log.
            Console.SetOut(_out);
        }

        public static string ProgramFolder
        {
            get { return Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location); }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The log written so far, and a mark to read what follows.</summary>
        public static string Log
        {
            get { lock (_out) { return _log.ToString(); } }
        }

        /// <summary>
        /// Writes a settings file of the test's own (the shipped one with the given lines changed);
        /// returns a program path in that folder, as the service's first argument.
        /// </summary>
        public static string WriteSettings(string folder, params string[] lines)
        {
            string[] shipped = File.ReadAllLines(Path.Combine(ProgramFolder, "CyvoNex.settings"));
            // Each settings file gets its own channel number, and its URI adds a random part.
            int channel = Interlocked.Increment(ref _channels);
            string[] own = new[] {
                "ChannelName string CyvoNexTest" + channel,
                "ChannelURI string CyvoNexTestChannel" + channel + "_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                "ObjectURI string CyvoNexTest" + channel + ".rem",
                "AppName string CyvoNexTests",
                "DebugLevel int 5",
                "DefaultsDirectory string " + Path.Combine(ProgramFolder, "Defaults"),
                "ProductsDirectory string " + Path.Combine(ProgramFolder, "Products") }.Concat(lines).ToArray();
            // A key is the first word of a line, e.g. "AppName".
            var keys = own.Select(l => l.Split(' ')[0]).ToList();
            // Shipped lines whose key is overridden are dropped and the own lines appended. Blank
            // shipped lines have a null key and are kept, and repeated keys among the own lines
            // all stay.
            File.WriteAllLines(Path.Combine(folder, "CyvoNex.settings"),
                shipped.Where(l => !keys.Contains(l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())).Concat(own));
            // Only the folder of this path matters; the file itself is not written.
            return Path.Combine(folder, "CyvoNex.exe");
        }

        /// <summary>Waits until the condition holds or the time is up.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // The condition is checked before any wait and then every 50 ms.
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Installs a printer the way the spooler keeps it, with a Standard TCP/IP port.</summary>
        public static void InstallPrinter(string name, string driver, string port, string address = null, string mac = null)
        {
            using (RegistryKey printer = Registry.LocalMachine.CreateSubKey(PrinterEnumeration.PrintersKey + @"\" + name))
            {
                printer.SetValue("Name", name);
                printer.SetValue("Printer Driver", driver);
                printer.SetValue("Port", port);
                printer.SetValue("Attributes", 64);
            }
            if (address != null)
            {
                using (RegistryKey tcpPort = Registry.LocalMachine.CreateSubKey(PrinterEnumeration.TcpPortsKey + @"\" + port))
                {
                    tcpPort.SetValue("HostName", "printer-" + address);
                    tcpPort.SetValue("IPAddress", address);
                    tcpPort.SetValue("PortNumber", 9100);
                    tcpPort.SetValue("HWAddress", mac ?? string.Empty);
                }
            }
        }

        /// <summary>Writes a products folder of the test's own: one DriverList.xml per model.</summary>
        public static string WriteProducts(string folder, params string[] models)
        {
            foreach (string model in models)
            {
                // "name inherits driver"
                string[] parts = model.Split(new[] { ' ' }, 3);
                Directory.CreateDirectory(Path.Combine(folder, parts[0]));
                File.WriteAllText(Path.Combine(folder, parts[0], "DriverList.xml"),
                    "<DriverList><Model name=\"" + parts[0] + "\" inherits=\"" + parts[1] + "\"><Driver>" + parts[2] + "</Driver></Model></DriverList>");
            }
            return folder;
        }

        /// <summary>A network printer as the enumeration gives it.</summary>
        public static PRINTER_INFO Printer(string address, string port = null, string mac = null)
        {
            PRINTER_INFO info = new PRINTER_INFO();
            info.szPrinterName = "Printer " + address;
            info.szDriverName = "Test Driver";
            // A null address gives a port named like "IP__" plus 6 hex digits.
            info.szPortName = port ?? "IP_" + address + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            info.szHostName = "localhost";
            info.MacAddress = mac;
            info.AddressList = address == null ? null : new[] { address };
            return info;
        }

        /// <summary>A products folder whose "Emulated Driver" product answers from its hp/ folder (status.xml).</summary>
        public static string EmulatedProducts()
        {
            string products = WriteProducts(NewFolder(), "Emulated PLSXML Emulated Driver");
            Directory.CreateDirectory(Path.Combine(products, "Emulated", "hp"));
            File.WriteAllText(Path.Combine(products, "Emulated", "hp", "status.xml"), "<status>ready</status>");
            return products;
        }

        public static void RemovePrinters()
        {
            // false: a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(PrinterEnumeration.PrintersKey, false);
        }
    }

    /// <summary>
    /// The real service object, started and stopped as the service host does.
    /// </summary>
    public class TestService : global::CyvoNex.CyvoNex
    {
        public void Start(params string[] args)
        {
            OnStart(args);
        }

        public void Halt()
        {
            OnStop();
        }

        /// <summary>The tracked devices, by GUID.</summary>
        public Hashtable Devices
        {
            // Read by the private field name, so renaming it breaks every test that uses Devices.
            get { return (Hashtable)Member("SyncdDevices").GetValue(this); }
        }

        public IHPDevice Device(string printerName)
        {
            // Throws when two tracked devices share the printer name.
            return Devices.Values.Cast<IHPDevice>().SingleOrDefault(d => d.PrinterName == printerName);
        }

        /// <summary>Runs the enumeration now, as its timer does.</summary>
        public void Enumerate()
        {
            Call("DeviceEnumeration");
        }

        public void Call(string method, params object[] args)
        {
            // A wrong name makes GetMethod return null, and exceptions from the method come
            // wrapped in TargetInvocationException.
            typeof(global::CyvoNex.CyvoNex).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, args);
        }

        private static FieldInfo Member(string name)
        {
            return typeof(global::CyvoNex.CyvoNex).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }
}
