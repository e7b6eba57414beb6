// Stand-in for a printer (the device), not a rebuilt one: it serves a folder of printer
// documents over HTTP on the loopback address it is given, keeps the event subscriptions
// posted to it, sends a UDP kick to 127.0.0.1:3911 (or an interrupt, on USB) when its
// EventTable.xml changes, and installs its printer in the registry the way the Windows
// spooler keeps it while it runs.
//
//   mono PrinterStandIn.exe <folder> <address> [usb:<port name>] [cert:<pfx file>] [registry:<address>]
//
// <folder>/printer.txt holds "Name", "Driver", "HttpPort" and "Mac" lines. The documents' IPv4
// address fields are answered with <address>, whatever the example holds. With usb: the printer
// is installed on that USB port and the service's USB streams reach it through a file named
// like the port in $CYVONEX_USB_PORTS (default /tmp/cyvonex-usb). With cert: plain requests
// get a 301 to https and TLS is served on 443. With registry: the printer is installed with
// that address instead of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Mono.Unix;
using Mono.Unix.Native;

namespace PrinterStandIn
{
    public class Program
    {
        const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers";
        const string TcpPortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";

        static string _folder;
        static string _address;
        static X509Certificate2 _certificate;
        static readonly Dictionary<string, string> _subscriptions = new Dictionary<string, string>();
        static readonly List<Stream> _interruptClients = new List<Stream>();
        static int _nextSubscription = 1;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PrinterStandIn.exe <folder> <address> [usb:<port>] [cert:<pfx>] [registry:<address>]");
                return 2;
            }

            _folder = Path.GetFullPath(args[0]);
            _address = args[1];
            string usbPort = Option(args, "usb:");
            string certificate = Option(args, "cert:");
            string registryAddress = Option(args, "registry:") ?? _address;
            Dictionary<string, string> printer = File.ReadAllLines(Path.Combine(_folder, "printer.txt"))
                .Where(l => l.Trim().Length > 0)
                .ToDictionary(l => l.Split(' ')[0], l => l.Substring(l.IndexOf(' ') + 1).Trim());

            if (certificate != null)
            {
                _certificate = new X509Certificate2(certificate, string.Empty);
            }

            int httpPort = int.Parse(printer["HttpPort"]);
            TcpListener http = Listen(IPAddress.Parse(_address), usbPort != null ? 0 : httpPort);
            string port = usbPort ?? "IP_" + registryAddress;
            printer["Name"] += " (" + port + ")";
            string usbFile = null;

            if (usbPort != null)
            {
                TcpListener interrupts = Listen(IPAddress.Parse(_address), 0);
                new Thread(() => AcceptInterrupts(interrupts)) { IsBackground = true }.Start();
                string folder = Environment.GetEnvironmentVariable("CYVONEX_USB_PORTS") ?? Path.Combine(Path.GetTempPath(), "cyvonex-usb");
                Directory.CreateDirectory(folder);
                usbFile = Path.Combine(folder, usbPort);
                File.WriteAllText(usbFile, string.Format("{0} {1} {2}", _address,
                    ((IPEndPoint)http.LocalEndpoint).Port, ((IPEndPoint)interrupts.LocalEndpoint).Port));
            }
            if (_certificate != null)
            {
                TcpListener tls = Listen(IPAddress.Parse(_address), 443);
                new Thread(() => Serve(tls, true)) { IsBackground = true }.Start();
            }
            new Thread(() => Serve(http, false)) { IsBackground = true }.Start();
            new Thread(() => WatchEventTable(usbPort != null)) { IsBackground = true }.Start();

            Install(printer, port, registryAddress, usbPort == null);
            Console.WriteLine("PrinterStandIn: {0} ({1}) on {2}:{3}, port {4}", printer["Name"], printer["Driver"],
                _address, ((IPEndPoint)http.LocalEndpoint).Port, port);

            // Runs until SIGINT (Ctrl-C) or SIGTERM
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

