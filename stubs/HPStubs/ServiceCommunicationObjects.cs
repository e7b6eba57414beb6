// Stand-in for the maker's ServiceCommunicationObjects library: the client-service
// contract of CyvoNex (the printer structure, the remoting entry object and the
// client call-back object), written from CyvoNex's calls only.
using System;
using System.Collections;
using HPServiceCommunicator;

namespace ServiceCommunicationObjects
{
    /// <summary>
    /// What a client learns of one tracked printer.
    /// </summary>
    [Serializable]
    public class PRINTER_INFORMATION_TRANSPORT_STRUCT
    {
        public string GUID;
        public uint Attributes;
        public uint dwPortNum;
        public string[] FriendlyNames;
        public string[] IPv6Addresses;
        public string[] IPv4Addresses;
        public string MacAddress;
        public string szDriverName;
        public string szHostName;
        public string[] AddressListFromEnumeration;
        public string Address;
        public string szPortName;
        public string szPrinterName;
        public bool IsNetworked;
        public bool Connected;
        public bool LedmPrinter;
        public string SerialNumber;
        public string Version;
        public string ModelName;
    }

    /// <summary>
    /// The object the service publishes on its IPC channel. A client calls one method
    /// per request; each raises the event the service handles and hands back its results.
    /// </summary>
    public class InitializationMessage : MarshalByRefObject
    {
        public delegate void OnFirstRegisterDelegate(string guid, string url);
        public delegate void ReturnDeviceListDelegate(ref ArrayList listOfDevices, ref bool returnValue);
        public delegate void DeviceCommunicationCallback(string deviceGuid, DeviceRequest request, ref DeviceResponse response, ref bool receivedResponse);
        public delegate void HttpGetRequestDelegate(string deviceGuid, DeviceRequest request, ref DeviceResponse response, ref bool receivedResponse);
        public delegate void HttpMultipleGetRequestsDelegate(string deviceGuid, ArrayList requests, ref ArrayList responses, ref bool receivedResponse);
        public delegate void HttpPutRequestDelegate(string deviceGuid, DeviceRequest request, ref DeviceResponse response, ref bool receivedResponse);
        public delegate void HttpPostRequestDelegate(string deviceGuid, DeviceRequest request, ref DeviceResponse response, ref bool receivedResponse);
        public delegate void HttpDeleteRequestDelegate(string deviceGuid, DeviceRequest request, ref DeviceResponse response, ref bool receivedResponse);
        public delegate void ClientForcedEnumeration();
        public delegate void ClientRegisterForEvents(string deviceGuid, string clientGuid, ServiceCommunicator.EventTypes[] types, ref bool registered);
        public delegate void ClientUpdateEventsForDevice(string deviceGuid, string clientGuid, ServiceCommunicator.EventTypes[] types, bool remove, ref bool updated);
        public delegate void ClientUnregisterForEvents(string deviceGuid, string clientGuid, ref bool unregistered);
        public delegate void ClientRegisterForConnectionChangeEvents(string clientGuid);
        public delegate void ClientUnregisterForConnectionChangeEvents(string clientGuid);

        public event OnFirstRegisterDelegate OnFirstRegisterEvent;
        public event OnFirstRegisterDelegate OnUnregisterEvent;
        public event ReturnDeviceListDelegate ReturnDeviceListEvent;
        public event DeviceCommunicationCallback DeviceCommunicationCallbackEvent;
        public event HttpGetRequestDelegate HttpGetRequestEvent;
        public event HttpMultipleGetRequestsDelegate HttpMultipleGetRequestsEvent;
        public event HttpPutRequestDelegate HttpPutRequestEvent;
        public event HttpPostRequestDelegate HttpPostRequestEvent;
        public event HttpDeleteRequestDelegate HttpDeleteRequestEvent;
        public event ClientForcedEnumeration ClientForcedEnumerationEvent;
        public event ClientRegisterForEvents ClientRegisterForEventsEvent;
        public event ClientUpdateEventsForDevice ClientUpdateEventsForDeviceEvent;
        public event ClientUnregisterForEvents ClientUnregisterForEventsEvent;
        public event ClientRegisterForConnectionChangeEvents ClientRegisterForConnectionChangeEventsEvent;
        public event ClientUnregisterForConnectionChangeEvents ClientUnregisterForConnectionChangeEventsEvent;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void OnFirstRegister(string guid, string url)
        {
            OnFirstRegisterEvent?.Invoke(guid, url);
        }

