// Stand-in for the maker's LEDM document library (Com.HP.HPXML.DD): the classes that read
// the LEDM documents a printer serves, written from CyvoNex's calls only.
using System;
using System.Xml.Serialization;

namespace Com.HP.HPXML.DD
{
    public class LowEndDataModel
    {
        public enum LEDMVersion
        {
            LEDM_1_0,
            LEDM_1_5
        }
    }
}

namespace Com.HP.HPXML.DD.LEDMObjects
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using Com.HP.HPXML.DD.LEDMObjects.Eventing;
    using Com.HP.HPXML.DD.LEDMObjects.IOMgmt;

    /// <summary>
    /// An LEDM document, its elements looked up by local name whatever their namespace prefixes.
    /// </summary>
    public class LedmDocument
    {
        protected XmlElement _root;

        protected LedmDocument(byte[] buffer, string rootName)
        {
            _root = Load(buffer);
            Supported = _root != null && _root.LocalName == rootName;
        }

        public bool Supported { get; private set; }

        internal static XmlElement Load(byte[] buffer)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(System.Text.Encoding.UTF8.GetString(buffer).Trim('\uFEFF', ' ', '\r', '\n', '\t'));
                return document.DocumentElement;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        internal static IEnumerable<XmlElement> Elements(XmlElement parent, string localName)
        {
            return parent == null ? Enumerable.Empty<XmlElement>() :
                parent.GetElementsByTagName("*").OfType<XmlElement>().Where(e => e.LocalName == localName);
        }

        internal static XmlElement Element(XmlElement parent, string localName)
        {
            return Elements(parent, localName).FirstOrDefault();
        }

        internal static string Text(XmlElement parent, string localName)
        {
            XmlElement element = Element(parent, localName);
            return element == null ? null : element.InnerText.Trim();
        }

        internal static T Parse<T>(string text, T otherwise) where T : struct
        {
            T value;
            return text != null && Enum.TryParse(text, true, out value) ? value : otherwise;
        }
    }

    public class LedmManifestHelper
    {
        public class ManifestDetails
        {
            public string Uri { get; set; }
        }
    }

    /// <summary>
    /// DiscoveryTree.xml: the URI of each supported tree (SupportedTree) and interface (SupportedIfc),
    /// by resource type.
    /// </summary>
    public class hpLedmDiscoveryTree : LedmDocument
    {
        private Dictionary<string, string> _trees = new Dictionary<string, string>();
        private Dictionary<string, string> _interfaces = new Dictionary<string, string>();

        public hpLedmDiscoveryTree(byte[] buffer)
            : base(buffer, "DiscoveryTree")
        {
            foreach (XmlElement tree in Elements(_root, "SupportedTree"))
            {
                _trees[Text(tree, "ResourceType")] = Text(tree, "ResourceURI");
            }
            foreach (XmlElement ifc in Elements(_root, "SupportedIfc"))
            {
                _interfaces[Text(ifc, "ResourceType")] = Text(ifc, "ManifestURI");
            }
        }

        public string GetTreeUri(string resourceType)
        {
            string uri;
            return _trees.TryGetValue(resourceType, out uri) ? uri : null;
        }

        public bool DoesInterfaceExist<T>()
        {
            return _interfaces.ContainsKey(typeof(T).Name);
        }

        public bool DoesTreeExist<T>()
        {
            return _trees.ContainsKey(typeof(T).Name);
        }

        public string GetInterfaceManifestUri<T>()
        {
            string uri;
            return _interfaces.TryGetValue(typeof(T).Name, out uri) ? uri : null;
        }
    }

    /// <summary>ProductConfigDyn.xml: model, serial number and firmware date.</summary>
    public class hpLedmProductConfigDyn : LedmDocument
    {
        public hpLedmProductConfigDyn(byte[] buffer, hpLedmDiscoveryTree tree)
            : base(buffer, "ProductConfigDyn")
        {
            MakeAndModel = Text(_root, "MakeAndModel");
            SerialNumber = Text(_root, "SerialNumber");
            FWVersionDate = Text(Element(_root, "Version"), "Date");
        }

        public string MakeAndModel { get; private set; }
        public string SerialNumber { get; private set; }
        public string FWVersionDate { get; private set; }
    }

    /// <summary>
    /// The IoMgmt interface: its manifest (resource URI by resource type) and the documents it names.
    /// </summary>
    public class hpLedmIoMgmt : LedmDocument
    {
        private Dictionary<string, string> _resources = new Dictionary<string, string>();

        public hpLedmIoMgmt(byte[] buffer, hpLedmDiscoveryTree tree)
            : base(buffer, "Manifest")
        {
            foreach (XmlElement resource in Elements(_root, "Resource"))
            {
                _resources[Text(resource, "ResourceType")] = Text(resource, "ResourceURI");
            }
        }

        private LedmManifestHelper.ManifestDetails Details(string resourceType)
        {
            string uri;
            _resources.TryGetValue(resourceType, out uri);
            return new LedmManifestHelper.ManifestDetails { Uri = uri };
        }

        public LedmManifestHelper.ManifestDetails GetAdaptersManifestDetails() { return Details("Adapters"); }
        public LedmManifestHelper.ManifestDetails GetEthActiveProfileManifestDetails() { return Details("EthActiveProfile"); }
        public LedmManifestHelper.ManifestDetails GetWifiActiveProfileManifestDetails() { return Details("WifiActiveProfile"); }
        public LedmManifestHelper.ManifestDetails GetIoConfigManifestDetails() { return Details("IoConfig"); }

        public Adapters GetAdapters(byte[] buffer)
        {
            List<Adapter> adapters = new List<Adapter>();
            foreach (XmlElement adapter in Elements(Load(buffer), "Adapter"))
            {
                XmlElement hardware = Element(adapter, "HardwareConfig");
                string connected = Text(hardware, "IsConnected");
                adapters.Add(new Adapter { HardwareConfig = new HardwareConfig {
                    Name = Text(hardware, "Name"), MacAddress = Text(hardware, "MacAddress"),
                    IsConnectedSpecified = connected != null, IsConnected = connected == "true" } });
            }
            return new Adapters { Adapter = adapters.ToArray() };
        }

        public Profile GetActiveProfile(byte[] buffer)
        {
            XmlElement root = Load(buffer);
            string selected = Text(root, "IsSelected");
            XmlElement network = Element(root, "NetworkProfile");
            XmlElement ipv4 = Element(network, "IPv4Network");
            XmlElement ipv6 = Element(network, "IPv6Network");
            return new Profile {
                IsSelectedSpecified = selected != null, IsSelected = selected == "true",
                NetworkProfile = network == null ? null : new NetworkProfile {
                    IPv4Network = new IPv4Network { IPv4Specified = Text(ipv4, "IPv4") != null,
                        IPv4 = Parse(Text(ipv4, "IPv4"), EnableDisable.Disable), IPAddress = Text(ipv4, "IPAddress") },
                    IPv6Network = new IPv6Network { IPv6Specified = Text(ipv6, "IPv6") != null,
                        IPv6 = Parse(Text(ipv6, "IPv6"), EnableDisable.Disable), IPAddress = Text(ipv6, "IPAddress") } } };
        }

        public IoConfig GetIOConfig(byte[] buffer)
        {
            XmlElement config = Element(Load(buffer), "IoDeviceConfig");
            return new IoConfig { IoDeviceConfig = new IoDeviceConfig {
                CurrentHostnameConfigByMethod = Parse(Text(config, "CurrentHostnameConfigByMethod"), ConfigMethod.Unspecified),
                DefaultHostname = Text(config, "DefaultHostname"), Hostname = Text(config, "Hostname") } };
        }
    }

    public class IPConfig1
    {
        public string IPAddress { get; set; }
    }

    public class IPConfig2
    {
        public string IPAddress { get; set; }
    }

    /// <summary>
    /// IoConfigDyn.xml: MAC, host names and how they were set, the IPv4 address and the IPv6
    /// addresses; its Version/Revision tells LEDM 1.0 from 1.5.
    /// </summary>
    public class hpLedmIoConfigDyn : LedmDocument
    {
        public hpLedmIoConfigDyn(byte[] buffer, hpLedmDiscoveryTree tree)
            : base(buffer, "IoConfigDyn")
        {
            string method = Text(_root, "CurrentHostnameConfigByMethod");
            HardwareAddress = Text(_root, "HardwareAddress");
            CurrentHostnameConfigByMethodSupported = method != null;
            CurrentHostnameConfigByMethod = Parse(method, ConfigMethod.Unspecified);
            DefaultHostname = Text(_root, "DefaultHostname");
            CurrentHostname = Text(_root, "CurrentHostname");
            Ipv4Hostname = Text(_root, "Ipv4Hostname");
            Ipv6PreferredHostName = Text(_root, "Ipv6PreferredHostName");
            Ipv4Address = Text(Element(_root, "IPv4"), "IPAddress");
            Version = Text(Element(_root, "Version"), "Revision") == "1.5" ? LowEndDataModel.LEDMVersion.LEDM_1_5 : LowEndDataModel.LEDMVersion.LEDM_1_0;
        }

        public string HardwareAddress { get; private set; }
        public ConfigMethod CurrentHostnameConfigByMethod { get; private set; }
        public bool CurrentHostnameConfigByMethodSupported { get; private set; }
        public string DefaultHostname { get; private set; }
        public string CurrentHostname { get; private set; }
        public string Ipv4Hostname { get; private set; }
        public string Ipv6PreferredHostName { get; private set; }
        public string Ipv4Address { get; private set; }
        public LowEndDataModel.LEDMVersion Version { get; private set; }

        private IEnumerable<string> Ipv6Addresses()
        {
            return Elements(Element(_root, "IPv6"), "IPAddress").Select(e => e.InnerText.Trim());
        }

        public IPConfig1[] GetIpv6IPConfigList()
        {
            return Ipv6Addresses().Select(a => new IPConfig1 { IPAddress = a }).ToArray();
        }

        public IPConfig2[] GetIpv6IPConfigList2()
        {
            return Ipv6Addresses().Select(a => new IPConfig2 { IPAddress = a }).ToArray();
        }
    }

    /// <summary>EventCapabilities.xml: the event categories a subscription may list.</summary>
    public class hpLedmEventCapabilities : LedmDocument
    {
        public hpLedmEventCapabilities(byte[] buffer, hpLedmDiscoveryTree tree)
            : base(buffer, "EventCapabilities")
        {
            Category[] events = Elements(_root, "EventCategory").Select(e => Parse(e.InnerText.Trim(), (Category)(-1))).Where(c => (int)c >= 0).ToArray();
            UnqualifiedCategory[] unqualified = Elements(_root, "UnqualifiedEventCategory").Select(e => Parse(e.InnerText.Trim(), (UnqualifiedCategory)(-1))).Where(c => (int)c >= 0).ToArray();
            SupportedEventList = events.Length > 0 ? events : null;
            SupportedUnqualifiedEventList = unqualified.Length > 0 ? unqualified : null;
            IsEventSubscribeListSupported = SupportedEventList != null || SupportedUnqualifiedEventList != null;
        }

        public bool IsEventSubscribeListSupported { get; private set; }
        public Category[] SupportedEventList { get; private set; }
        public UnqualifiedCategory[] SupportedUnqualifiedEventList { get; private set; }
    }

    /// <summary>One subscription, as hpLedmEventSubscribe writes it.</summary>
    public class hpLedmEventSubscription : LedmDocument
    {
        public hpLedmEventSubscription(byte[] buffer, hpLedmDiscoveryTree tree)
            : base(buffer, "EventSubscription")
        {
            SubscriptionDetails details = hpLedmSubscriptionList.Details(_root);
            ProtocolType = details.ProtocolType;
            UsbInterface = details.UsbInterface;
            IpAddress = details.CallbackIpAddress;
            ClientRelativeUrl = details.CallbackUrl;
            ClientPort = details.CallbackPort;
            RetryDuration = details.RetryDuration;
        }

        public ProtocolType ProtocolType { get; private set; }
        public string UsbInterface { get; private set; }
        public string IpAddress { get; private set; }
        public string ClientRelativeUrl { get; private set; }
        public string ClientPort { get; private set; }
        public string RetryDuration { get; private set; }
    }

    /// <summary>The device's subscriptions: EventSubscription elements, each with its SubscriptionId.</summary>
    public class hpLedmSubscriptionList : LedmDocument
    {
        private Dictionary<string, SubscriptionDetails> _details = new Dictionary<string, SubscriptionDetails>();

        public hpLedmSubscriptionList(byte[] buffer, hpLedmDiscoveryTree tree)
            : base(buffer, "EventSubscriptionList")
        {
            List<EventSubscription> list = new List<EventSubscription>();
            foreach (XmlElement subscription in Elements(_root, "EventSubscription"))
            {
                EventSubscription entry = new EventSubscription { SubscriptionId = Text(subscription, "SubscriptionId") };
                _details[entry.SubscriptionId] = Details(subscription);
                list.Add(entry);
            }
            SubscriptionList = list.Count > 0 ? list.ToArray() : null;
        }

        public EventSubscription[] SubscriptionList { get; private set; }

        public SubscriptionDetails GetSubscription(string subscriptionId)
        {
            SubscriptionDetails details;
            return subscriptionId != null && _details.TryGetValue(subscriptionId, out details) ? details : null;
        }

        internal static SubscriptionDetails Details(XmlElement subscription)
        {
            return new SubscriptionDetails {
                ProtocolType = Parse(Text(subscription, "ProtocolType"), ProtocolType.WebPostRaw),
                UsbInterface = Text(subscription, "UsbInterface"),
                CallbackIpAddress = Text(subscription, "IpAddress"),
                CallbackHostname = Text(subscription, "Hostname"),
                CallbackUrl = Text(subscription, "ClientRelativeUrl"),
                CallbackPort = Text(subscription, "ClientPort"),
                RetryDuration = Text(subscription, "RetryDuration") };
        }
    }

    /// <summary>Writes the subscription document a device is sent.</summary>
    public class hpLedmEventSubscribe
    {
        public hpLedmEventSubscribe(hpLedmDiscoveryTree tree)
        {
        }

        public bool ProtocolTypeSupported { get; set; }
        public ProtocolType ProtocolType { get; set; }
        public string UsbInterface { get; set; }
        public string IpAddress { get; set; }
        public string ClientRelativeUrl { get; set; }
        public string ClientPort { get; set; }
        public string RetryDuration { get; set; }
        public bool PersistSubscription { get; set; }
        public Category[] Events { get; set; }
        public UnqualifiedCategory[] UnqualifiedEvents { get; set; }

        public string ExtractXmlData()
        {
            System.Text.StringBuilder xml = new System.Text.StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<EventSubscription>");
            Append(xml, "ProtocolType", ProtocolTypeSupported ? ProtocolType.ToString() : null);
            Append(xml, "UsbInterface", UsbInterface);
            Append(xml, "IpAddress", IpAddress);
            Append(xml, "ClientRelativeUrl", ClientRelativeUrl);
            Append(xml, "ClientPort", ClientPort);
            Append(xml, "RetryDuration", RetryDuration);
            Append(xml, "PersistSubscription", PersistSubscription ? "true" : "false");
            if (Events != null || UnqualifiedEvents != null)
            {
                xml.Append("<EventList>");
                foreach (Category category in Events ?? new Category[0])
                {
                    Append(xml, "EventCategory", category.ToString());
                }
                foreach (UnqualifiedCategory category in UnqualifiedEvents ?? new UnqualifiedCategory[0])
                {
                    Append(xml, "UnqualifiedEventCategory", category.ToString());
                }
                xml.Append("</EventList>");
            }
            return xml.Append("</EventSubscription>\n").ToString();
        }

        private static void Append(System.Text.StringBuilder xml, string name, string value)
        {
            if (value != null)
            {
                xml.AppendFormat("<{0}>{1}</{0}>", name, System.Security.SecurityElement.Escape(value));
            }
        }
    }
}

