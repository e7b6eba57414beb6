/*
 * Checks that an HPLEDMDevice follows a 301 to https. A TestPrinter holding a self-signed
 * certificate redirects the plain GET and answers the TLS GET with "secure " plus the path. The
 * test then checks the status, the body and the two recorded requests in order. The certificate
 * comes from the openssl command line and is trusted by copying its PEM file into Mono's user
 * trust folder; the finally block deletes that file.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HPServiceCommunicator;
using Xunit;

namespace CyvoNex.Tests
{
    public class TlsRedirectTests
    {
        // A device answering 301 with an https Location is asked again on 443 through TlsStream
        [Fact]
        public void RedirectToHttpsIsFollowedOn443()
        {
            // Preferences is built on the folder of a freshly written settings file before any
            // device is made.
            new Com.HP.App.HPTools.Preferences(Path.GetDirectoryName(TestEnvironment.WriteSettings(TestEnvironment.NewFolder())));
            string trusted;
            X509Certificate2 certificate = TrustedCertificate("localhost", out trusted);
            try
            {
                // The plain listener is on 8080; because a certificate is given, the handler only
                // ever answers on 443.
                using (TestPrinter printer = new TestPrinter("127.0.0.64", 8080, (method, path, body) => TestPrinter.Ok("secure " + path), certificate))
                {
                    HPLEDMDevice device = new HPLEDMDevice(TestEnvironment.Printer("127.0.0.64"), "127.0.0.1", null, new Hashtable());

                    DeviceResponse response = device.GetRequest(new DeviceRequest("/DevMgmt/ProductConfigDyn.xml", null, null));

                    Assert.Equal("200", response.RawResponseCode);
                    Assert.Equal("secure /DevMgmt/ProductConfigDyn.xml", Encoding.UTF8.GetString(response.ResponseBuffer));
                    // The plain GET comes first and the TLS GET second, which shows that the
                    // redirect was followed.
                    Assert.Equal(new[] { "GET /DevMgmt/ProductConfigDyn.xml", "TLS GET /DevMgmt/ProductConfigDyn.xml" }, printer.Requests);
                }
            }
            finally
            {
                // Deleting the copied PEM in finally keeps the certificate from staying trusted
                // after the test, even when it fails.
                File.Delete(trusted);
            }
        }

        /// <summary>
        /// A self-signed certificate for the host name, trusted by Mono's store for the test
        /// through the file it writes there (trusted), which the test deletes.
        /// </summary>
        private static X509Certificate2 TrustedCertificate(string hostName, out string trusted)
        {
            string folder = TestEnvironment.NewFolder();
            // The key is unencrypted (-nodes), and both the CN and subjectAltName carry the host
            // name, so a check against "localhost" matches.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=" + hostName + " -addext subjectAltName=DNS:" + hostName +
                " -keyout key.pem -out cert.pem", folder);
            // The PKCS#12 file has an empty password, matching the string.Empty used to load it,
            // and uses SHA1/3DES for its encryption and MAC.
            Run("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass: -inkey key.pem -in cert.pem -out cert.pfx", folder);
            // Mono's TLS trusts the hashed PEM files of its user store
            string trust = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            // The trust file is named after the certificate's subject hash, in openssl's "hash.N"
            // form.
            string hash = Run("openssl", "x509 -hash -noout -in cert.pem", folder).Trim();
            int next = 0;
            // Finds the first free suffix: if hash.0 already exists, hash.1 is used.
            while (File.Exists(Path.Combine(trust, hash + "." + next)))
            {
                next++;
            }
            trusted = Path.Combine(trust, hash + "." + next);
            File.Copy(Path.Combine(folder, "cert.pem"), trusted);
            return new X509Certificate2(Path.Combine(folder, "cert.pfx"), string.Empty);
        }

        /// <summary>
        /// Returns what the program wrote to standard output; standard error is read and discarded.
        /// </summary>
        private static string Run(string program, string arguments, string folder)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