        public void OnUnregister(string guid, string url)
        {
            OnUnregisterEvent?.Invoke(guid, url);
        }

        public bool ReturnDeviceList(ref ArrayList listOfDevices)
        {
            bool returnValue = false;
            ReturnDeviceListEvent?.Invoke(ref listOfDevices, ref returnValue);
            return returnValue;
        }

        public bool DeviceCommunication(string deviceGuid, DeviceRequest request, ref DeviceResponse response)
        {
            bool received = false;
            DeviceCommunicationCallbackEvent?.Invoke(deviceGuid, request, ref response, ref received);
            return received;
        }

        public bool HttpGetRequest(string deviceGuid, DeviceRequest request, ref DeviceResponse response)
        {
            bool received = false;
            HttpGetRequestEvent?.Invoke(deviceGuid, request, ref response, ref received);
            return received;
        }

        public bool HttpMultipleGetRequests(string deviceGuid, ArrayList requests, ref ArrayList responses)
        {
            bool received = false;
            HttpMultipleGetRequestsEvent?.Invoke(deviceGuid, requests, ref responses, ref received);
            return received;
        }

        public bool HttpPutRequest(string deviceGuid, DeviceRequest request, ref DeviceResponse response)
        {
            bool received = false;
            HttpPutRequestEvent?.Invoke(deviceGuid, request, ref response, ref received);
            return received;
        }

        public bool HttpPostRequest(string deviceGuid, DeviceRequest request, ref DeviceResponse response)
        {
            bool received = false;
            HttpPostRequestEvent?.Invoke(deviceGuid, request, ref response, ref received);
            return received;
        }

        public bool HttpDeleteRequest(string deviceGuid, DeviceRequest request, ref DeviceResponse response)
        {
            bool received = false;
            HttpDeleteRequestEvent?.Invoke(deviceGuid, request, ref response, ref received);
            return received;
        }

        public void ClientForcedEnumerationRequest()
        {
            ClientForcedEnumerationEvent?.Invoke();
        }

        public bool RegisterForEvents(string deviceGuid, string clientGuid, ServiceCommunicator.EventTypes[] types)
        {
            bool registered = false;
            ClientRegisterForEventsEvent?.Invoke(deviceGuid, clientGuid, types, ref registered);
            return registered;
        }

        public bool UpdateEventsForDevice(string deviceGuid, string clientGuid, ServiceCommunicator.EventTypes[] types, bool remove)
        {
            bool updated = false;
            ClientUpdateEventsForDeviceEvent?.Invoke(deviceGuid, clientGuid, types, remove, ref updated);
            return updated;
        }

        public bool UnregisterForEvents(string deviceGuid, string clientGuid)
        {
            bool unregistered = false;
            ClientUnregisterForEventsEvent?.Invoke(deviceGuid, clientGuid, ref unregistered);
            return unregistered;
        }

        public void RegisterForConnectionChangeEvents(string clientGuid)
        {
            ClientRegisterForConnectionChangeEventsEvent?.Invoke(clientGuid);
        }

        public void UnregisterForConnectionChangeEvents(string clientGuid)
        {
            ClientUnregisterForConnectionChangeEventsEvent?.Invoke(clientGuid);
        }
    }

    /// <summary>
    /// The object a client publishes for the service's call-backs; the client program
    /// sees each call through the Notified event (the call's name and its arguments).
    /// </summary>
    public class ClientCallBackClass : MarshalByRefObject
    {
        public delegate void NotifiedDelegate(string call, object[] args);

        public event NotifiedDelegate Notified;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void ConfirmWithClient()
        {
            Notify("ConfirmWithClient");
        }

        public void ConnectionChangeEventKick(string deviceGuid, ServiceCommunicator.ConnectionState state)
        {
            Notify("ConnectionChangeEventKick", deviceGuid, state);
        }

        public void EventKick(EventingPacket.SubPacket packet)
        {
            Notify("EventKick", packet);
        }

        public void NotifyClientEnumerationAdd()
        {
            Notify("NotifyClientEnumerationAdd");
        }

        public void NotifyClientEnumerationRemove(string[] removed)
        {
            Notify("NotifyClientEnumerationRemove", (object)removed);
        }

        public void NotifyClientServiceExiting()
        {
            Notify("NotifyClientServiceExiting");
        }

        private void Notify(string call, params object[] args)
        {
            Notified?.Invoke(call, args);
        }
    }
}
