// Stand-in for the maker's HPProxy library (Com.HP.App.HPToolkit.HPProxy): the HTTP
// requests CyvoNex writes to a device stream and the proxy that reads the answers.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Com.HP.App.HPToolkit.HPStreams;

namespace Com.HP.App.HPToolkit.HPProxy
{
    /// <summary>
    /// The text of an HTTP request for a URI.
    /// </summary>
    public class HttpRequest
    {
        public enum MethodFilter
        {
            HTTP_GET,
            HTTP_POST,
            HTTP_PUT,
            HTTP_DELETE
        }

        private string _url;
        private string _host;

        public HttpRequest(string uri)
        {
            Uri absolute;
            if (Uri.TryCreate(uri, UriKind.Absolute, out absolute) && absolute.Scheme.StartsWith("http"))
            {
                _url = absolute.PathAndQuery;
                _host = absolute.Authority;
            }
            else
            {
                _url = uri;
                _host = "localhost";
            }
            Method = MethodFilter.HTTP_GET;
        }

        public MethodFilter Method { get; set; }
        public string Password { get; set; }
        public string Body { get; set; }

        public string Url
        {
            get { return _url; }
        }

        public string Request
        {
            get
            {
                StringBuilder text = new StringBuilder();
                text.AppendFormat("{0} {1} HTTP/1.1\r\n", Method.ToString().Substring(5), _url);
                text.AppendFormat("Host: {0}\r\n", _host);
                if (!string.IsNullOrEmpty(Password))
                {
                    text.AppendFormat("Authorization: Basic {0}\r\n",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + Password)));
                }
                if (Body != null)
                {
                    text.Append("Content-Type: text/xml\r\n");
                    text.AppendFormat("Content-Length: {0}\r\n", Encoding.UTF8.GetByteCount(Body));
                }
                text.Append("Connection: close\r\n\r\n");
                if (Body != null)
                {
                    text.Append(Body);
                }
                return text.ToString();
            }
        }
    }

    /// <summary>
    /// A device's HTTP answer: status code, headers (by upper-case name) and body.
    /// </summary>
    public class HttpResponse
    {
        public HttpResponse()
        {
            Headers = new Hashtable();
        }

        public string ResponseCode { get; set; }
        public Hashtable Headers { get; private set; }
        public byte[] Body { get; set; }
    }

    public interface IHttpProxy
    {
        HttpResponse Response { get; }

        /// <summary>Writes the request on the stream and reads the answer into Response.</summary>
        HttpResponse SendRequest(HPStream stream, string request);
    }

    public class HttpProxy : IHttpProxy
    {
        private HttpResponse _response;

        public HttpResponse Response
        {
            get { return _response; }
        }

        public HttpResponse SendRequest(HPStream stream, string request)
        {
            byte[] requestBytes = Encoding.UTF8.GetBytes(request);
            stream.Write(requestBytes, 0, requestBytes.Length);
            stream.Flush();

            HttpResponse response = new HttpResponse();
            string statusLine = ReadLine(stream);
            if (statusLine == null)
            {
                throw new IOException("HttpProxy: the device closed the connection without an answer");
            }
            string[] status = statusLine.Split(' ');
            response.ResponseCode = status.Length > 1 ? status[1] : string.Empty;

            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    response.Headers[line.Substring(0, colon).Trim().ToUpperInvariant()] = line.Substring(colon + 1).Trim();
                }
            }

            MemoryStream body = new MemoryStream();
            string length = (string)response.Headers["CONTENT-LENGTH"];
            string encoding = (string)response.Headers["TRANSFER-ENCODING"];

            if (encoding != null && encoding.ToLowerInvariant().Contains("chunked"))
            {
                int size;
                while ((size = int.Parse(ReadLine(stream).Split(';')[0].Trim(), NumberStyles.HexNumber)) > 0)
                {
                    Copy(stream, body, size);
                    ReadLine(stream);
                }
                while (!string.IsNullOrEmpty(ReadLine(stream)))
                {
                }
            }
            else if (length != null)
            {
                Copy(stream, body, int.Parse(length));
            }
            else
            {
                Copy(stream, body, -1);
            }

            response.Body = body.ToArray();
            _response = response;
            return response;
        }

        // Copies count bytes, or all up to the connection's end when count is negative
        private static void Copy(Stream from, Stream to, int count)
        {
            byte[] buffer = new byte[8192];
            int read;
            while (count != 0 && (read = from.Read(buffer, 0, count < 0 ? buffer.Length : Math.Min(buffer.Length, count))) > 0)
            {
                to.Write(buffer, 0, read);
                if (count > 0)
                {
                    count -= read;
                }
            }
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (b == '\n')
                {
                    return line.ToString().TrimEnd('\r');
                }
                line.Append((char)b);
            }
            return line.Length > 0 ? line.ToString() : null;
        }
    }
}
