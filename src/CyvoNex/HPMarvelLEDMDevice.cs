/*
 * Derives from HPLEDMDevice and passes all four constructor arguments straight to it, adding no
 * behaviour of its own.
 */
using System.Collections;

namespace CyvoNex
{
    /// <summary>
    /// The third-party (MarvinCetus) LEDM device.
    /// </summary>
    public class HPMarvelLEDMDevice : HPLEDMDevice
    {
        public HPMarvelLEDMDevice(PRINTER_INFO EnumData, string IPAddressOfHost, string emulate, Hashtable syncdClients)
            : base(EnumData, IPAddressOfHost, emulate, syncdClients)
        {
        }
    }
}
