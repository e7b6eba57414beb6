using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace CyvoNex.Tests
{
    /// <summary>
    /// A printer of the test's own on a loopback address: answers each request from a handler
    /// and records the requests it got ("METHOD path body"). Given a certificate, it answers
    /// plain requests with a 301 to https and serves TLS on 443.
    /// </summary>
    public class TestPrinter : IDisposable
    {
        public delegate string Handler(string method, string path, string body);

        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly Handler _handler;
        private readonly X509Certificate2 _certificate;
        /// <summary>
        /// The answering threads add to this list under a lock on the list itself. Requests on 443
        /// get a "TLS " prefix, and the body part is left off when the body is empty.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        /// <summary>The handler returns the whole answer after the status line's "HTTP/1.1 ", or null for 404.</summary>
        public TestPrinter(string address, int port, Handler handler, X509Certificate2 tlsCertificate = null)
        {
            _handler = handler;
            _certificate = tlsCertificate;
            // The plain listener uses the given port, but the TLS listener is always on 443,
            // whatever that port is.
            Listen(address, port, false);
            if (tlsCertificate != null)
            {
                Listen(address, 443, true);
            }
        }

        /// <summary>Answers GETs from the documents given by file name (the URI's last segment).</summary>
        public static Handler Documents(Dictionary<string, string> documents)
        {
            return (method, path, body) =>
            {
                string document;
                // The key is the text after the last slash, so "/DevMgmt/ProductConfigDyn.xml"
                // looks up "ProductConfigDyn.xml"; a path with no slash gives LastIndexOf -1 and
                // the whole path is the key.
                return documents.TryGetValue(path.Substring(path.LastIndexOf('/') + 1), out document) ? Ok(document) : null;
            };
        }

        /// <summary>The documents of a printer stand-in example folder, by file name, with its address replaced.</summary>
        public static Dictionary<string, string> Example(string name, string address)
        {
            Dictionary<string, string> documents = new Dictionary<string, string>();
            foreach (string file in Directory.GetFiles(Path.Combine(TestEnvironment.ProgramFolder, "examples", name)))
            {
                // Every occurrence of the example's own address in each file is replaced, so the
                // documents name the address the test serves on.
                documents[Path.GetFileName(file)] = File.ReadAllText(file).Replace("127.0.0.11", address);
            }
            return documents;
        }

        public static string Ok(string body, string status = "200 OK", string headers = "")
        {
            // Content-Length counts UTF-8 bytes, not characters. For example, Ok("hi") gives "200
            // OK\r\nContent-Length: 2\r\n\r\nhi". Each extra header must end in "\r\n", as the
            // 301's Location does.
            return status + "\r\n" + headers + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body;
        }

        private void Listen(string address, int port, bool tls)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(address), port);
            // ReuseAddress lets a later printer bind the same address and port soon after an
            // earlier one stopped.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            _listeners.Add(listener);
            // The accept loop runs until Dispose stops the listener; AcceptTcpClient then throws
            // and the empty catch ends the thread quietly. Background threads don't keep the test
            // process alive.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        // Each connection is answered on its own thread, so a slow client doesn't
                        // hold up accepting the next one.
                        new Thread(() => Answer(client, tls)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers exactly one request per connection; the using closes the connection afterwards.
        /// </summary>
        private void Answer(TcpClient client, bool tls)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (tls)
                    {
                        SslStream ssl = new SslStream(stream);
                        // The client has to trust this certificate for the handshake to succeed;
                        // the TLS test arranges that.
                        ssl.AuthenticateAsServer(_certificate);
                        stream = ssl;
                    }
                    // A request line such as "GET /path HTTP/1.1" splits into the method at [0]
                    // and the path at [1].
                    string[] request = ReadLine(stream).Split(' ');
                    int length = 0;
                    string line;
                    // Headers end at the blank line. ReadLine also returns an empty string at end
                    // of stream, which ends the loop too.
                    while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            // 15 is the length of "Content-Length:", so only the number is parsed.
                            length = int.Parse(line.Substring(15).Trim());
                        }
                    }
                    byte[] body = new byte[length];
                    // Read may return fewer bytes than asked for, so the loop keeps reading until
                    // the whole body is in.
                    for (int read = 0; read < length; )
                    {
                        read += stream.Read(body, read, length - read);
                    }
                    string text = Encoding.UTF8.GetString(body);
                    lock (Requests)
                    {
                        Requests.Add((tls ? "TLS " : "") + request[0] + " " + request[1] + (text.Length > 0 ? " " + text : ""));
                    }
                    // With a certificate, every plain request is redirected and the handler runs
                    // only for TLS requests. The Location keeps the path and names no port, so
                    // https goes to the default 443 where the TLS listener waits.
                    string answer = "HTTP/1.1 " + (_certificate != null && !tls ?
                        Ok("", "301 Moved Permanently", "Location: https://localhost" + request[1] + "\r\n") :
                        _handler(request[0], request[1], text) ?? "404 Not Found\r\nContent-Length: 0\r\n\r\n");
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
                catch (Exception e)
                {
                    // Errors are printed to the console, which the test environment redirects into
                    // its log.
                    Console.WriteLine("TestPrinter: " + e);
                }
            }
        }

        /// <summary>
        /// Reads bytes up to a line feed or the end of the stream, one char per byte, then drops a
        /// trailing carriage return.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }

        /// <summary>
        /// Stopping the listeners ends the accept loops; connections already being answered finish
        /// on their own threads.
        /// </summary>
        public void Dispose()
        {
            foreach (TcpListener listener in _listeners)
            {
                listener.Stop();
            }
        }
    }
}

