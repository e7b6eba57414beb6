/*
 * Takes one Device element of the enumeration XML; EnumLoader copies each of its fields into the
 * PRINTER_INFO field of the same name.
 */
namespace CyvoNex
{
    /// <summary>
    /// One printer of Enum.xml: the fields of its PRINTER_INFO.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class EnumerationTreeDevice {
        public string szPrinterName;
        public string szPortName;
        public string szDriverName;
        public string szHostName;
        public string MacAddress;
        /// <summary>
        /// With XmlElement the addresses are repeated AddressList elements directly under Device,
        /// not items inside a wrapper element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("AddressList")]
        public string[] AddressList;
        [System.Xml.Serialization.XmlElementAttribute("IPv6Addresses")]
        public string[] IPv6Addresses;
        public uint Attributes;
        public uint dwPortNum;
    }
}
