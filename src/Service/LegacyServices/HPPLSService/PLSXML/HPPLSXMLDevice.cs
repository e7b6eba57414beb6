/*
 * Talks to a device that serves XML documents through its base class's GetRequest, reading product
 * information and alert status and turning them into model, serial, version, address and event
 * results. The constructor points the device at port 80. DoModelInfoGathering, MACPing and USBPing
 * each fetch the product information document, and ProcessEvents fetches the alerts document. A
 * fetch is used only when the response exists, is not a proxy connection error and has a non-empty
 * buffer; the bytes are then decoded as ASCII and loaded into an XmlDocument with external
 * resolution turned off. Results go into _transportStruct, _deviceAddressList and
 * _modelInfoGathered, which are shared with the base class, and the event registration methods
 * only report state.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Com.HP.App.HPTools.HPDebug;
using HPDebug = Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPTools.OSUtils;
using Com.HP.App.HPToolkit.HPStreams;
using System.Xml;
using System.Text;
using System.IO;

namespace CyvoNex
{
    /// <summary>
	/// Summary description for HPPLSXMLDevice.
	/// </summary>
	public class HPPLSXMLDevice : HPDevice
	{

		/// <summary>
		/// The base constructor runs first, so _port becomes 80 only afterwards, and anything the
		/// base constructor did with the port saw its own value. LedmPrinter is cleared only when
		/// both EnumData and _transportStruct are non-null; otherwise the base's setting stands.
		/// </summary>
		public HPPLSXMLDevice(PRINTER_INFO EnumData, string IPAddressOfHost, string emulate)
            : base(EnumData, IPAddressOfHost, emulate)
        {
	
	
            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: Constructor - Entering.",3);

			//Use the HTTP port for this device.
            _port = "80";

            if( EnumData != null ) 
            {
                HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: Constructor - Enum Data isn't null continue.",3);

                // Check to make sure the structure is valid
                // before diving in...
                if( _transportStruct != null )  
                {
                    // for checking the type of device created
                    _transportStruct.LedmPrinter = false; 

                }//if
            }//if

            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: Constructor - Exiting.",3);
		}


        /// <summary>
        /// Picks the stream by port-name prefix: names starting with DOT4 (a case- and
        /// culture-sensitive comparison) get a Dot4Stream, and every other name gets a
        /// LegacyCompositeStream. A null portName throws NullReferenceException before any stream
        /// is made, and exceptions from either constructor are rethrown to the caller rather than
        /// turned into a null result.
        /// </summary>
        protected override HPStream OpenUsbConnection(string portName, int timeOut)
        {
            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: OpenUsbConnection - Entering Method", 3);

            HPStream stream = null;

            if(portName.StartsWith("DOT4"))
            {
                try
                {
                    HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: OpenUsbConnection - Creating DOT4 stream", 3);
                    stream = new Dot4Stream(portName, -1, "HP-DC-WEB", false);
                }
                catch(Exception e)
                {
                    throw e;
                }
            }
            else
            {
                try
                {
                    HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: OpenUsbConnection - Creating Legacy USB stream", 3);
                    stream = new LegacyCompositeStream(portName);
                }
                catch(Exception e)
                {
                    throw e;
                }
            }

            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: OpenUsbConnection - Exiting Method", 3);

            // Never null when this line is reached, because each branch either assigns a stream or
            // throws.
            return stream;
        }

		
	    /// <summary>
	    /// Do model information gathering here.
	    /// </summary>
	    protected override bool DoModelInfoGathering()
	    {
            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: DoModelInfoGathering({0}) - Entering Method",3, PortName);

            // Stays null unless ProductName is found, and is written to _transportStruct.ModelName
            // at the end in every case, so a failed fetch clears a previously known model name.
            string modelName      = null;

            HPServiceCommunicator.DeviceResponse documentResponse = GetRequest(new HPServiceCommunicator.DeviceRequest("/hp/device/product_information.xml", null, null));

            // A null response, a proxy connection error or an empty buffer skips parsing, so the
            // method falls through to report whatever state it already had.
            if ((documentResponse != null) && (documentResponse.ResponseCode != HPServiceCommunicator.DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR) && (documentResponse.ResponseBuffer != null) && (documentResponse.ResponseBuffer.Length > 0))
            {
                try
                {
                    // ASCII decoding turns every byte above 0x7F into '?', so non-ASCII characters
                    // in the device's document do not survive into the parsed values.
                    ASCIIEncoding encoder = new ASCIIEncoding();

                    StringReader xmlReader = new StringReader(encoder.GetString(documentResponse.ResponseBuffer));

                    XmlTextReader reader = new XmlTextReader(xmlReader);
                    // A null resolver stops the reader from fetching any external DTD or entity
                    // that the device's document refers to.
                    reader.XmlResolver = null;

                    //create a document object where we can load the xml stream for easy parsing
                    XmlDocument xmldoc = new XmlDocument();

                    //load
                    xmldoc.Load(reader);

                    // GetElementsByTagName matches the name anywhere in the document, at any
                    // depth, and only the first match of each tag is used below.
                    XmlNodeList modelNameNode   = xmldoc.GetElementsByTagName("ProductName");
                    XmlNodeList serialNumberNode = xmldoc.GetElementsByTagName("ProductSerialNumber");
                    XmlNodeList versionNode      = xmldoc.GetElementsByTagName("FirmwareDatecode");

                    bool modelNameFound   = false;
                    bool serialNumberFound = false;
                    bool versionFound      = false;

                    if ((modelNameNode != null) && (modelNameNode.Count > 0))
                    {
                        // InnerXml keeps child markup and escapes, unlike InnerText; for example,
                        // a name containing &amp; is stored with &amp; rather than a bare
                        // ampersand.
                        modelName = modelNameNode[0].InnerXml;
                        modelNameFound = true;
                    }

                    if ((serialNumberNode != null) && (serialNumberNode.Count > 0))
                    {
                        // SerialNumber and Version are assigned only when their tags are found, so
                        // a missing tag or a failed fetch keeps the earlier values, unlike
                        // ModelName.
                        _transportStruct.SerialNumber = serialNumberNode[0].InnerXml;
                        serialNumberFound = true;
                    }

                    if ((versionNode != null) && (versionNode.Count > 0))
                    {
                        _transportStruct.Version = versionNode[0].InnerXml;
                        versionFound = true;
                    }

                    // All three tags must be present for success; nothing here sets the flag back
                    // to false, so once true it stays true across later failed calls.
                    if (modelNameFound && serialNumberFound && versionFound)
                    {
                        _modelInfoGathered = true;
                    }
                }
                catch (XmlException e)
                {
                    // Only XmlException is caught; any other exception leaves the method and skips
                    // the logging and the ModelName assignment below.
                    HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: DoModelInfoGathering({0}) - Error in XML from device {1}",3, PortName, e.Message);
                }
            }

            if(modelName != null)
            {
                HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: DoModelInfoGathering({0}) - ModelName is: {1}",3,PortName, modelName);
            }

            if(_transportStruct.SerialNumber != null)
            {
                HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: DoModelInfoGathering({0}) - SerialNumber is: {1}",3,PortName,_transportStruct.SerialNumber);
            }

            if(_transportStruct.Version != null)
            {
                HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: DoModelInfoGathering({0}) - Version is: {1}",3,PortName,_transportStruct.Version);
            }

            _transportStruct.ModelName      = modelName;

            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: DoModelInfoGathering({0}) - Exiting Method",3, PortName);
		    // Returns the shared _modelInfoGathered flag, which can reflect an earlier call and
		    // not just this one.
		    return _modelInfoGathered;
      
	    }


	    /// <summary>
	    /// Fills _deviceAddressList from the product information document and returns the first
	    /// HardwareAddress element's inner XML, or null when the fetch, the parse or the tag lookup
	    /// fails.
	    /// </summary>
	    protected override string MACPing()
	    {
            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: MACPing({0}) - Entering Method",3, PortName);

            string tempMacAddress = null;

            HPServiceCommunicator.DeviceResponse documentResponse = GetRequest(new HPServiceCommunicator.DeviceRequest("/hp/device/product_information.xml", null, null));

            if ((documentResponse != null) && (documentResponse.ResponseCode != HPServiceCommunicator.DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR) && (documentResponse.ResponseBuffer != null) && (documentResponse.ResponseBuffer.Length > 0))
            {
                try
                {
                    ASCIIEncoding encoder = new ASCIIEncoding();

                    StringReader xmlReader = new StringReader(encoder.GetString(documentResponse.ResponseBuffer));

                    XmlTextReader reader = new XmlTextReader(xmlReader);
                    reader.XmlResolver = null;

                    //create a document object where we can load the xml stream for easy parsing
                    XmlDocument xmldoc = new XmlDocument();

                    //load
                    xmldoc.Load(reader);

                    XmlNodeList macAddress = null;

                    XmlNodeList addressList;

                    string ipAddress;

                    string[] holdingArray;

                    // Cleared only after the document has loaded, so a rejected response or an
                    // XmlException leaves the previous list in place.
                    _deviceAddressList = null;

                    // Get the IP Address from the XML response
                    addressList = xmldoc.GetElementsByTagName("IPAddress");

                    if ((addressList != null) && (addressList.Count > 0))
                    {
                        ipAddress = addressList[0].InnerText;

                        // An IPAddress element with empty text is skipped, not stored.
                        if ((ipAddress != null) && !ipAddress.Equals(string.Empty))
                        {  
                            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice.MACPing({0}): IP address from device: {1}", 3, PortName, ipAddress);
                        
                            // Grows the array by one through a holding copy. Because the list was
                            // just cleared, the IPv4 step always takes the first branch, and the
                            // IPv6 step takes the second only when an IPv4 address was stored.
                            if (_deviceAddressList == null)
                            {
                                _deviceAddressList = new string[1];
                            }
                            else
                            {
                                holdingArray = new string[_deviceAddressList.Length];

                                Array.Copy(_deviceAddressList, holdingArray, _deviceAddressList.Length);

                                _deviceAddressList = new string[_deviceAddressList.Length + 1];

                                Array.Copy(holdingArray, _deviceAddressList, holdingArray.Length);
                            }

                            _deviceAddressList[_deviceAddressList.Length-1] = ipAddress;
                        }
                    }

                    // Example: when both an IPv4 and an IPv6 address are present, the list has two
                    // elements with IPv4 at index 0; with only IPv6 it has one element; with
                    // neither it stays null.
                    addressList = xmldoc.GetElementsByTagName("IPv6Address");

                    if ((addressList != null) && (addressList.Count > 0))
                    {
                        ipAddress = addressList[0].InnerText;

                        if ((ipAddress != null) && !ipAddress.Equals(string.Empty))
                        {  
                            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice.MACPing({0}): IP address from device: {1}", 3, PortName, ipAddress);
                        
                            if (_deviceAddressList == null)
                            {
                                _deviceAddressList = new string[1];
                            }
                            else
                            {
                                holdingArray = new string[_deviceAddressList.Length];

                                Array.Copy(_deviceAddressList, holdingArray, _deviceAddressList.Length);

                                _deviceAddressList = new string[_deviceAddressList.Length + 1];

                                Array.Copy(holdingArray, _deviceAddressList, holdingArray.Length);
                            }

                            _deviceAddressList[_deviceAddressList.Length-1] = ipAddress;
                        }
                    }

                    // The MAC value is returned as found, with no format check; the address list
                    // is filled independently, so the list may be set while null is returned.
                    macAddress = xmldoc.GetElementsByTagName("HardwareAddress");

                    if ((macAddress != null) && (macAddress.Count > 0))
                    {
                        tempMacAddress = macAddress[0].InnerXml;
                    }
                }
                catch (XmlException e)
                {
                    HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: MACPing({0}) - Error in reading XML from device: {1}",3, PortName, e.Message);
                }
            }
		
            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: MACPing({0}) - Exiting Method",3, PortName);
		    return tempMacAddress;
	    } // MACPing

        /// <summary>
        /// Reachability test only: returns true when the product information document comes back as
        /// a usable, non-empty response; the body is not parsed, so malformed XML still counts as
        /// success.
        /// </summary>
        override public bool USBPing()
        {
            HPServiceCommunicator.DeviceResponse documentResponse = GetRequest(new HPServiceCommunicator.DeviceRequest("/hp/device/product_information.xml", null, null));

            if ((documentResponse != null) && (documentResponse.ResponseCode != HPServiceCommunicator.DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR) && (documentResponse.ResponseBuffer != null) && (documentResponse.ResponseBuffer.Length > 0))
            {
                return true;
            }
            return false;
        }    // USBPing



		/// <summary>
		/// Will return true if an event sholud be fired into the writable collection,
		/// otherwise the method will return false so event infraction be produced.
		/// </summary>
		public override bool ProcessEvents()
		{
            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: ProcessEvents({0}) - Entering Method",3, PortName);

            // The alerts document is fetched on every call and no state is kept between calls;
            // fireEvent starts false, so a rejected response or a parse failure reports no event.
            HPServiceCommunicator.DeviceResponse documentResponse = GetRequest(new HPServiceCommunicator.DeviceRequest("/hp/device/alerts.xml", null, null));

            bool fireEvent = false;

            if ((documentResponse != null) && (documentResponse.ResponseCode != HPServiceCommunicator.DeviceResponse.ResponseCodeEnum.PROXY_CONN_ERROR) && (documentResponse.ResponseBuffer != null) && (documentResponse.ResponseBuffer.Length > 0))
            {
                try
                {
                    ASCIIEncoding encoder = new ASCIIEncoding();

                    StringReader xmlReader = new StringReader(encoder.GetString(documentResponse.ResponseBuffer));

                    XmlTextReader reader = new XmlTextReader(xmlReader);
                    reader.XmlResolver = null;

                    //create a document object where we can load the xml stream for easy parsing
                    XmlDocument xmldoc = new XmlDocument();

                    //load
                    xmldoc.Load(reader);

                    // Only fill in an alert tag at present.
                    XmlNodeList statusNodes  = xmldoc.GetElementsByTagName("Status");

                    // If the alert tag is not null then we have a valid reply from the device.
                    // You may continue to check it for more information.
                    if ((statusNodes != null) && (statusNodes.Count > 0))
                    {
                        // SelectSingleNode("Code") is a relative XPath, so only a direct Code
                        // child of the first Status element is examined; a Code nested deeper is
                        // not found and yields no event.
                        HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: ProcessEvents({0}) - Status nodes are present", 3, PortName);
                        // Check to see if the -19928 exists in the alerts document.
                        // Only grab the first element, because it should be the only one
                        // This is because the status element from PASE is not
                        // always at the bottom of the list.
                        XmlNode statusCodeNode = statusNodes[0].SelectSingleNode("Code");

                        // Check to see if the status of the device is NOT a ready
                        // status then go ahead and fire the event.
                        // All events pertaining to be not ready should
                        // be caught here.
                        if (statusCodeNode != null)
                        {
                            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: ProcessEvents({0}) - First code node is present",3, PortName);
                            // Examples: Code text -19928 returns false; any other text, such as
                            // 42, returns true; an empty Code element has InnerText equal to the
                            // empty string and also returns true. A missing Status or Code element
                            // returns false.
                            if ((statusCodeNode.InnerText != null) && !statusCodeNode.InnerText.Equals("-19928"))
                            {
                                HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: ProcessEvents({0}) - First node is NOT -19928 (ready), need to fire event, returning true",3, PortName);
                                //Can't set both local and base class paramters to false here, or we could be false
                                //positive.
                                fireEvent = true;
                            }
                            else
                            {
                                HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: ProcessEvents({0}) - First node is -19928 (ready), no need to fire event, returning false",3, PortName);
                            }
                        }
                    }//if
                }
                catch (XmlException e)
                {
                    // Malformed XML is logged and reported as no event.
                    HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: ProcessEvents({0}) - Error in XML from device {1}",3, PortName, e.Message);
                }
            }

            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: ProcessEvents({0}) - Exiting Method",3, PortName);
            return fireEvent;
		}


        /// <summary>
        /// Registers for events.
        /// </summary>
        /// <returns></returns>
        public override bool RegisterEventListener()
        {
            // Performs no registration; it only reports the inherited _isRegisteredForEvents flag
            // and leaves it unchanged.
            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: RegisterEventListener - Entering Method",3);

            bool eventRegistered = _isRegisteredForEvents;

            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: RegisterEventListener - Exiting Method",3);

			return eventRegistered;
        }    

        /// <summary>
        /// Unregisters for events.
        /// </summary>
        /// <returns></returns>
        public override bool UnregisterEventListener()
        {

            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: UnregisterEventListener - Entering Method",3);

            // Always returns false and changes no state, whatever the registration flag holds.
            bool eventUnregistered = false;
 
            HPDebug.DebugOutput.WriteLine("HPPLSXMLDevice: UnregisterEventListener - Exiting Method",3);

            return eventUnregistered;
        }    
    }
}
