// Stand-in for the maker's HPServiceCommunicator library: the request, response and
// event packets that cross the remoting channel between CyvoNex and its clients.
using System;
using System.Collections.Generic;

namespace HPServiceCommunicator
{
    [Serializable]
    public class ServiceCommunicator
    {
        public enum ConnectionState
        {
            Online,
            Offline
        }

        public enum EventTypes
        {
            Unknown,
            AlertTable,
            EmailButton,
            Job,
            PowerUp,
            ScanButton
        }
    }

    /// <summary>
    /// An HTTP request for a device: its URI, body and password.
    /// </summary>
    [Serializable]
    public class DeviceRequest
    {
        public const int DefaultTimeOut = 20000;

        public DeviceRequest(string requestUri, string body, string password)
        {
            RequestUri = requestUri;
            Body = body;
            Password = password;
            TimeOut = DefaultTimeOut;
        }

        public string RequestUri { get; private set; }
        public string Body { get; private set; }
        public string Password { get; private set; }
        public int TimeOut { get; private set; }
    }

    /// <summary>
    /// A device's answer: the body and the status code.
    /// </summary>
    [Serializable]
    public class DeviceResponse
    {
        public enum ResponseCodeEnum
        {
            UNDEFINED_RESP_CODE = -1,
            RESP_OK = 200,
            PROXY_CONN_ERROR = 904
        }

        public DeviceResponse(byte[] buffer, string code)
            : this(buffer, code, null)
        {
        }

        public DeviceResponse(byte[] buffer, string code, string location)
        {
            int value;
            ResponseBuffer = buffer;
            RawResponseCode = code;
            Location = location;
            ResponseCode = int.TryParse(code, out value) ? (ResponseCodeEnum)value : ResponseCodeEnum.UNDEFINED_RESP_CODE;
        }

        public ResponseCodeEnum ResponseCode { get; private set; }
        public string RawResponseCode { get; private set; }
        public byte[] ResponseBuffer { get; private set; }
        public string Location { get; private set; }
    }

    /// <summary>
    /// The events a device reported, sent to the clients registered for them.
    /// </summary>
    [Serializable]
    public class EventingPacket
    {
        public EventingPacket(string deviceGuid, List<SubPacket> events)
        {
            DeviceGuid = deviceGuid;
            ListOfEvents = events;
        }

        public string DeviceGuid { get; private set; }
        public List<SubPacket> ListOfEvents { get; private set; }

        [Serializable]
        public class SubPacket
        {
            public SubPacket(ServiceCommunicator.EventTypes type, string agingStamp, string url, string resourceType, string deviceGuid)
            {
                EventType = type;
                AgingStamp = agingStamp;
                URL = url;
                ResourceType = resourceType;
                DeviceGuid = deviceGuid;
            }

            public ServiceCommunicator.EventTypes EventType { get; private set; }
            public string AgingStamp { get; private set; }
            public string URL { get; private set; }
            public string ResourceType { get; private set; }
            public string DeviceGuid { get; private set; }
        }
    }
}