namespace Com.HP.HPXML.DD.LEDMObjects.Eventing
{
    public enum ProtocolType
    {
        WebPostUSB,
        WebPostRaw,
        WebPostAJ
    }

    /// <summary>Event categories qualified by their resource.</summary>
    public enum Category
    {
        DeviceAlertTableChanged,
        DeviceEmailButtonEvent,
        JobJobEvent,
        DevicePowerUpEvent,
        DeviceScanButtonEvent
    }

    public enum UnqualifiedCategory
    {
        AlertTableChanged,
        JobEvent,
        PowerUpEvent,
        ScanEvent
    }

    /// <summary>EventTable.xml: the device's events, each with its aging stamp ("stamp-counter").</summary>
    [XmlRoot("EventTable")]
    public class EventTable
    {
        [XmlElement("Event")]
        public Event[] Event { get; set; }
    }

    public class Event
    {
        public string AgingStamp { get; set; }
        [XmlIgnore]
        public bool EventCategorySpecified { get; set; }
        public Category EventCategory { get; set; }
        [XmlIgnore]
        public bool UnqualifiedEventCategorySpecified { get; set; }
        public UnqualifiedCategory UnqualifiedEventCategory { get; set; }
        [XmlElement("Payload")]
        public Payload[] Payload { get; set; }
    }

