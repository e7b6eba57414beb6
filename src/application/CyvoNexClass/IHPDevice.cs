/*
 * Declares the vocabulary shared by device code and its listeners: how a device is attached, which
 * address families were renewed, a connection-change callback, and the device contract itself.
 * IHPDevice joins identity and address properties, connection and event-registration state,
 * discovery and check operations, and HTTP-style requests that take a DeviceRequest and return a
 * DeviceResponse.
 */
using System.Collections;
using HPServiceCommunicator;
using ServiceCommunicationObjects;

namespace CyvoNex
{
    /// <summary>
    /// How a device is attached to the PC.
    /// </summary>
    public enum ConnectionType
    {
        Unknown,
        USB,
        WSD,
        FILE,
        NETWORK
    }

    /// <summary>
    /// Which of a device's addresses were renewed from the device itself.
    /// </summary>
    public enum RenewedIPType
    {
        Unknown,
        IPV4,
        IPV6,
        IPV4andIPV6,
        AllJoynIPMessageActionDone
    }

    /// <summary>
    /// Receives the GUID of the device whose connection changed and its new state.
    /// </summary>
    public delegate void DeviceConnectionChange(string guid, ServiceCommunicator.ConnectionState state);

    /// <summary>
    /// A tracked printer, as the service and its listeners use it.
    /// </summary>
    public interface IHPDevice
    {
        event DeviceConnectionChange DeviceConnectionChangeEvent;

        string[] AddressList { get; }
        string[] IPv6Addresses { get; set; }
        string MAC { get; }
        string DriverName { get; }
        string HostName { get; }
        string PortName { get; }
        string PrinterName { get; }
        string DeviceGUID { get; }
        string Address { get; }
        /// <summary>
        /// These members are write-only: the interface lets callers assign them but gives no getter
        /// under the same name.
        /// </summary>
        string SetAddress { set; }
        string[] SetAddressListFromEnumeration { set; }
        string[] SetIPv4Addresses { set; }
        string[] SetIPv6Addresses { set; }
        string[] DeviceAddressList { get; }
        PRINTER_INFORMATION_TRANSPORT_STRUCT InternalPrinterStruct { get; }
        ConnectionType ConnectionType { get; }
        bool IsDeviceConnected { get; }
        bool IsRegisteredForEvents { get; }
        bool CanReceiveKickEvents { get; set; }

        bool DeviceDiscovery();
        bool MACSet();
        bool USBPing();
        bool ProcessEvents();
        bool RegisterEventListener();
        bool UnregisterEventListener();
        bool UpdateDeviceIPAddressValues(string[] deviceAddressList, bool hasToUpdateTransportAddressStructureAddress);

        DeviceResponse GetRequest(DeviceRequest request);
        DeviceResponse PostRequest(DeviceRequest request);
        DeviceResponse PutRequest(DeviceRequest request);
        DeviceResponse DeleteRequest(DeviceRequest request);
        /// <summary>
        /// Takes and returns untyped ArrayLists, so the element types are not fixed by the
        /// interface.
        /// </summary>
        ArrayList MultipleGetRequest(ArrayList requests);
    }
}
