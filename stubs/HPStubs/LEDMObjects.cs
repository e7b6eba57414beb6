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
    using Com.HP.HPXML.DD.LEDMObjects.Eventing;
    using Com.HP.HPXML.DD.LEDMObjects.IOMgmt;

    public class LedmManifestHelper
    {
        public class ManifestDetails
        {
            public string Uri { get; set; }
        }
    }

    public class hpLedmDiscoveryTree
    {
        public hpLedmDiscoveryTree(byte[] buffer) { throw new NotImplementedException(); }
        public string GetTreeUri(string resourceType) { throw new NotImplementedException(); }
        public bool DoesInterfaceExist<T>() { throw new NotImplementedException(); }
        public bool DoesTreeExist<T>() { throw new NotImplementedException(); }
        public string GetInterfaceManifestUri<T>() { throw new NotImplementedException(); }
    }

    public class hpLedmProductConfigDyn
    {
        public hpLedmProductConfigDyn(byte[] buffer, hpLedmDiscoveryTree tree) { throw new NotImplementedException(); }
        public bool Supported { get; private set; }
        public string MakeAndModel { get; private set; }
        public string SerialNumber { get; private set; }
        public string FWVersionDate { get; private set; }
    }

    public class hpLedmIoMgmt
    {
        public hpLedmIoMgmt(byte[] buffer, hpLedmDiscoveryTree tree) { throw new NotImplementedException(); }
        public bool Supported { get; private set; }
        public LedmManifestHelper.ManifestDetails GetAdaptersManifestDetails() { throw new NotImplementedException(); }
        public LedmManifestHelper.ManifestDetails GetEthActiveProfileManifestDetails() { throw new NotImplementedException(); }
        public LedmManifestHelper.ManifestDetails GetWifiActiveProfileManifestDetails() { throw new NotImplementedException(); }
        public LedmManifestHelper.ManifestDetails GetIoConfigManifestDetails() { throw new NotImplementedException(); }
        public Adapters GetAdapters(byte[] buffer) { throw new NotImplementedException(); }
        public Profile GetActiveProfile(byte[] buffer) { throw new NotImplementedException(); }
        public IoConfig GetIOConfig(byte[] buffer) { throw new NotImplementedException(); }
    }

    public class IPConfig1
    {
        public string IPAddress { get; set; }
    }

    public class IPConfig2
    {
        public string IPAddress { get; set; }
    }

    public class hpLedmIoConfigDyn
    {
        public hpLedmIoConfigDyn(byte[] buffer, hpLedmDiscoveryTree tree) { throw new NotImplementedException(); }
        public bool Supported { get; private set; }
        public string HardwareAddress { get; private set; }
        public ConfigMethod CurrentHostnameConfigByMethod { get; private set; }
        public bool CurrentHostnameConfigByMethodSupported { get; private set; }
        public string DefaultHostname { get; private set; }
        public string CurrentHostname { get; private set; }
        public string Ipv4Hostname { get; private set; }
        public string Ipv6PreferredHostName { get; private set; }
        public string Ipv4Address { get; private set; }
        public LowEndDataModel.LEDMVersion Version { get; private set; }
        public IPConfig1[] GetIpv6IPConfigList() { throw new NotImplementedException(); }
        public IPConfig2[] GetIpv6IPConfigList2() { throw new NotImplementedException(); }
    }

    public class hpLedmEventCapabilities
    {
        public hpLedmEventCapabilities(byte[] buffer, hpLedmDiscoveryTree tree) { throw new NotImplementedException(); }
        public bool IsEventSubscribeListSupported { get; private set; }
        public Category[] SupportedEventList { get; private set; }
        public UnqualifiedCategory[] SupportedUnqualifiedEventList { get; private set; }
    }

    public class hpLedmEventSubscription
    {
        public hpLedmEventSubscription(byte[] buffer, hpLedmDiscoveryTree tree) { throw new NotImplementedException(); }
        public ProtocolType ProtocolType { get; private set; }
        public string UsbInterface { get; private set; }
        public string IpAddress { get; private set; }
        public string ClientRelativeUrl { get; private set; }
        public string ClientPort { get; private set; }
        public string RetryDuration { get; private set; }
    }

    public class hpLedmSubscriptionList
    {
        public hpLedmSubscriptionList(byte[] buffer, hpLedmDiscoveryTree tree) { throw new NotImplementedException(); }
        public EventSubscription[] SubscriptionList { get; private set; }
        public SubscriptionDetails GetSubscription(string subscriptionId) { throw new NotImplementedException(); }
    }

    public class hpLedmEventSubscribe
    {
        public hpLedmEventSubscribe(hpLedmDiscoveryTree tree) { throw new NotImplementedException(); }
        public bool ProtocolTypeSupported { set { } }
        public ProtocolType ProtocolType { set { } }
        public string UsbInterface { set { } }
        public string IpAddress { set { } }
        public string ClientRelativeUrl { set { } }
        public string ClientPort { set { } }
        public string RetryDuration { set { } }
        public bool PersistSubscription { set { } }
        public Category[] Events { set { } }
        public UnqualifiedCategory[] UnqualifiedEvents { set { } }
        public string ExtractXmlData() { throw new NotImplementedException(); }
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

    public enum Category
    {
        AlertTable,
        EmailButton,
        Job,
        PowerUp,
        ScanButton
    }

    public enum UnqualifiedCategory
    {
        AlertTable,
        EmailButton,
        Job,
        PowerUp,
        ScanButton
    }

    public class EventTable
    {
        public Event[] Event { get; set; }
    }

    public class Event
    {
        public string AgingStamp { get; set; }
        public bool EventCategorySpecified { get; set; }
        public Category EventCategory { get; set; }
        public bool UnqualifiedEventCategorySpecified { get; set; }
        public UnqualifiedCategory UnqualifiedEventCategory { get; set; }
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