    public class Payload
    {
        public string ResourceURI { get; set; }
        public string ResourceType { get; set; }
    }

    public class EventList
    {
        public Category[] EventCategory { get; set; }
        public UnqualifiedCategory[] UnqualifiedEventCategory { get; set; }
    }

    public class EventSubscription
    {
        public string SubscriptionId { get; set; }
    }

    public class SubscriptionDetails
    {
        public ProtocolType ProtocolType { get; set; }
        public string UsbInterface { get; set; }
        public string CallbackPort { get; set; }
        public string CallbackUrl { get; set; }
        public string CallbackHostname { get; set; }
        public string CallbackIpAddress { get; set; }
        public string RetryDuration { get; set; }
    }
}

namespace Com.HP.HPXML.DD.LEDMObjects.IOMgmt
{
    public enum ConfigMethod
    {
        Unspecified,
        Manual,
        Zeroconf,
        Other,
        Dhcp,
        Bootp,
        Dhcpv6,
        Slaac
    }

    public enum EnableDisable
    {
        Enable,
        Disable
    }

    public class Adapters
    {
        public Adapter[] Adapter { get; set; }
    }

    public class Adapter
    {
        public HardwareConfig HardwareConfig { get; set; }
    }

    public class HardwareConfig
    {
        public bool IsConnectedSpecified { get; set; }
        public bool IsConnected { get; set; }
        public string Name { get; set; }
        public string MacAddress { get; set; }
    }

    public class Profile
    {
        public bool IsSelectedSpecified { get; set; }
        public bool IsSelected { get; set; }
        public NetworkProfile NetworkProfile { get; set; }
    }

    public class NetworkProfile
    {
        public IPv4Network IPv4Network { get; set; }
        public IPv6Network IPv6Network { get; set; }
    }

    public class IPv4Network
    {
        public bool IPv4Specified { get; set; }
        public EnableDisable IPv4 { get; set; }
        public string IPAddress { get; set; }
    }

    public class IPv6Network
    {
        public bool IPv6Specified { get; set; }
        public EnableDisable IPv6 { get; set; }
        public string IPAddress { get; set; }
    }

    public class IoConfig
    {
        public IoDeviceConfig IoDeviceConfig { get; set; }
    }

    public class IoDeviceConfig
    {
        public ConfigMethod CurrentHostnameConfigByMethod { get; set; }
        public string DefaultHostname { get; set; }
        public string Hostname { get; set; }
    }
}