            Uninstall(printer, port, usbPort == null);
            if (usbFile != null)
            {
                File.Delete(usbFile);
            }
            Console.WriteLine("PrinterStandIn: {0} removed", printer["Name"]);
            return 0;
        }

        static string Option(string[] args, string prefix)
        {
            string arg = args.Skip(2).FirstOrDefault(a => a.StartsWith(prefix));
            return arg == null ? null : arg.Substring(prefix.Length);
        }

        static TcpListener Listen(IPAddress address, int port)
        {
            TcpListener listener = new TcpListener(address, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            return listener;
        }

        #region Registry

        static void Install(Dictionary<string, string> printer, string port, string address, bool network)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PrintersKey + @"\" + printer["Name"]))
            {
                key.SetValue("Name", printer["Name"]);
                key.SetValue("Printer Driver", printer["Driver"]);
                key.SetValue("Port", port);
                key.SetValue("Attributes", 64);
                key.Flush();
            }
            if (network)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TcpPortsKey + @"\" + port))
                {
                    key.SetValue("HostName", Dns.GetHostName());
                    key.SetValue("IPAddress", address);
                    key.SetValue("PortNumber", 9100);
                    key.SetValue("HWAddress", printer.ContainsKey("Mac") ? printer["Mac"] : string.Empty);
                    key.Flush();
                }
            }
        }

        static void Uninstall(Dictionary<string, string> printer, string port, bool network)
        {
            Registry.LocalMachine.DeleteSubKeyTree(PrintersKey + @"\" + printer["Name"], false);
            if (network)
            {
                Registry.LocalMachine.DeleteSubKeyTree(TcpPortsKey + @"\" + port, false);
            }
        }

        #endregion

        #region HTTP

        static void Serve(TcpListener listener, bool tls)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Answer(client, tls)) { IsBackground = true }.Start();
            }
        }

        static void Answer(TcpClient client, bool tls)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (tls)
                    {
                        SslStream ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(_certificate);
                        stream = ssl;
                    }

                    string[] requestLine = ReadLine(stream).Split(' ');
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                    {
                        headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                    }
                    // Only Content-Length sizes a body. An HTTP/1.1 server must also accept
                    // chunked request bodies; here such a body is never read, and the request is
                    // handled as if it had none.
                    byte[] body = new byte[headers.ContainsKey("Content-Length") ? int.Parse(headers["Content-Length"]) : 0];
                    for (int read = 0; read < body.Length; )
                    {
                        read += stream.Read(body, read, body.Length - read);
                    }

                    string method = requestLine[0];
                    string path = requestLine[1];
                    Console.WriteLine("PrinterStandIn: {0} {1}", method, path);

                    if (_certificate != null && !tls)
                    {
                        Respond(stream, "301 Moved Permanently", null, "Location: https://" + _address + path + "\r\n");
                    }
                    else if (method == "GET")
                    {
                        string document = Document(path);
                        if (document != null)
                        {
                            Respond(stream, "200 OK", document, null);
                        }
                        else
                        {
                            Respond(stream, "404 Not Found", string.Empty, null);
                        }
                    }
                    else if (method == "POST")
                    {
                        string location;
                        lock (_subscriptions)
                        {
                            location = path.TrimEnd('/') + "/" + _nextSubscription++;
                            _subscriptions[location] = Encoding.UTF8.GetString(body);
                        }
                        Respond(stream, "201 Created", string.Empty, "Location: http://" + _address + location + "\r\n");
                    }
                    else if (method == "DELETE")
                    {
                        bool removed;
                        lock (_subscriptions)
                        {
                            removed = _subscriptions.Remove(path);
                        }
                        Respond(stream, removed ? "200 OK" : "404 Not Found", string.Empty, null);
                    }
                    else
                    {
                        // PUT and any other method get 200 with an empty body and change nothing,
                        // so a later GET of that path still returns the folder's file. A device,
                        // in contrast, applies what is put.
                        Respond(stream, "200 OK", string.Empty, null);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("PrinterStandIn: {0}", e.Message);
                }
            }
        }

        // A subscription, the list of the subscriptions under a URI, or the file named by the last segment
        static string Document(string path)
        {
            lock (_subscriptions)
            {
                string subscription;
                if (_subscriptions.TryGetValue(path, out subscription))
                {
                    return subscription;
                }
                string[] under = _subscriptions.Keys.Where(k => k.StartsWith(path.TrimEnd('/') + "/")).ToArray();
                if (under.Length > 0)
                {
                    return SubscriptionList(under);
                }
            }

            string file = Path.Combine(_folder, path.Substring(path.LastIndexOf('/') + 1));
            return File.Exists(file) ? OwnAddress(File.ReadAllText(file)) : null;
        }

        // A printer reports the address it is on: each IPv4 address field holds <address>
        static string OwnAddress(string document)
        {
            return Regex.Replace(document, @"(<(\w+:)?IPAddress>)\d+\.\d+\.\d+\.\d+(</)", "${1}" + _address + "${3}");
        }

        // Each subscription as it was posted, with its SubscriptionId
        static string SubscriptionList(string[] locations)
        {
            StringBuilder list = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<EventSubscriptionList>\n");
            foreach (string location in locations)
            {
                string body = _subscriptions[location];
                body = body.Substring(body.IndexOf("<EventSubscription>"));
                list.Append(body.Replace("<EventSubscription>", "<EventSubscription><SubscriptionId>" +
                    location.Substring(location.LastIndexOf('/') + 1) + "</SubscriptionId>")).Append('\n');
            }
            return list.Append("</EventSubscriptionList>\n").ToString();
        }

        static void Respond(Stream stream, string status, string body, string headers)
        {
            byte[] content = Encoding.UTF8.GetBytes(body ?? string.Empty);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + (headers ?? string.Empty) +
                "Content-Type: text/xml\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }

        #endregion

        #region Events

        static void WatchEventTable(bool usb)
        {
            string file = Path.Combine(_folder, "EventTable.xml");
            DateTime last = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
            while (true)
            {
                Thread.Sleep(300);
                DateTime now = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
                if (now == last)
                {
                    continue;
                }
                last = now;
                if (usb)
                {
                    Interrupt();
                }
                else
                {
                    Kick();
                }
            }
        }

        static void Kick()
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(_address), 0)))
            {
                byte[] kick = Encoding.ASCII.GetBytes("NOTIFY EventTable");
                udp.Send(kick, kick.Length, new IPEndPoint(IPAddress.Loopback, 3911));
                Console.WriteLine("PrinterStandIn: kick sent to 127.0.0.1:3911");
            }
        }

        static void AcceptInterrupts(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                lock (_interruptClients)
                {
                    _interruptClients.Add(client.GetStream());
                }
            }
        }

        static void Interrupt()
        {
            lock (_interruptClients)
            {
                foreach (Stream client in _interruptClients.ToArray())
                {
                    try
                    {
                        client.WriteByte(1);
                        client.Flush();
                    }
                    catch (IOException)
                    {
                        _interruptClients.Remove(client);
                    }
                }
            }
            Console.WriteLine("PrinterStandIn: interrupt raised");
        }

        #endregion
    }
}
