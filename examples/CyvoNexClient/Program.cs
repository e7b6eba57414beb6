// A short client of the CyvoNex service:
//   mono CyvoNexClient.exe <URI to GET> <seconds> [<channel port name> <object URI>]
// It registers with the service, prints the device list, sends a GET of the URI to the first
// device and prints the answer, registers for that device's AlertTable events and for connection
// changes, prints every call-back for the given seconds, then unregisters.
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading;
using HPServiceCommunicator;
using ServiceCommunicationObjects;

namespace CyvoNexClient
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CyvoNexClient.exe <URI to GET> <seconds> [<channel port name> <object URI>]");
                return 2;
            }
            string serviceUrl = "ipc://" + (args.Length > 3 ? args[2] + "/" + args[3] : "CyvoNexChannel/CyvoNex.rem");
            string guid = Guid.NewGuid().ToString();

            // Our own channel, for the service's call-backs
            Hashtable properties = new Hashtable();
            // The port name takes the first 8 characters of the new GUID, giving each run its own
            // port.
            properties["portName"] = "CyvoNexClient_" + guid.Substring(0, 8);
            // TypeFilterLevel.Full on the server sink lets this channel deserialize the full range
            // of types the service sends in call-backs.
            IpcChannel channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(),
                new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
            ChannelServices.RegisterChannel(channel, false);

            ClientCallBackClass callBack = new ClientCallBackClass();
            // Every call-back the service makes on this object ends in Print.
            callBack.Notified += Print;
            RemotingServices.Marshal(callBack, "CyvoNexClient.rem");
            // The first URL of the published object is what the service is told to call back, and
            // the same guid and URL pair is given to OnUnregister at the end.
            string url = channel.GetUrlsForUri("CyvoNexClient.rem")[0];

            // Activator.GetObject only builds a proxy; the service is first contacted by
            // OnFirstRegister.
            InitializationMessage service = (InitializationMessage)Activator.GetObject(typeof(InitializationMessage), serviceUrl);
            service.OnFirstRegister(guid, url);

            ArrayList devices = null;
            // devices stays null unless the service fills it through ref, and a null list is
            // counted and looped as empty.
            service.ReturnDeviceList(ref devices);
            Console.WriteLine("{0} device(s):", devices == null ? 0 : devices.Count);
            // Each element is cast to PRINTER_INFORMATION_TRANSPORT_STRUCT, so an element of
            // another type throws InvalidCastException.
            foreach (PRINTER_INFORMATION_TRANSPORT_STRUCT device in devices ?? new ArrayList())
            {
                Console.WriteLine("  {0} | port {1} | model {2} | serial {3} | address {4} | connected {5}",
                    device.szPrinterName, device.szPortName, device.ModelName, device.SerialNumber, device.Address, device.Connected);
            }

            if (devices != null && devices.Count > 0)
            {
                // Only the first device is queried and subscribed to.
                string deviceGuid = ((PRINTER_INFORMATION_TRANSPORT_STRUCT)devices[0]).GUID;
                DeviceResponse response = null;
                // The request carries only the URI; its other two arguments are null.
                service.HttpGetRequest(deviceGuid, new DeviceRequest(args[0], null, null), ref response);
                Console.WriteLine("GET {0}: {1}", args[0], response == null ? "no answer" : response.RawResponseCode);
                if (response != null && response.ResponseBuffer != null)
                {
                    Console.WriteLine(Encoding.UTF8.GetString(response.ResponseBuffer));
                }

                // Subscribes this client's guid to that device's AlertTable events only; the
                // result is printed.
                bool registered = service.RegisterForEvents(deviceGuid, guid, new[] { ServiceCommunicator.EventTypes.AlertTable });
                Console.WriteLine("Registered for AlertTable events: {0}", registered);
                service.RegisterForConnectionChangeEvents(guid);

                // Call-backs are printed on channel threads while the main thread sleeps; for
                // example 30 gives 30000 ms, and a non-numeric value throws FormatException.
                Thread.Sleep(int.Parse(args[1]) * 1000);

                // Subscriptions are removed in the reverse order they were made.
                service.UnregisterForConnectionChangeEvents(guid);
                service.UnregisterForEvents(deviceGuid, guid);
            }
            else
            {
                // Without devices the client waits the same time without subscribing to anything.
                Thread.Sleep(int.Parse(args[1]) * 1000);
            }

            service.OnUnregister(guid, url);
            Console.WriteLine("Unregistered");
            return 0;
        }

        private static void Print(string call, object[] args)
        {
            StringBuilder line = new StringBuilder("Call-back: " + call);
            // Each argument is appended after a space: a SubPacket as device guid, event type,
            // aging stamp and URL, a string array joined with commas, anything else through its
            // ToString; a null args array throws NullReferenceException.
            foreach (object arg in args)
            {
                EventingPacket.SubPacket packet = arg as EventingPacket.SubPacket;
                string[] list = arg as string[];
                line.Append(" ").Append(packet != null ?
                    string.Format("{0} {1} aging stamp {2} ({3})", packet.DeviceGuid, packet.EventType, packet.AgingStamp, packet.URL) :
                    list != null ? string.Join(",", list) : arg);
            }
            Console.WriteLine(line);
        }
    }
}