namespace CyvoNex.Tests
{
    /// <summary>
    /// The printer stand-in program, run on a copy of one of its example folders at a loopback address.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly System.Diagnostics.Process _process;
        public readonly string Folder;
        public readonly List<string> Output = new List<string>();

        /// <summary>
        /// Throws if the program prints nothing within WaitFor's default 10 seconds; its first
        /// output line is taken as the sign that it started.
        /// </summary>
        public StandIn(string example, string address, params string[] options)
        {
            Folder = TestEnvironment.NewFolder();
            foreach (string file in Directory.GetFiles(Path.Combine(TestEnvironment.ProgramFolder, "examples", example)))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            // The arguments are the program path, the copied folder, the address, and the options,
            // such as "usb:USB101".
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("mono",
                "\"" + Path.Combine(TestEnvironment.ProgramFolder, "PrinterStandIn.exe") + "\" \"" + Folder + "\" " + address + " " + string.Join(" ", options))
                { UseShellExecute = false, RedirectStandardOutput = true };
            _process = System.Diagnostics.Process.Start(start);
            // Output lines arrive on another thread, so Output is locked here and in Count. The
            // handler is attached before BeginOutputReadLine so that no line is missed.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) { Output.Add(e.Data); } };
            _process.BeginOutputReadLine();
            if (!TestEnvironment.WaitFor(() => { lock (Output) { return Output.Count > 0; } }))
            {
                throw new InvalidOperationException("the printer stand-in did not start");
            }
        }

        /// <summary>The lines the stand-in printed that hold the text.</summary>
        public int Count(string text)
        {
            lock (Output)
            {
                return Output.FindAll(l => l.Contains(text)).Count;
            }
        }

        public void Write(string document, string content)
        {
            // Replaces a document in the copied folder while the program runs, for example a new
            // EventTable.xml.
            File.WriteAllText(Path.Combine(Folder, document), content);
        }

        public void Dispose()
        {
            // The kill command sends its default signal; the process is then given up to 10
            // seconds to exit.
            System.Diagnostics.Process.Start("kill", _process.Id.ToString()).WaitForExit();
            _process.WaitForExit(10000);
        }
    }
}
