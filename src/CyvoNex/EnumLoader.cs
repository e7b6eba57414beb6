/*
 * Builds a printer list from an XML file instead of asking the system. The constructor
 * deserializes the file into an EnumerationTree and copies each EnumerationTreeDevice into a
 * PRINTER_INFO, field by field. ServiceEnumeration then returns that array. All reading happens in
 * the constructor, so later edits to the file are not seen by an existing loader.
 */
using System.IO;
using System.Xml.Serialization;

namespace CyvoNex
{
    /// <summary>
    /// Reads the printers of an enumeration file (Enum.xml) in place of the system's.
    /// </summary>
    public class EnumLoader
    {
        private PRINTER_INFO[] _printers;

        public EnumLoader(string path)
        {
            // FileMode.Open throws if the file does not exist, and nothing here catches it, so a
            // missing file fails the constructor. FileShare.Read still lets other readers open the
            // file.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A malformed file makes Deserialize throw InvalidOperationException, which also
                // leaves the constructor.
                EnumerationTree tree = (EnumerationTree)new XmlSerializer(typeof(EnumerationTree)).Deserialize(fs);

                // With no Device elements the array stays null rather than empty, the same result
                // PrinterEnumeration.PrinterList gives when there are no printers.
                if (tree.Device != null && tree.Device.Length > 0)
                {
                    _printers = new PRINTER_INFO[tree.Device.Length];
                    for (int i = 0; i < tree.Device.Length; i++)
                    {
                        EnumerationTreeDevice device = tree.Device[i];
                        PRINTER_INFO info = new PRINTER_INFO();
                        info.szPrinterName = device.szPrinterName;
                        info.szPortName = device.szPortName;
                        info.szDriverName = device.szDriverName;
                        info.szHostName = device.szHostName;
                        info.MacAddress = device.MacAddress;
                        info.AddressList = device.AddressList;
                        info.IPv6Addresses = device.IPv6Addresses;
                        info.Attributes = device.Attributes;
                        info.dwPortNum = device.dwPortNum;
                        // The same index as in the source, so the file's device order is kept.
                        _printers[i] = info;
                    }
                }
            }
        }

        /// <summary>
        /// The printers of the file, or null when it holds none.
        /// </summary>
        public PRINTER_INFO[] ServiceEnumeration
        {
            get { return _printers; }
        }
    }
}
