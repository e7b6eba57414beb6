namespace CyvoNex
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Runtime.Serialization.Formatters;
    using System.Security.Permissions;
    using System.ServiceProcess;
    using System.Threading;
    using Microsoft.Win32;
    using Com.HP.App.HPTools;
    using Com.HP.App.HPTools.HPDebug;
    using HPDebug = Com.HP.App.HPTools.HPDebug;

    /// <summary>
    /// Windows service that tracks laserJet printers and serves client requests.
    /// </summary>
    public class CyvoNex : System.ServiceProcess.ServiceBase
    {
        #region Component Designer Code Section

            private System.ComponentModel.IContainer components;
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Performance", "CA1811", Justification = "Not Unit Tested")]
            protected override void Dispose(bool disposing)
            {
                // The standard designer dispose pattern: managed components are disposed only when
                // called with disposing true.
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// CanShutdown routes system shutdown to OnShutdown, and CanHandleSessionChangeEvent
            /// routes session changes to OnSessionChange. ServiceName is the name the service
            /// control manager uses for this service.
            /// </summary>
            private void InitializeComponent()
            {
                this.CanHandlePowerEvent = true;
                this.CanHandleSessionChangeEvent = true;
                this.CanShutdown = true;
                this.ServiceName = "CyvoNex";
            }

            #endregion

        #region Member Variables

            //Debug level used for the startup preference output
            private const int StartupDebugLevel = 4;

            private bool _pipeStarted;
            private string _channelName;
            private ServiceCommunicationObjects.InitializationMessage _im;

            /// <summary>
            /// Keys are device and client GUID strings. Values are IHPDevice objects and ClientInfo
            /// objects.
            /// </summary>
            private volatile Hashtable SyncdClients;
            private volatile Hashtable SyncdDevices;

            private ReaderWriterLock _deviceRWL;
            private ReaderWriterLock _clientRWL;
            private TimeSpan _readerTimeOut;
            private TimeSpan _writerTimeOut;

            private string _productsDirectory;
            private string _legacyProductsDirectory;
            private string _defaultsDirectory;

            private Timer _deviceEnumerationTimer;
            private int _deviceEnumerationIntervalTime;
            private Timer _deviceDiscoveryNetworkTimer;
            private int _deviceDiscoveryNetworkIntervalTime;
            private Timer _deviceDiscoveryUsbTimer;
            private int _deviceDiscoveryUsbIntervalTime;
            private Timer _deviceEventTimer;
            private int _deviceEventIntervalTime;

            private string _hostName;
            private string _hostIPAddress;
            private bool _enumFromFile;

        #endregion

        #region CTOR

            /// <summary>
            /// Class constructor.
            /// </summary>
            /// 

            /// <exclude />
            public CyvoNex()
            {
                // This call is required by the Designer.
                InitializeComponent();
            }

        #endregion

        #region Exception Handling

            /// <summary>
            /// Attaches an app-wide handler for unhandled exceptions.
            /// </summary>
            private void RegisterForUnhandledAppDomainExceptions()
            {
                // Registered after SetApplicationPreferences, so an exception thrown while
                // preferences load is not logged by this handler.
                AppDomain.CurrentDomain.UnhandledException +=
                    new System.UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            }

            private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs ue)
            {

                // ExceptionObject is cast to Exception. The handler only logs; it cannot keep the
                // process from ending.
                Exception realException = (Exception)ue.ExceptionObject;

                HPDebug.DebugOutput.WriteLine("Service: CurrentDomain_UnhandledException(): " +
                    "Exiting Service: {0}, Stack Trace: {1}",
                    DebugLevels.DEBUG_UNHANDLED_EXCEPTION_EVENT,
                    realException.Message,
                    realException.StackTrace);
            }

        #endregion

        #region Exception Handling Final

            /// <summary>
            /// Initializes the reader-writer locks used to keep tabs on
            /// client and device notifications.
            /// </summary>
            /// <remarks>
            /// <para>
            /// Two locks are used in this class: _deviceRWL and _clientRWL.
            /// They're in place to protect the SyncdDevices and SyncdClients
            /// HashTables respectively.  Client and device timers
            /// use these locks in place of the classes normal lock method.
            /// </para>
            /// </remarks>
            private void InitializeReaderWriterLocks()
            {
                //Create necessary lock objects
                _deviceRWL = new ReaderWriterLock();
                // These locks are in addition to the synchronized Hashtable wrappers. The wrappers
                // make single calls atomic but not iteration or check-then-act sequences, which
                // these locks cover.
                _clientRWL = new ReaderWriterLock();

                // A new TimeSpan(0, 1, 4) is 1 minute 4 seconds, or 64 s for readers. The writer
                // timeout below is 66 s. When a wait passes these limits, ReaderWriterLock throws
                // ApplicationException, and every user of these locks catches that.
                _readerTimeOut = new TimeSpan(0, 1, 4);
                _writerTimeOut = new TimeSpan(0, 1, 6);
            }


            /// <summary>
            /// Setup debugging level and location for
            /// the service.  Additional arguments are
            /// to help setup specific scenario between laserJet
            /// and product level code
            /// </summary>
            /// 

            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Performance", "CA1806", Justification = "Not Unit Tested")]
            private void SetApplicationPreferences(string[] args)
            {
                //Define a string array object
                string[] inputValues;

                //Check to see if args contains something
                if (args == null || args.Length == 0)
                {
                    // With no service start parameters, the process command line is used instead.
                    // Its first element is the executable path, whose directory becomes the
                    // Preferences location.
                    inputValues = Environment.GetCommandLineArgs();
                }
                else
                {
                    inputValues = args;
                }

                // Do we have only the default stuff
                if (inputValues.Length == 1)
                {
                    //Execution is occuring from a different directory, default arguments
                    Preferences p = new Preferences(Path.GetDirectoryName(inputValues[0]));
                }
                else if (inputValues.Length == 2)
                {
                    //Execution is occuring from a different directory, plus debug arguments
                    string location = Path.GetDirectoryName(inputValues[0]);
                    // Boolean.Parse accepts only "True" or "False", in any case. Any other text
                    // throws FormatException, which leaves OnStart and stops the service from
                    // starting.
                    bool debug = Boolean.Parse(inputValues[1]);

                    // The constructed instance is not kept. Every later read goes through the
                    // static Preferences.GetValue.
                    Preferences p = new Preferences(location, debug);
                }
                else if (inputValues.Length == 5)
                {
                    //Execution is occuring from a different directory, plus debug arguments
                    string location = Path.GetDirectoryName(inputValues[0]);
                    bool debug = Boolean.Parse(inputValues[1]);
                    // Five values: location path, debug flag, defaults directory, products
                    // directory and root directory, in that order. With three, four or more than
                    // five values, no Preferences object is built here at all.
                    string DefaultsDir = inputValues[2];
                    string ProductsDir = inputValues[3];
                    string RootDir = inputValues[4];

                    Preferences p = new Preferences(location, debug, DefaultsDir, ProductsDir, RootDir);
                }

                // Requires some initialization
                _channelName = (string)Preferences.GetValue("ChannelName");
                // These casts require the preference to exist with the matching type.
                // EnumerateFromFile must be a bool, and the others strings. A null ChannelName is
                // accepted and replaced with built-in defaults in OpenUpRegistrationPipe.
                _enumFromFile = (bool)Preferences.GetValue("EnumerateFromFile");
                _defaultsDirectory = (string)Preferences.GetValue("DefaultsDirectory");
                _productsDirectory = (string)Preferences.GetValue("ProductsDirectory");
            }

            /// <summary>
            /// Determine the host IP address and save it for
            /// references later.
            /// </summary>
            private void SetHostIPInformation()
            {
                //Define the class-level variables
                _hostName = string.Empty;
                _hostIPAddress = string.Empty;

                // Setup Host IP Address for our application
                string sMyName = Dns.GetHostName();
                IPHostEntry ipEntry = Dns.GetHostEntry(sMyName);

                //Save off the Host Name
                _hostName = ipEntry.HostName;

                //Start with IPv4 and exclude localhost
                bool IPv4Found = false;
                string address;

                foreach (IPAddress ip in ipEntry.AddressList)
                {
                    address = ip.ToString();
                    HPDebug.DebugOutput.WriteLine("CyvoNex.SetHostIPInformation() looking for IPv4 addr: {0}",
                        DebugLevels.DEBUG_SERVICE_CONSTRUCTOR, address);

                    // Takes the first IPv4 address that is not the literal string 127.0.0.1. The
                    // IPv6 loop below runs only when no such address exists.
                    if ((ip.AddressFamily == AddressFamily.InterNetwork) && !address.Equals("127.0.0.1"))
                    {
                        _hostIPAddress = address;
                        IPv4Found = true;

                        HPDebug.DebugOutput.WriteLine("CyvoNex.SetHostIPInformation() IPv4 addr found: {0}",
                            DebugLevels.DEBUG_SERVICE_CONSTRUCTOR, address);

                        break;
                    }
                }

                // if IPv4 is not found, use IPv6
                if (!IPv4Found)
                {
                    string addr;
                    int index;

                    foreach (IPAddress ip in ipEntry.AddressList)
                    {
                        addr = ip.ToString();
                        HPDebug.DebugOutput.WriteLine("CyvoNex.SetHostIPInformation() looking for IPv6 addr: {0}",
                            DebugLevels.DEBUG_SERVICE_CONSTRUCTOR, addr);

                        //use the first IPv6 address regardless of the scope
                        //the local printer should use the Link-Local addresses
                        //the network printer will use the other scope addresses
                        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            // Link-local addresses carry a zone suffix that is stripped. For
                            // example, fe80::1%12 becomes fe80::1.
                            if (ip.IsIPv6LinkLocal)
                            {
                                index = addr.IndexOf('%');
                                if (index != -1)
                                {
                                    addr = addr.Remove(index);
                                }
                            }
                            //use the first IPv6 regardless of scope
                            _hostIPAddress = addr;

                            HPDebug.DebugOutput.WriteLine("CyvoNex.SetHostIPInformation() IPv6 addr found: {0}",
                                DebugLevels.DEBUG_SERVICE_CONSTRUCTOR, _hostIPAddress);

                            // The first IPv6 address of any scope is used, including ::1. If the
                            // host has neither kind of address, _hostIPAddress stays string.Empty
                            // and that value is passed to every device.
                            break;
                        }
                    }
                }

                HPDebug.DebugOutput.WriteLine("CyvoNex.SetHostIPInformation() found host IP address of: {0}",
                    DebugLevels.DEBUG_SERVICE_CONSTRUCTOR, _hostIPAddress);
            }

            /// <summary>
            /// Prints out the values used from the registry
            /// </summary>
            private void OutputStartupDebugInfo()
            {
                // Let's display some messages to let the world know
                // what DebugLevel is being used
                string[] debugObjects = (string[])Preferences.GetValue("DebugObjects");
                // Both DebugObjects and DebugMethods must hold at least one element. Index [0]
                // throws IndexOutOfRangeException on an empty array, which would end OnStart.
                string[] debugMethods = (string[])Preferences.GetValue("DebugMethods");
                int debugLevel = (int)Preferences.GetValue("DebugLevel");

                //Display some rudimentary debug information
                HPDebug.DebugOutput.WriteLine("Value from Pref: DebugObjects - " + debugObjects[0],
                    StartupDebugLevel);
                HPDebug.DebugOutput.WriteLine("Value from Pref: DebugLevel - " + debugLevel.ToString(),
                    StartupDebugLevel);
                HPDebug.DebugOutput.WriteLine("Value from Pref: DebugMethods - " + debugMethods[0],
                    StartupDebugLevel);
                HPDebug.DebugOutput.WriteLine("Value from Pref: RootDirectory - " + (string)Preferences.GetValue("RootDirectory"),
                    StartupDebugLevel);
                HPDebug.DebugOutput.WriteLine("Value from Pref: DefaultsDirectory - " + (string)Preferences.GetValue("DefaultsDirectory"),
                    StartupDebugLevel);
                HPDebug.DebugOutput.WriteLine("Value from Pref: ProductsDirectory - " + (string)Preferences.GetValue("ProductsDirectory"),
                    StartupDebugLevel);
                HPDebug.DebugOutput.WriteLine("Value from Pref: EnumerateFromFile - " + _enumFromFile.ToString(),
                    StartupDebugLevel);
                HPDebug.DebugOutput.WriteLine("Value from Pref: AppName - " + (string)Preferences.GetValue("AppName"),
                    StartupDebugLevel);
            }

            /// <summary>
            /// Locates a legacy (FX) driver directory for use
            /// should we encounter any FX printers.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Maintainability", "CA1502", Justification = "Not Unit Tested")]
            private void ObtainLegacyKeyInformation()
            {
                //Check for a legacy products directory
                //This is important if we encounter any FX printers
                string legacyURI = null;

                //Check the WOW6432Node first
                try
                {
                    // The WOW6432Node path is tried first, and the plain path only if that gives
                    // null. Registry.GetValue returns null when the key is missing, and the null
                    // default when the value is missing.
                    legacyURI = (string)Registry.GetValue(
                      "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Velvito-Packard\\ToolBoxFX\\{02091F2D-091D-4809-B881-64E2E642060E}",
                      "InstallFolder", null);
                }
                catch (System.Security.SecurityException securityEx)
                {
                    DebugOutput.WriteLine(securityEx.Message, DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                }
                catch (IOException ioEx)
                {
                    DebugOutput.WriteLine(ioEx.Message, DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                }
                catch (System.ArgumentException argEx)
                {
                    DebugOutput.WriteLine(argEx.Message, DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                }

                //Check the Non-WoW6432Node
                if (legacyURI == null)
                {
                    try
                    {
                        legacyURI = (string)Registry.GetValue(
                            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Velvito-Packard\\ToolBoxFX\\{02091F2D-091D-4809-B881-64E2E642060E}",
                            "InstallFolder", null);
                    }
                    catch (System.Security.SecurityException securityEx)
                    {
                        DebugOutput.WriteLine(securityEx.Message, DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                    }
                    catch (IOException ioEx)
                    {
                        DebugOutput.WriteLine(ioEx.Message, DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                    }
                    catch (System.ArgumentException argEx)
                    {
                        DebugOutput.WriteLine(argEx.Message, DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                    }
                }

                if (legacyURI != null)
                {
                    // Plain concatenation with no separator, so InstallFolder must already end
                    // with one. For example, C:\Tools\ becomes C:\Tools\products.
                    _legacyProductsDirectory = legacyURI + @"products";

                    HPDebug.DebugOutput.WriteLine("Service: Constructor - Retreived the Legacy Registry Key it is: " + _legacyProductsDirectory,
                        DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                }
                else
                {
                    //Couldn't find the keys under either location
                    HPDebug.DebugOutput.WriteLine("Service: Constructor - No Legacy Key detected. No legacy support this session",
                        DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                    // A null legacy directory turns off legacy model matching for the whole run.
                    // It is read only at start-up.
                    _legacyProductsDirectory = null;
                }
            }

            private void CreateClientDeviceTables()
            {
                //Initialize client and device tables
                SyncdClients = Hashtable.Synchronized(new Hashtable());
                // The wrappers are assigned to volatile fields so that pool threads see the tables
                // OnStart creates.
                SyncdDevices = Hashtable.Synchronized(new Hashtable());
            }

            private void BeginDeviceEnumeration()
            {
                //Start up a device enumeration timer
                HPDebug.DebugOutput.WriteLine("Service: Constructor - Calling DeviceDiscovery Thread",
                    DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                // A first enumeration is queued right away. The timer's first tick comes one full
                // interval later.
                ThreadPool.QueueUserWorkItem(DoDeviceEnumeration);

                HPDebug.DebugOutput.WriteLine("Service: Constructor - Calling Device Enumeration Timer Thread",
                    DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);
                // 30 * 1000 = 30000 ms. The due time equals the period, so the first timer
                // enumeration is 30 s after start. Timer callbacks can overlap if an enumeration
                // runs longer than that, and each waits on the writer lock.
                _deviceEnumerationIntervalTime = (30 * 1000);
                _deviceEnumerationTimer = new Timer(
                    DeviceEnumerationTimer_Tick,
                        null,
                        _deviceEnumerationIntervalTime,
                        _deviceEnumerationIntervalTime);
            }

            private void BeginDeviceDiscoveryUsb()
            {
                //Start up a device discovery usb timer
                HPDebug.DebugOutput.WriteLine("Service: Constructor - Calling DeviceDiscoveryUsb Timer Thread",
                    DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);

                // 10 * 1000 = 10000 ms between USB checks. The first runs 600 ms after start.
                _deviceDiscoveryUsbIntervalTime = (10 * 1000);
                _deviceDiscoveryUsbTimer = new Timer(
                    DeviceDiscoveryUsbTimer_Tick,
                    null,
                    600,
                    _deviceDiscoveryUsbIntervalTime);
            }

            private void BeginDeviceDiscoveryNetwork()
            {
                //Start up a device discovery network timer
                HPDebug.DebugOutput.WriteLine("Service: Constructor - Calling DeviceDiscoveryNetwork Timer Thread",
                    DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);

                // 60 * 1000 = 60000 ms between network checks. The first runs 600 ms after start,
                // usually before the queued enumeration has filled SyncdDevices.
                _deviceDiscoveryNetworkIntervalTime = (60 * 1000);
                _deviceDiscoveryNetworkTimer = new Timer(
                    DeviceDiscoveryNetworkTimer_Tick,
                    null,
                    600,
                    _deviceDiscoveryNetworkIntervalTime);
            }

            private void BeginEventTimer()
            {
                //Start up a device event timer
                HPDebug.DebugOutput.WriteLine("Service: Constructor - Calling Device Event Time Thread",
                    DebugLevels.DEBUG_SERVICE_CONSTRUCTOR);

                //Items that we should monitor
                _deviceEventIntervalTime = (10 * 1000);
                // 10 * 1000 = 10000 ms between event polls. The first runs 600 ms after start.
                _deviceEventTimer = new Timer(
                   DeviceEventTimer_Tick,
                   null,
                   600,
                   _deviceEventIntervalTime);
            }

            private void ActivateClientPipe()
            {
                //Start up the registration thread
                HPDebug.DebugOutput.WriteLine("OnStart: Calling PipeActivation Thread", DebugLevels.DEBUG_SERVICE_ONSTART);
                ThreadPool.QueueUserWorkItem(DoPipeActivation);
            }

        #endregion

        #region Device Management Methods

            /// <summary>
            /// Invokes method to create a list of current laserJet
            /// printers.
            /// Called by: Asynchronous Timer invokes this method on a
            /// regular time interval.
            /// </summary>
            /// <param name="stateInfo"></param>
            private void DeviceEnumerationTimer_Tick(object stateInfo)
            {
                HPDebug.DebugOutput.WriteLine("Service: DeviceEnumerationTimer_Tick - Entering",
                    DebugLevels.DEBUG_SERVICE_EVENT);

                //Do device Enumeration every DeviceEnumerationIntervalTime
                ThreadPool.QueueUserWorkItem(DoDeviceEnumeration);

                //Check for 0 devices condition
                if (SyncdDevices.Count == 0)
                {
                    // The count read here comes from the last completed enumeration. The work item
                    // queued just above may not have run yet. The first tick comes 30 s after
                    // start, which gives the start-up enumeration that long to fill SyncdDevices
                    // before an empty table stops the service.
                    HPDebug.DebugOutput.WriteLine("Service: DeviceEnumerationTimer_Tick - No devices found, stopping the service...",
                        DebugLevels.DEBUG_SERVICE_EVENT);
                    // OnStop runs here directly and tears down timers and the pipe. Stop then asks
                    // the service control manager to stop the service, which calls OnStop a second
                    // time. The second call finds the timers null and _pipeStarted false, so it
                    // only logs and calls base.OnStop. This callback runs on the enumeration
                    // timer's own thread, and Timer.Dispose does not wait for it to finish.
                    OnStop();
                    //The following line is required otherwise it hangs
                    Stop();
                }

                HPDebug.DebugOutput.WriteLine("Service: DeviceEnumerationTimer_Tick - Exiting",
                    DebugLevels.DEBUG_SERVICE_EVENT);
            }

            /// <summary>
            /// This method is used to determine existence of current
            /// laserJet Printers: FX and LEDM. We periodically refresh
            /// our list.
            /// Called by: DeviceEnumerationTimer_Tick
            /// </summary>
            /// <param name="stateInfo">Object state if called via Thread invocation</param>
            private void DoDeviceEnumeration(object stateInfo)
            {
                HPDebug.DebugOutput.WriteLine("Service:DoDeviceEnumeration: Starting method.",
                    DebugLevels.DEBUG_SERVICE_EVENT);

                DeviceEnumeration();

                //Force garbage collection
                AppUtilities.RefreshMemory();

                HPDebug.DebugOutput.WriteLine("Service:DoDeviceEnumeration: Leaving method.",
                    DebugLevels.DEBUG_SERVICE_EVENT);
            }

            /// <summary>
            /// Called when there is a change in the list of printers,
            /// either adding or removing
            /// </summary>
            /// <remarks>
            /// Although the reader writer lock does help us protect the cross-thread nature of
            /// SyncdClients and SyncdDevices, you do get hang-ups in the code. Microsoft
            /// Knowledge Base article 824232:
            /// http://support.microsoft.com/default.aspx?scid=kb;EN-US;824232
            /// reports a defect with ReaderWriterLock lock.  I must nest the lock calls instead.
            /// </remarks>
            /// <returns></returns>
            private bool DeviceEnumeration()
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering DeviceEnumeration method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);

                //Define return value
                bool success = false;

                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireWriterLock(_writerTimeOut);
                    try
                    {
                        //With lock, we create a removal list
                        //we can clear these entries outside the clients lock
                        //We've got to free up the memory required
                        List<string> removedGuids = new List<string>();
                        // UpdateDevicesList runs entirely under this writer lock. It must not take
                        // _deviceRWL again, and its callers must not hold a reader lock, or the
                        // writer request cannot be granted.
                        PrinterEnumValues enumValues = UpdateDevicesList(ref removedGuids);

                        HPDebug.DebugOutput.WriteLine("Service: DeviceEnumeration - Number of Guids in removed list: {0}",
                            DebugLevels.DEBUG_SERVICE_ONDEVICEENUM, removedGuids.Count);

                        // The flags are tested for exact values. Add alone is 1, Remove alone is
                        // 2, and both together are 3. Unchanged (0) queues nothing and returns
                        // false.
                        if (enumValues == PrinterEnumValues.PrinterEnumEventAdd)
                        {
                            HPDebug.DebugOutput.WriteLine(
                                "Service: DeviceEnumeration - Successful in getting list of printers, Addition",
                                DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);

                            // Client notification is queued to the thread pool, so client
                            // callbacks do not run while the device writer lock is held.
                            // NotifyClientsofAddition takes only lock(SyncdClients).
                            ThreadPool.QueueUserWorkItem(NotifyClientsofAddition);

                            success = true;
                        }
                        else if (enumValues == PrinterEnumValues.PrinterEnumEventRemove)
                        {
                            HPDebug.DebugOutput.WriteLine(
                                "Service: DeviceEnumeration - Successful in getting list of printers, Removal",
                                DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);

                            // ToArray gives the work item its own copy of the removed GUIDs, taken
                            // before this method returns and the list goes out of scope.
                            ThreadPool.QueueUserWorkItem(NotifyClientsofRemoval, removedGuids.ToArray());

                            success = true;
                        }
                        else if (enumValues == (PrinterEnumValues.PrinterEnumEventAdd | PrinterEnumValues.PrinterEnumEventRemove))
                        {
                            HPDebug.DebugOutput.WriteLine(
                                "Service: DeviceEnumeration - Successful in getting list of printers, Addition and Removal",
                                DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);

                            ThreadPool.QueueUserWorkItem(NotifyClientsofAddition);
                            ThreadPool.QueueUserWorkItem(NotifyClientsofRemoval, removedGuids.ToArray());

                            success = true;
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsWriterLockHeld)
                        {
                            _deviceRWL.ReleaseWriterLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    // AcquireWriterLock throws ApplicationException when the 66 s writer timeout
                    // passes. Any other ApplicationException raised inside the block also lands
                    // here and is logged as a timeout.
                    HPDebug.DebugOutput.WriteLine(
                        "Service: DeviceEnumeration - Device writer lock timed out.",
                        DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);
                }
                catch (Exception fatalEx)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service: DeviceEnumeration - FATAL ERROR. POSSIBLE INVALID DEVICE LIST! :: {0}",
                        DebugLevels.DEBUG_SERVICE_ONDEVICEENUM, fatalEx.Message);
                    // The exception is rethrown after logging. When DeviceEnumeration runs in a
                    // thread-pool work item, a rethrown exception is unhandled there and ends the
                    // process. CurrentDomain_UnhandledException only logs it.
                    throw;
                }

                HPDebug.DebugOutput.WriteLine(
                    "Exiting DeviceEnumeration method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);

                return success;
            }

            /// <summary>
            /// Create's a specific hp laserJet printer class instance
            /// </summary>
            private IHPDevice CreateHPDevice(
                PRINTER_INFO PI,
                DeviceType deviceType,
                string IPAddressOfHost,
                string emulate)
            {
                HPDebug.DebugOutput.WriteLine(
                   "SERVICE: CreateHPDevice :: Entering Method.",
                    DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);

                IHPDevice device = null;

                try
                {
                    // Values with no case, such as a combined flag value, leave device null. Only
                    // LEDM and THIRDPARTY1 devices receive the shared SyncdClients table.
                    switch (deviceType)
                    {
                        case DeviceType.LEDM:
                            device = new HPLEDMDevice(PI, IPAddressOfHost, emulate, SyncdClients);
                            break;
                        case DeviceType.PLSXML:
                            device = new HPPLSXMLDevice(PI, IPAddressOfHost, emulate);
                            break;
                        case DeviceType.THIRDPARTY1:
                            device = new HPMarvelLEDMDevice(PI, IPAddressOfHost, emulate, SyncdClients);
                            break;
                    }

                    if (device != null)
                    {
                        // This block of code can safely remain as is.  We want the addresses
                        // to be reported out to the logs when we debug.
                        if (device.AddressList != null)
                        {
                            foreach (string address in device.AddressList)
                            {
                                HPDebug.DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  IPAddress- " + address,
                                    DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);
                            }
                        }

                        // Print the IPv6 addresses for debugging
                        if (device.IPv6Addresses != null)
                        {
                            foreach (string address in device.IPv6Addresses)
                            {
                                HPDebug.DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  IPV6addresses- " + address,
                                    DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);
                            }
                        }

                        HPDebug.DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  MacAddresses- " + device.MAC,
                            DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);
                        HPDebug.DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  DriverName- " + device.DriverName,
                            DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);
                        HPDebug.DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  HostName- " + device.HostName,
                            DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);
                        HPDebug.DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  PortName- " + device.PortName,
                            DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);
                        HPDebug.DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  PrinterName- " + device.PrinterName,
                            DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);
                    }

                    HPDebug.DebugOutput.WriteLine(
                        "SERVICE: CreateHPDevice :: Exiting Method.",
                        DebugLevels.DEBUG_SERVICE_ONDEVICEENUM);
                }
                catch (Exception ex)
                {
                    // We can't create the device item do
                    // not store a record and just return null
                    // interrogating clients are responsible
                    // for handling this issue.
                    HPDebug.DebugOutput.WriteLine("SERVICE: CreateHPDevice, could not create device object, exception: {0}",
                        DebugLevels.DEBUG_SERVICE_ONDEVICEENUM, ex.Message);
                    // Any constructor failure is turned into a null return. Callers treat null as
                    // "do not track this printer".
                    device = null;
                }

                //Return constructed device
                return device;
            }

            /// <summary>
            /// Adds a newly created HP device to the tracking list of
            /// devices.
            /// </summary>
            private bool AddDeviceToDeviceList(string GUID, IHPDevice Device)
            {
                //Start with false
                bool retVal = false;

                // Hashtable.Add throws ArgumentException when the GUID is already a key. That is
                // logged, and the method returns false, leaving the existing entry in place.
                try
                {
                    //Add from table.
                    SyncdDevices.Add(GUID, Device);

                    //Indicate successful add
                    retVal = true;
                }
                catch (Exception ex)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "CyvoNex.AddDeviceToDeviceList(): exception adding device: {0}, {1}",
                        DebugLevels.DEBUG_LEDM_SERVICE, ex.GetType().ToString(), ex.Message);
                }

                return retVal;
            }

            /// <summary>
            /// Figures out where to place emulation files
            /// </summary>
            private string LocateEmulationFiles(string basePath)
            {
                //Default csv file emulation location
                HPDebug.DebugOutput.WriteLine("Service LocateEmulationFiles Entering", DebugLevels.DEBUG_SERVICE_DETERMINEEMUL);
                HPDebug.DebugOutput.WriteLine("Service: LocateEmulationFiles - path:{0}", DebugLevels.DEBUG_SERVICE_DETERMINEEMUL, basePath);

                //make sure we have products directory
                DirectoryInfo directory = new DirectoryInfo(basePath);

                //Initially we have no directory
                string emulationDirectory = null;

                //Verify path
                if (directory.Exists)
                {
                    HPDebug.DebugOutput.WriteLine("Service: LocateEmulationFiles - The Path is found to exist!",
                        DebugLevels.DEBUG_SERVICE_DETERMINEEMUL);

                    //Verify hp directory for existance
                    string emulLocationPath = basePath + Path.DirectorySeparatorChar + "hp";
                    // The emulation subdirectory is named hp. A null return means either the model
                    // directory or its hp subdirectory is missing.
                    DirectoryInfo emulationDir = new DirectoryInfo(emulLocationPath);

                    if (emulationDir.Exists)
                    {
                        HPDebug.DebugOutput.WriteLine("Service: LocateEmulationFiles - The HP Directory exists here: {0}",
                            DebugLevels.DEBUG_SERVICE_DETERMINEEMUL, emulLocationPath);

                        //Set found emulation directory
                        emulationDirectory = emulLocationPath;
                    }
                    else
                    {
                        HPDebug.DebugOutput.WriteLine("Service: LocateEmulationFiles - There is no HP Directory for this product",
                            DebugLevels.DEBUG_SERVICE_DETERMINEEMUL);
                    }
                }

                HPDebug.DebugOutput.WriteLine("Service LocateEmulationFiles Exiting", DebugLevels.DEBUG_SERVICE_DETERMINEEMUL);

                return emulationDirectory;
            }        

            /// <summary>
            /// Kind of device object to create for a printer model
            /// </summary>
            [Flags]
            public enum DeviceType
            {
                /// <summary>
                /// With [Flags] and LEDM equal to 0, LEDM is also what an empty flag set prints as.
                /// Parsed names combine, for example PLSXML plus THIRDPARTY1 gives 3.
                /// </summary>
                LEDM = 0,

                PLSXML = 1,

                THIRDPARTY1 = 2,
            }

            /// <summary>
            /// Used as bit flags. Add and Remove can both be set in one pass, giving 3.
            /// </summary>
            [Flags]
            private enum PrinterEnumValues
            {
                // enumeration results did not change
                PrinterEnumEventUnchanged = 0,

                // one or more devices were added
                PrinterEnumEventAdd = 0x0001,

                // one or more devices were removed
                PrinterEnumEventRemove = 0x0002,
            }

            /// <summary>
            /// Maintains the List of Devices (printers) identified by the
            /// Service
            /// </summary>
            /// <remarks>
            /// It is important to remember that this table is potentially
            /// used cross-thread and this method is designed to mitigate this
            /// issue with locks builtin... THIS METHOD IS NOT GUARANTEED TO BE NESTED
            /// WITHIN ANOTHER METHOD THAT HAS A LOCK ALREADY IN PLACE, doing so may result in a deadlock opportunity
            /// Called by: DeviceEnumeration()
            /// </remarks>
            /// <returns>indicates if devices were added or removed</returns>
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Maintainability", "CA1502", Justification = "Not Unit Tested")]
            private PrinterEnumValues UpdateDevicesList(ref List<string> RemovedGuids)
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering UpdateDevicesList method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                // Start with unchanged enumeration
                PrinterEnumValues enumValues = PrinterEnumValues.PrinterEnumEventUnchanged;

                // Create the temporary array list to load printers from the system
                PRINTER_INFO[] PrinterList = null;

                // Enumerating from file reads Enum.xml from the defaults directory instead of
                // querying the system. The EnumerateFromFile preference is read once in OnStart.
                if (_enumFromFile)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service: UpdateDevicesList -  We are enumerating from File.",
                        DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                    string path = _defaultsDirectory + Path.DirectorySeparatorChar + @"Enum.xml";

                    HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList -  Path is: " + path,
                        DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                    EnumLoader loader = new EnumLoader(path);
                    HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList -  After EnumLoader.",
                        DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                    PrinterList = loader.ServiceEnumeration;
                }
                else
                {
                    //This is the real deals, enumerate manually right now
                    PrinterList = PrinterEnumeration.PrinterList;
                }

                HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList -  Ok TempListOfPrinters is OK.",
                        DebugLevels.DEBUG_EVENT_KICKS);
                
                //Setup temporary arraylist items
                ArrayList updatedList = new ArrayList();
                ArrayList removedList = new ArrayList();

                //If there are printers present, continue on
                if (PrinterList != null)
                {
                    HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList - System returned a list of Printers",
                        DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                    //Model Finder Objects
                    ModelFinder legacyFinder = null;
                    // The model lists are reloaded from disk on every enumeration, not cached
                    // between passes.
                    ModelFinder ledmFinder = new ModelFinder();
                    ledmFinder.LoadModels(this._productsDirectory);

                    HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList - Main Model List OK",
                        DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                    //Check for Legacy support for FX printers
                    if (this._legacyProductsDirectory != null)
                    {
                        // The legacy model list is only built when a legacy products directory was
                        // found in the registry at start-up.
                        legacyFinder = new ModelFinder();
                        legacyFinder.LoadModels(this._legacyProductsDirectory);

                        HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList - LegacyModelList OK",
                            DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);
                    }

                    HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList - All ModelLists OK",
                        DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                    //For each printer found
                    foreach (PRINTER_INFO PI in PrinterList)
                    {
                        // Printers whose port is already tracked are kept as they are. No new
                        // device object is built, and the model lists are not consulted for them.
                        if (DetectKnownDevice(PI))
                        {
                            HPDebug.DebugOutput.WriteLine(
                                "Service: UpdateDevicesList - This printer has already been identified: {0}",
                                DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE, PI.szPortName);

                            updatedList.Add(PI);
                        }
                        else
                        {
                            //Locate driver Id in our ModelLists
                            HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList - Tracing This Printer: {0}",
                                DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE, PI.szDriverName);

                            //Logic to find driver model ids within our xml models...
                            DriverListModel ledmDriverFound = ledmFinder[PI.szDriverName];
                            DriverListModel legacyDriverFound = null;

                            if (legacyFinder != null)
                            {
                                legacyDriverFound = legacyFinder[PI.szDriverName];
                            }

                            // When a driver name appears in both model lists, the LEDM list wins
                            // for both the emulation directory and the device type.
                            if ((ledmDriverFound != null) || (legacyDriverFound != null))
                            {
                                // Figure out emulation location..
                                string emulationDir = null;

                                // Emulation files are looked up under <products directory>\<model
                                // name>, for example <products>\ModelX\hp.
                                if (ledmDriverFound != null)
                                {
                                    //Does not import into local scope
                                    string rootDir = _productsDirectory + Path.DirectorySeparatorChar + ledmDriverFound.name;
                                    emulationDir = LocateEmulationFiles(rootDir);
                                }
                                else if (legacyDriverFound != null)
                                {
                                    //Does not import into local scope
                                    string rootDir = _legacyProductsDirectory + Path.DirectorySeparatorChar + legacyDriverFound.name;
                                    emulationDir = LocateEmulationFiles(rootDir);
                                }

                                //Create device object
                                IHPDevice device = null;

                                // Perform initialization for LEDM printer
                                if (ledmDriverFound != null)
                                {
                                    //Check for FILE port
                                    if ((PI.szPortName != null) && PI.szPortName.Equals("FILE:"))
                                    {
                                        //This LEDM device's port is set to file, redundant so we need to ignore it
                                        continue;
                                    }

                                    //Let's do some abstraction here if we can..
                                    DeviceType type = DeviceType.LEDM;

                                    try
                                    {
                                        // Enum.Parse ignores case and keeps the LEDM default only
                                        // when it throws. A missing or unknown name throws. A
                                        // numeric string such as "1", or a comma list such as
                                        // "PLSXML,THIRDPARTY1", parses without error. The comma
                                        // list gives 3, which matches no case in CreateHPDevice,
                                        // so the device stays null and the printer is not tracked
                                        // on this pass.
                                        type = (DeviceType)Enum.Parse(typeof(DeviceType), ledmDriverFound.inherits, true);
                                    }
                                    catch (Exception enumEx)
                                    {
                                        HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList() - Inherit device type not recognized, defaulting to LEDM: {0}",
                                            DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE, enumEx.Message);
                                    }

                                    HPDebug.DebugOutput.WriteLine("", DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);
                                    HPDebug.DebugOutput.WriteLine("The current model type is {0} device",
                                        DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE, type.ToString());

                                    // Printers on the FILE: port are skipped by the continue above
                                    // before a device is built, so they never reach updatedList or
                                    // SyncdDevices.
                                    device = CreateHPDevice(PI, type, _hostIPAddress, emulationDir);
                                }
                                else if (legacyDriverFound != null)
                                {
                                    //Check for FILE port
                                    if ((PI.szPortName != null) && PI.szPortName.Equals("FILE:"))
                                    {
                                        //This LEDM device's port is set to file, redundant so we need to ignore it
                                        continue;
                                    }

                                    //Let's do some abstraction here if we can..
                                    DeviceType type = DeviceType.PLSXML;

                                    try
                                    {
                                        // The same parse rules apply to legacy models, but the
                                        // default kept on failure is PLSXML rather than LEDM.
                                        type = (DeviceType)Enum.Parse(typeof(DeviceType), legacyDriverFound.inherits, true);
                                    }
                                    catch (Exception enumEx)
                                    {
                                        HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList() - Inherit device type not recognized, defaulting to PLSXML: {0}",
                                            DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE, enumEx.Message);
                                    }

                                    HPDebug.DebugOutput.WriteLine("", DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);
                                    HPDebug.DebugOutput.WriteLine("The current model type is {0} device",
                                        DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE, type.ToString());

                                    device = CreateHPDevice(PI, type, _hostIPAddress, emulationDir);
                                }

                                // A null device, from an unmatched type or a failed constructor,
                                // is not tracked and does not set the Add flag. The printer is
                                // looked up again on the next enumeration.
                                if (device != null)
                                {
                                    //Add device, local Hashtable
                                    AddDeviceToDeviceList(device.DeviceGUID, device);
                                    // The connection-change handler is attached even when
                                    // AddDeviceToDeviceList returns false because the GUID is
                                    // already a key.
                                    device.DeviceConnectionChangeEvent += new DeviceConnectionChange(
                                       Registered_DeviceConnectionChangeEvent);

                                    //Add reference as well to our return array list
                                    updatedList.Add(PI);
                                    // Setting this flag causes all clients to be sent an add
                                    // notice after the lock is released.
                                    enumValues |= PrinterEnumValues.PrinterEnumEventAdd;

                                }
                            }
                            else
                            {
                                HPDebug.DebugOutput.WriteLine("", DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);
                                HPDebug.DebugOutput.WriteLine("Device detected that is not Legacy or LEDM",
                                    DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);
                            }
                        }
                    }

                    //Find the removed objects.  updatedList now contains entries for
                    //new or unchanged devices. Compare our existing list with updatedList
                    //to figure out any removals, add those to the removedList
                    foreach (IHPDevice device in SyncdDevices.Values)
                    {
                        //Compare each in SyncdDevice, to updatedList
                        bool foundGuid = false;
                        int foundAt = -1;
                        int updatedListIndex = -1;

                        foreach (PRINTER_INFO info in updatedList)
                        {
                            updatedListIndex++;

                            // A tracked device counts as still present when some printer in
                            // updatedList has the same port name. The printer name is not part of
                            // the match, so a renamed printer keeps its GUID.
                            if (device.InternalPrinterStruct.szPortName ==
                                info.szPortName)
                            {
                                //Is this the same device or did someone change the name of the printer?
                                foundGuid = true;
                                foundAt = updatedListIndex;

                                break;
                            }
                        }

                        //Now check against our update List for non-existance
                        if (foundGuid)
                        {
                            //Check to see if the names are completely wrong and we need to replace and notify
                            if (foundAt != -1)
                            {
                                // Port matched but name differs: the stored name, and the first
                                // friendly name if one exists, are overwritten in place on the
                                // tracked device's InternalPrinterStruct.
                                if (((PRINTER_INFO)updatedList[foundAt]).szPrinterName !=
                                   device.InternalPrinterStruct.szPrinterName)
                                {
                                    //We have a different name, update it, and let the interrogators
                                    //know
                                    if (device.InternalPrinterStruct.FriendlyNames.Length > 0)
                                    {
                                        device.InternalPrinterStruct.FriendlyNames[0] = ((PRINTER_INFO)updatedList[foundAt]).szPrinterName;
                                    }
                                    device.InternalPrinterStruct.szPrinterName = ((PRINTER_INFO)updatedList[foundAt]).szPrinterName;
                                }
                            }

                            // Nothing to do in most cases..
                        }
                        else
                        {
                            //Printer not found add removed guid to list
                            removedList.Add(device.DeviceGUID);
                            // Any tracked device whose port no longer appears is queued for
                            // removal. This includes a non-null but empty PrinterList, which drops
                            // every tracked device just as a null list does.
                            enumValues |= PrinterEnumValues.PrinterEnumEventRemove;
                        }
                    }

                    // Removals are applied after the loops over SyncdDevices.Values have finished.
                    // Removing from a Hashtable while enumerating it throws
                    // InvalidOperationException, so the GUIDs are first collected in removedList.
                    HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList - Successfully added all printers to Devices tracking list",
                       DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);
                }
                else
                {
                    // A null PrinterList is treated as no printers at all. Every tracked device is
                    // reported removed.
                    HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList -  TempList was Null.",
                        DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                    //We have a empty list, meaning we need to check existance to verify removal
                    if (SyncdDevices.Count > 0)
                    {
                        HPDebug.DebugOutput.WriteLine(
                            "Service: UpdateDevicesList - System returned an EMPTY list of Printers.. Reacting",
                             DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                        //We know we have some devices, add them all to the removedList list
                        foreach (IHPDevice device in SyncdDevices.Values)
                        {
                            removedList.Add(device.DeviceGUID);
                        }

                        enumValues |= PrinterEnumValues.PrinterEnumEventRemove;
                    }
                }

                //Now with this lock, we have to remove the device from our list
                foreach (string guid in removedList)
                {
                    //Add the string to the removed list
                    RemovedGuids.Add(guid);

                    //Remove it from the Dictionary
                    RemoveDeviceFromDeviceList(guid);
                }

                HPDebug.DebugOutput.WriteLine("Service: UpdateDevicesList - Number of guids in removed list is: {0}",
                    DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE, RemovedGuids.Count);

                HPDebug.DebugOutput.WriteLine(
                    "Exiting UpdateDevicesList method in Service",
                    DebugLevels.DEBUG_SERVICE_DEVLISTUPDATE);

                //return our enumeration results
                return enumValues;
            }

            /// <summary>
            /// Called to detect previous instance of a known device found in our enumeration
            /// </summary>
            /// <returns>true if a device on the same port is already tracked</returns>
            /// <remarks>
            /// This function is designed to detect known devices in our enumeration.  If found,
            /// this function returns true. The port of the PI structure is compared with
            /// the ports of the tracked devices.
            /// </remarks>
            private bool DetectKnownDevice(PRINTER_INFO PI)
            {
                //Default return value
                bool retvalue = false;

                //Iterate through our stored copy
                foreach (IHPDevice storedDevice in SyncdDevices.Values)
                {
                    //Check for port match
                    if (storedDevice.InternalPrinterStruct.szPortName.Equals(PI.szPortName))
                    {
                        // We have an existing device found
                        retvalue = true;
                        // The match uses Equals on the stored port name, so every tracked device
                        // must have a non-null szPortName.
                        break;
                    }
                }

                return retvalue;
            }

            /// <summary>
            /// Reverse lookup of sorts given configuration key we return
            /// then we identify the device within our device store.
            /// </summary>
            private void RemoveDeviceFromDeviceList(string DeviceGuid)
            {
                //Remove device from collection and local list
                SyncdDevices.Remove(DeviceGuid);
            }

            /// <summary>
            /// Returns the number of devices currently being tracked
            /// by this service object. This is a read-only property.
            /// </summary>
            /// <returns>the number of devices this service object is tracking</returns>
            public int NumDevices
            {
                get
                {
                    return SyncdDevices.Count;
                }
            }

            /// <summary>
            /// Called by Asynchronous Timer to invoke method to
            /// test for Network Device (HP only) change in online status
            /// and state updates. It also is used to scan over the list of
            /// network and local printers.
            /// </summary>
            /// <param name="stateInfo"></param>
            private void DeviceDiscoveryNetworkTimer_Tick(object stateInfo)
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering DeviceDiscoveryNetworkTimer_Tick method in Service.",
                    DebugLevels.DEBUG_SERVICE_EVENT);

                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireWriterLock(_writerTimeOut);
                    try
                    {
                        HPDebug.DebugOutput.WriteLine(
                            "Service - DeviceDiscoveryNetworkTimer_Tick - " +
                            "Inside Lock for device polling update. ",
                            DebugLevels.DEBUG_SERVICE_EVENT);

                        // The writer lock is taken even though this loop only reads the table.
                        // That keeps enumeration and the reader-side request handlers out while
                        // SyncdDevices.Values is being walked.
                        foreach (IHPDevice Device in SyncdDevices.Values)
                        {
                            // process only network devices
                            if (Device.ConnectionType != ConnectionType.USB)
                            {
                                // Each work item gets the device object as its state and runs
                                // after this writer lock is released. Device calls therefore
                                // happen without _deviceRWL held, and the device may already have
                                // been removed from SyncdDevices by then.
                                ThreadPool.QueueUserWorkItem(DoDeviceDiscovery, Device);
                            }
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsWriterLockHeld)
                        {
                            _deviceRWL.ReleaseWriterLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service - DeviceDiscoveryNetworkTimer_Tick: Device writer lock timed out.",
                        DebugLevels.DEBUG_SERVICE_EVENT);
                }

                HPDebug.DebugOutput.WriteLine(
                    "Exiting DeviceDiscoveryNetworkTimer_Tick method in Service.",
                    DebugLevels.DEBUG_SERVICE_EVENT);
            }

            /// <summary>
            /// Called by Asynchronous Timer to invoke method to
            /// test for USB Device change in online status
            /// and state updates. It also is used to scan over the list of
            /// network and local printers.
            /// </summary>
            /// <param name="stateInfo"></param>
            private void DeviceDiscoveryUsbTimer_Tick(object stateInfo)
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering DeviceDiscoveryUsbTimer_Tick method in Service.",
                    DebugLevels.DEBUG_SERVICE_EVENT);

                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireWriterLock(_writerTimeOut);
                    try
                    {
                        HPDebug.DebugOutput.WriteLine(
                            "Service - DeviceDiscoveryUsbTimer_Tick - " +
                            "Inside Lock for device polling update. ",
                            DebugLevels.DEBUG_SERVICE_EVENT);

                        foreach (IHPDevice Device in SyncdDevices.Values)
                        {
                            // process only USB devices
                            if (Device.ConnectionType == ConnectionType.USB)
                            {
                                ThreadPool.QueueUserWorkItem(DoDeviceDiscovery, Device);
                            }
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsWriterLockHeld)
                        {
                            _deviceRWL.ReleaseWriterLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service - DeviceDiscoveryUsbTimer_Tick: Device writer lock timed out.",
                        DebugLevels.DEBUG_SERVICE_EVENT);
                }

                HPDebug.DebugOutput.WriteLine(
                    "Exiting DeviceDiscoveryUsbTimer_Tick method in Service.",
                    DebugLevels.DEBUG_SERVICE_EVENT);
            }

            /// <summary>
            /// Called by the device discovery timers to
            /// test for Device change in online status
            /// and state updates
            /// </summary>
            /// <param name="stateInfo"></param>
            private void DoDeviceDiscovery(object stateInfo)
            {
                HPDebug.DebugOutput.WriteLine("Service:DoDeviceDiscovery: Starting method.",
                    DebugLevels.DEBUG_SERVICE_EVENT);

                IHPDevice Device = (IHPDevice)stateInfo;

                // if the device is not connected, then attempt to connect
                if (!Device.IsDeviceConnected)
                {
                    // Communicate with the device
                    HPDebug.DebugOutput.WriteLine("Service:DoDeviceDiscovery: device not connected, calling DeviceDiscovery() method in HPDevice object.",
                        DebugLevels.DEBUG_SERVICE_EVENT);

                    // DeviceDiscovery is called only for devices not yet connected. A connected
                    // device is left alone until it reports itself disconnected.
                    Device.DeviceDiscovery();
                }

                HPDebug.DebugOutput.WriteLine("Service:DoDeviceDiscovery: Leaving method.",
                    DebugLevels.DEBUG_SERVICE_EVENT);
            }

            /// <summary>
            /// Called by Asynchronous Timer to invoke method to
            /// test for Device change in online status
            /// and state updates
            /// </summary>
            /// <param name="stateInfo"></param>
            private void DeviceEventTimer_Tick(object stateInfo)
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering DeviceEventTimer_Tick method in Service.",
                    DebugLevels.DEBUG_SERVICE_EVENT);

                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireWriterLock(_writerTimeOut);
                    try
                    {
                        HPDebug.DebugOutput.WriteLine(
                            "Service - DeviceEventTimer_Tick - " +
                            "Inside Lock for device polling update. ",
                            DebugLevels.DEBUG_SERVICE_EVENT);

                        // Every tracked device gets one work item per tick. Work items from a
                        // previous tick may still be running for the same device.
                        foreach (IHPDevice Device in SyncdDevices.Values)
                        {
                            //cycle on working threads the ProcessMethod
                            ThreadPool.QueueUserWorkItem(DoDeviceEvent, Device);
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsWriterLockHeld)
                        {
                            _deviceRWL.ReleaseWriterLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service - DeviceEventTimer_Tick: Device writer lock timed out.",
                        DebugLevels.DEBUG_SERVICE_EVENT);
                }

                HPDebug.DebugOutput.WriteLine(
                    "Exiting DeviceEventTimer_Tick method in Service.",
                    DebugLevels.DEBUG_SERVICE_EVENT);
            }

            /// <summary>
            /// Called by DeviceEventTimer_Tick to
            /// test for Device change in online status
            /// and state updates
            /// </summary>
            /// <param name="stateInfo"></param>
            private void DoDeviceEvent(object stateInfo)
            {
                HPDebug.DebugOutput.WriteLine("Service:DoDeviceEvent: Starting method.",
                    DebugLevels.DEBUG_SERVICE_EVENT);

                IHPDevice Device = (IHPDevice)stateInfo;

                // if the device connected and registered for events..
                // the CanReceiveKickEvents check is here for legacy FX printers
                // to correctly report device removal events.
                if (Device.IsDeviceConnected &&
                    Device.IsRegisteredForEvents &&
                    !Device.CanReceiveKickEvents)
                {
                    // ProcessMethod to start the event notifier
                    HPDebug.DebugOutput.WriteLine("Service:DoDeviceEvent: device connected and registered for events, " +
                        "calling ProcessEvents() method in HPDevice object."
                        , DebugLevels.DEBUG_SERVICE_EVENT);

                    // ProcessEvents is the polling path. It is used only for connected, registered
                    // devices that cannot receive kick events; devices that can receive kicks are
                    // skipped here.
                    Device.ProcessEvents();
                }

                HPDebug.DebugOutput.WriteLine("Service:DoDeviceEvent: Leaving method.",
                    DebugLevels.DEBUG_SERVICE_EVENT);
            }

        #endregion

        #region ExceptionHandling OnStart/Stop/Pause/Continue

            ///<summary> 
            /// Called when the service is first started. Starts
            /// the event notification timer process.
            ///
            /// NOTE:  You can not check the ServiceController status here, it will lock
            /// the application, for more details see:
            /// http://msdn2.microsoft.com/en-us/library/system.serviceprocess.servicebase.onstart.aspx
            ///</summary>
            ///
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design", "CA1024", Justification = "Not Unit Tested")]
            protected override void OnStart(string[] args)
            {
                //Setup Preferences
                SetApplicationPreferences(args);

                //Write to debug and ChainStart
                HPDebug.DebugOutput.WriteLine(
                    "Entering OnStart method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSTART);

                // All initialization before device discovery
                RegisterForUnhandledAppDomainExceptions();

                // The order matters. Preferences are set first because the debug output and the
                // fields read by later steps depend on them. The locks, the legacy directory, the
                // host IP and the tables must all exist before BeginDeviceEnumeration queues work
                // that uses them. The pipe opens last, so client calls find everything in place.
                InitializeReaderWriterLocks();

                OutputStartupDebugInfo();

                ObtainLegacyKeyInformation();

                // Dns.GetHostEntry can throw SocketException. Nothing here catches it, so it would
                // end OnStart and the service would fail to start.
                SetHostIPInformation();

                // The tables are created here, so NumDevices, NumClients and the timer callbacks
                // throw NullReferenceException if used before OnStart reaches this point.
                CreateClientDeviceTables();

                BeginDeviceEnumeration();

                BeginDeviceDiscoveryUsb(); 

                BeginDeviceDiscoveryNetwork();

                BeginEventTimer();

                // Pipe activation runs on a pool thread, so OnStart returns without waiting for
                // the channel. IsPipeActivated stays false until it succeeds.
                ActivateClientPipe();

                //Base call for Onstart
                base.OnStart(args);

                HPDebug.DebugOutput.WriteLine(
                    "Exiting OnStart method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSTART);
            }

            /// <summary>
            /// Called when the service is stopped. Stops
            /// the event notification timer process, invokes method to inform clients.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design", "CA1065", Justification = "Not Unit Tested")]
            protected override void OnStop()
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering OnStop method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSTOP);

                //Dispose of our device enumeration timer
                HPDebug.DebugOutput.WriteLine("Dispose of _deviceEnumerationTimer, if running",
                    DebugLevels.DEBUG_SERVICE_ONSTOP);

                // The timers are disposed before clients are told, so no new work is queued during
                // shutdown. Timer.Dispose does not wait for a callback already running.
                if (_deviceEnumerationTimer != null)
                {
                    _deviceEnumerationTimer.Dispose();
                    _deviceEnumerationTimer = null;
                }

                //Dispose of our device discovery timer
                HPDebug.DebugOutput.WriteLine("Dispose of _deviceDiscoveryNetworkTimer, if running",
                    DebugLevels.DEBUG_SERVICE_ONSTOP);

                if (_deviceDiscoveryNetworkTimer != null)
                {
                    _deviceDiscoveryNetworkTimer.Dispose();
                    _deviceDiscoveryNetworkTimer = null;
                }

                //Dispose of our device discovery usb timer
                HPDebug.DebugOutput.WriteLine("Dispose of _deviceDiscoveryUsbTimer, if running",
                   DebugLevels.DEBUG_SERVICE_ONSTOP);

                if (_deviceDiscoveryUsbTimer != null)
                {
                    _deviceDiscoveryUsbTimer.Dispose();
                    _deviceDiscoveryUsbTimer = null;
                }

                //Dispose of our device event timer
                HPDebug.DebugOutput.WriteLine("Dispose of _deviceEventTimer, if running",
                    DebugLevels.DEBUG_SERVICE_ONSTOP);

                if (_deviceEventTimer != null)
                {
                    _deviceEventTimer.Dispose();
                    _deviceEventTimer = null;
                }

                //Do some back cleaning if the pipe is up..
                if (_pipeStarted)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service: OnStop - Pipe is running we are shutting it down.",
                        DebugLevels.DEBUG_SERVICE_ONSTOP);

                    //Send all clients a final goodbye via datagram
                    try
                    {
                        HPDebug.DebugOutput.WriteLine(
                            "Service: OnStop - Sending Termination Notice to all clients.",
                            DebugLevels.DEBUG_SERVICE_ONSTOP);

                        ClientInfo client;
                        // The termination notice goes out only when the pipe was started. The
                        // channel is closed after every client has been sent its notice and every
                        // device listener has been unregistered.
                        if (SyncdClients.Count > 0)
                        {
                            //Lock collection until we are done
                            lock (SyncdClients)
                            {
                                foreach (object obj in SyncdClients.Values)
                                {
                                    client = (ClientInfo)obj;
                                    // An exception from one client's notice ends the loop, so
                                    // later clients in the table get no notice. The catches below
                                    // only log.
                                    client.SendTerminationNotice();
                                }
                            }
                        }
                    }
                    catch (NullReferenceException nullEx)
                    {
                        HPDebug.DebugOutput.WriteLine(nullEx.Message,
                            DebugLevels.DEBUG_SERVICE_ONSTOP);
                    }
                    catch (Exception ex)
                    {
                        HPDebug.DebugOutput.WriteLine(ex.Message,
                            DebugLevels.DEBUG_SERVICE_ONSTOP);
                    }

                    //Let's make sure that nothing is registered before closing down
                    bool success;
                    // This walks SyncdDevices.Values without _deviceRWL. A device listener is
                    // unregistered only when IsRegisteredForEvents is true, and the result is not
                    // acted on.
                    foreach (IHPDevice dev in SyncdDevices.Values)
                    {
                        if (dev.IsRegisteredForEvents)
                        {
                            success = false;
                            //Let's go ahead and kick our method to do a nice unregistration
                            success = dev.UnregisterEventListener();
                        }
                    }

                    HPDebug.DebugOutput.WriteLine(
                        "Service: OnStop - All Clients notified of shutdown proceeding with pipe closure.",
                        DebugLevels.DEBUG_SERVICE_ONSTOP);

                    //Unregister the channel.. we are done here
                    CloseRegistrationPipe();
                }

                //No Error
                ExitCode = 0;

                //perform the servicebase operation Onstop
                base.OnStop();

                HPDebug.DebugOutput.WriteLine(
                    "Exiting OnStop method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSTOP);
            }

            /// <summary>
            /// Called when the service is paused.
            /// </summary>
            protected override void OnPause()
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering OnPause method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONPAUSE);

                //Base Call
                base.OnPause();

                HPDebug.DebugOutput.WriteLine(
                    "Exiting OnPause method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONPAUSE);
            }

            /// <summary>
            /// Called when the service is continued.
            /// </summary>
            protected override void OnContinue()
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering OnContinue method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONCONTINUE);

                //Base Call
                base.OnContinue();

                HPDebug.DebugOutput.WriteLine(
                    "Exiting OnContinue method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONCONTINUE);
            }

            /// <summary>
            /// Only logs the listed reasons, then defers to the base class. No device or client
            /// state changes here.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design", "CA1031", Justification = "Not Unit Tested")]
            protected override void OnSessionChange(SessionChangeDescription changeDescription)
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering OnSessionChange method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSESSION);

                //Trace session change first
                if (changeDescription.Reason == SessionChangeReason.ConsoleConnect)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " +
                        changeDescription.Reason.ToString(),
                        DebugLevels.DEBUG_SERVICE_ONSESSION);
                }
                if (changeDescription.Reason == SessionChangeReason.ConsoleDisconnect)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " +
                        changeDescription.Reason.ToString(),
                        DebugLevels.DEBUG_SERVICE_ONSESSION);
                }
                if (changeDescription.Reason == SessionChangeReason.RemoteConnect)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " +
                        changeDescription.Reason.ToString(),
                        DebugLevels.DEBUG_SERVICE_ONSESSION);
                }
                if (changeDescription.Reason == SessionChangeReason.RemoteDisconnect)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " +
                        changeDescription.Reason.ToString(),
                        DebugLevels.DEBUG_SERVICE_ONSESSION);
                }
                if (changeDescription.Reason == SessionChangeReason.SessionLock)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " +
                        changeDescription.Reason.ToString(),
                        DebugLevels.DEBUG_SERVICE_ONSESSION);
                }
                if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " +
                        changeDescription.Reason.ToString(),
                        DebugLevels.DEBUG_SERVICE_ONSESSION);
                }
                if (changeDescription.Reason == SessionChangeReason.SessionLogon)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " +
                        changeDescription.Reason.ToString(),
                        DebugLevels.DEBUG_SERVICE_ONSESSION);
                }
                if (changeDescription.Reason == SessionChangeReason.SessionRemoteControl)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " +
                        changeDescription.Reason.ToString(),
                        DebugLevels.DEBUG_SERVICE_ONSESSION);
                }
                if (changeDescription.Reason == SessionChangeReason.SessionUnlock)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " +
                        changeDescription.Reason.ToString(),
                        DebugLevels.DEBUG_SERVICE_ONSESSION);
                }

                //Base Call
                base.OnSessionChange(changeDescription);

                HPDebug.DebugOutput.WriteLine(
                    "Exiting OnSessionChange method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSESSION);
            }

            /// <summary>
            /// Called when the service gets a message
            /// </summary>
            protected override void OnCustomCommand(int command)
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering OnCustomCommand method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONCUSTOMCOMMAND);

                //Base Call
                base.OnCustomCommand(command);

                HPDebug.DebugOutput.WriteLine(
                    "Exiting OnCustomCommand method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONCUSTOMCOMMAND);
            }

            /// <summary>
            /// Called when the system is shutting down
            /// </summary>
            protected override void OnShutdown()
            {
                // NotifyDevicesPcIsShuttingDown only writes entry and exit log lines. Timers and
                // the pipe are not torn down on this path.
                HPDebug.DebugOutput.WriteLine(
                    "Entering OnShutdown method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSHUTDOWN);

                //Notfiy devices to close open sessions
                NotifyDevicesPcIsShuttingDown();

                //Base Call
                base.OnShutdown();

                HPDebug.DebugOutput.WriteLine(
                    "Exiting OnShutdown method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSHUTDOWN);
            }

            /// <summary>
            /// Notify HP laserJet Devices that the PC is Shutting down.
            /// Called by: OnShutdown event.
            /// </summary>
            private void NotifyDevicesPcIsShuttingDown()
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering NotifyClientsPcIsShuttingDown method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSHUTDOWN);

                HPDebug.DebugOutput.WriteLine(
                    "Exiting NotifyClientsPcIsShuttingDown method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONSHUTDOWN);
            }

        #endregion

        #region Client Management Methods

            private ClientInfo CreateClient(string ClientGUID, string ClientURL, ServiceCommunicationObjects.ClientCallBackClass ccbc)
            {
                return new ClientInfo(ClientGUID, ccbc, ClientURL);
            }


            private bool AddClientToTrackingList(ClientInfo client)
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering AddClientToTrackingList method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONCLIENTDEVICE);

                // lock(SyncdClients) serializes this with the other code that locks the same
                // wrapper object. A duplicate ClientGUID makes Add throw, and the method returns
                // false.
                lock (SyncdClients)
                {
                    try
                    {
                        //Add from table.
                        SyncdClients.Add(client.ClientGUID, client);
                    }
                    catch (Exception ex)
                    {
                        //Some error in adding to the collection
                        HPDebug.DebugOutput.WriteLine(
                            "CyvoNex.AddClientToTrackingList() exception ({0}): {1}",
                            DebugLevels.DEBUG_SERVICE_ONCLIENTDEVICE,
                            ex.GetType().ToString(),
                            ex.Message);

                        return false;
                    }
                }

                HPDebug.DebugOutput.WriteLine(
                    "Exiting AddClientToTrackingList method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONCLIENTDEVICE);

                return true;
            }

            private ClientInfo GetClient(string guid)
            {
                // Prepare return
                ClientInfo retinfo;
                lock (SyncdClients)
                {
                    // Linear search by ordinal string equality on the keys. Returns null when no
                    // key matches.
                    foreach (string client in SyncdClients.Keys)
                    {
                        if (client.Equals(guid))
                        {
                            //Return the client
                            retinfo = (ClientInfo)SyncdClients[client];
                            return retinfo;
                        }
                    }
                    // Couldn't find it so return null
                    retinfo = null;
                }
                return retinfo;
            }

            /// <summary>
            /// Every tracked client gets an add notice. No device data is sent, and clients ask for
            /// the list through Im_ReturnDeviceListEvent.
            /// </summary>
            private void NotifyClientsofAddition(object infoState)
            {
                lock (SyncdClients)
                {
                    foreach (ClientInfo client in SyncdClients.Values)
                    {
                        client.SendEnumerationAddNotice();
                    }
                }
            }

            private void NotifyClientsofRemoval(object infoState)
            {
                lock (SyncdClients)
                {
                    foreach (ClientInfo client in SyncdClients.Values)
                    {
                        //Send to client
                        string[] removed = (string[])infoState;
                        // infoState must be a string[] of removed device GUIDs. The same array
                        // goes to every client.
                        client.SendEnumerationRemoveNotice(removed);
                    }
                }
            }

            private bool RemoveClientFromTrackingList(string ClientGUID)
            {
                HPDebug.DebugOutput.WriteLine(
                    "Entering RemoveClientFromTrackingList method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONCLIENTDEVICE);

                // The null check lets an unregister arrive before OnStart has created the tables.
                // Removing a missing key is a no-op, so this always returns true.
                if (SyncdClients != null)
                {
                    lock (SyncdClients)
                    {
                        SyncdClients.Remove(ClientGUID);
                    }
                }

                HPDebug.DebugOutput.WriteLine(
                    "Exiting RemoveClientFromTrackingList method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONCLIENTDEVICE);

                return true;
            }

            /// <summary>
            /// Returns the number of clients currently being tracked
            /// by this service object. This is a read-only property.
            /// </summary>
            /// <returns>the number of clients this service object is tracking</returns>
            
            public int NumClients
            {
                get
                {
                    return SyncdClients.Count;
                }
            }

            /// <summary>
            /// Returns the current status of the object registry resource.
            /// </summary>
            /// <returns>ready status of the object registry resource</returns>           
            public bool IsPipeActivated
            {
                get
                {
                    return _pipeStarted;
                }
            }

            /// <summary>
            /// Called by the registration thread to
            /// open up the registration pipe if there is no problem.
            /// </summary>
            /// <param name="stateInfo"></param>
            private void DoPipeActivation(object stateInfo)
            {
                HPDebug.DebugOutput.WriteLine("Service:DoPipeActivation: Starting method.",
                    DebugLevels.DEBUG_SERVICE_PIPEACTIVATION);

                //Initialization
                bool status = false;

                //Check to see if the pipe is already used
                if (!_pipeStarted)
                {
                    HPDebug.DebugOutput.WriteLine("Service: DoPipeActivation - Pipe hasn't been started starting pipe.", DebugLevels.DEBUG_SERVICE_PIPEACTIVATION);

                    // Opens the pipe only when it is not already running. If it was running,
                    // status stays false and the failure message below is logged.
                    status = OpenUpRegistrationPipe();
                }

                if (status)
                {
                    //if we have an address given back to us,
                    //we should have a good pipe.
                    HPDebug.DebugOutput.WriteLine("Service: DoPipeActivation - Pipe has been started.",
                        DebugLevels.DEBUG_SERVICE_PIPEACTIVATION);
                }
                else
                {
                    HPDebug.DebugOutput.WriteLine("Service: DoPipeActivation - Pipe hasn't been started failure was present.",
                        DebugLevels.DEBUG_SERVICE_PIPEACTIVATION);
                }

                HPDebug.DebugOutput.WriteLine("Service:DoPipeActivation: Leaving method.",
                    DebugLevels.DEBUG_SERVICE_PIPEACTIVATION);
            }

            /// <summary>
            /// Called to activate the object registry resource
            /// Called by: DoPipeActivation on a pool thread.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Security", "CA2122", Justification = "Not Unit Tested")]
            private bool OpenUpRegistrationPipe()
            {
                HPDebug.DebugOutput.WriteLine("Entering OpenUpRegistrationPipe method in Service.",
                    DebugLevels.DEBUG_SERVICE_REGISTERPIPE);

                //Set configured remoting pipe names here
                string URI;
                string objURI;

                //Catch if the RemotingTools was not built properly
                //and therefore there is no pipe configured properly.
                if (_channelName == null)
                {
                    // A null channel name falls back to built-in names for the channel, pipe and
                    // object URI. Otherwise all three are read again from Preferences.
                    _channelName = "HPPortMonitorMaster";
                    URI = "hpmon";
                    objURI = "Main.URI";
                }
                else
                {
                    //Let use pull out the code from the registry based upon channel name as key
                    _channelName = (string)Preferences.GetValue("ChannelName");
                    URI = (string)Preferences.GetValue("ChannelURI");
                    objURI = (string)Preferences.GetValue("ObjectURI");
                }

                // Perform activation
                HPDebug.DebugOutput.WriteLine("Service: OpenUpRegistrationPipe - Activating Channel.",
                    DebugLevels.DEBUG_SERVICE_REGISTERPIPE);

                // Attempt to activate pipe and set local status
                bool pipeStatus = ActivateChannel(_channelName, URI, objURI);

                // Discover proper return
                bool opStatus = false;

                // _pipeStarted is the only flag OnStop and CloseRegistrationPipe check before
                // tearing down the channel.
                if (pipeStatus)
                {
                    HPDebug.DebugOutput.WriteLine("Service: OpenUpRegistrationPipe - Channel was activated successfully",
                        DebugLevels.DEBUG_SERVICE_REGISTERPIPE);

                    // Set status check
                    _pipeStarted = true;

                    // We have the type active so we have an address.
                    opStatus = true;
                }
                else
                {
                    HPDebug.DebugOutput.WriteLine("Service: OpenUpRegistrationPipe - Channel was NOT activated successfully",
                        DebugLevels.DEBUG_SERVICE_REGISTERPIPE);

                    // Reset pipe, since we couldn't activate it
                    _pipeStarted = false;

                    //Return fail address
                    opStatus = false;
                }

                HPDebug.DebugOutput.WriteLine("Exiting OpenUpRegistrationPipe method in Service.",
                    DebugLevels.DEBUG_SERVICE_REGISTERPIPE);

                return opStatus;
            }

            /// <summary>
            /// This method is used to actually active the registration
            /// pipe used to interact with front-end clients.
            /// </summary>
            /// <param name="ChannelName"></param>
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Maintainability", "CA1502", Justification = "Not Unit Tested")]
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Reliability", "CA2000", Justification = "Not Unit Tested")]
            [System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Microsoft.Design", "CA1031", Justification = "Not Unit Tested")]
            [SecurityPermission(SecurityAction.Demand)]
            private bool ActivateChannel(string ChannelName, string ChannelURI, string ObjectURI)
            {
                HPDebug.DebugOutput.WriteLine("Entering ActivateChannel method in Service.",
                    DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION);

                HPDebug.DebugOutput.WriteLine("   ChannelName = {0}",
                    DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION, ChannelName);
                HPDebug.DebugOutput.WriteLine("   ChannelURI = {0}",
                    DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION, ChannelURI);
                HPDebug.DebugOutput.WriteLine("   ObjectURI = {0}",
                    DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION, ObjectURI);

                //Have Result of method call to invoker
                bool status = false;

                try
                {
                    //Provide Method for setup for machine-wide accessor
                    //Optimizations
                    BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
                    // TypeFilterLevel.Full lets object references and delegates be deserialized on
                    // this channel. The events below need that, because each handler passed to _im
                    // is a delegate to this service. Clients also pass callback URLs that the
                    // service then activates.
                    serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
                    BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();

                    //Create Hash table
                    Hashtable properties = new Hashtable();
                    // portName is the IPC pipe name clients connect to. name is the key
                    // CloseRegistrationPipe later passes to ChannelServices.GetChannel, so both
                    // must stay in step with _channelName.
                    properties["portName"] = ChannelURI;
                    // Assign unique channel name
                    properties["name"] = ChannelName;

                    // SID Processor handles the string name of the world sid
                    // different lang packs have different names for the world SID
                    properties["authorizedGroup"] = SIDProcessor.NameOfWorldSid;

                    //Create IPC Channel
                    IpcChannel ipc = new IpcChannel(properties, clientProvider, serverProvider);

                    // On the following RegisterChannel call, ensureSecurity is true unless the
                    // Mono.Runtime type is present, so on the .NET Framework the channel is
                    // registered with security enabled. authorizedGroup takes the localized
                    // account name of the world SID, because that name differs between language
                    // packs.
                    DebugOutput.WriteLine(
                        "Service: ActivateChannel - Named used for authorizedGroup: " +
                        SIDProcessor.NameOfWorldSid,
                        DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION);

                    // Register the channel
                    ChannelServices.RegisterChannel(ipc, Type.GetType("Mono.Runtime") == null);

                    // The singleton mode gives one server instance for all clients. That instance
                    // is then fetched back through the channel's own URL, so the service and its
                    // clients share the same object. If GetUrlsForUri returns an empty array,
                    // indexing [0] throws. The throw is caught below, and status stays false.
                    DebugOutput.WriteLine("Service: ActivateChannel - Channel was registered successfully",
                        DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION);

                    //I used this registration method because I can determine
                    //the qualified Addr(Scope).
                    RemotingConfiguration.RegisterWellKnownServiceType(
                        typeof(ServiceCommunicationObjects.InitializationMessage),
                        ObjectURI,
                        WellKnownObjectMode.Singleton);

                    //Find channel and grab Client URLs that are accessible
                    string[] UrlsOnChannel = ipc.GetUrlsForUri(ObjectURI);

                    //If we found the channel we will have some urls...
                    if ((UrlsOnChannel != null) && (UrlsOnChannel[0] != null))
                    {
                        //Start First Wall
                        _im = (ServiceCommunicationObjects.InitializationMessage)
                            Activator.GetObject(
                            typeof(ServiceCommunicationObjects.InitializationMessage),
                            UrlsOnChannel[0]);
                        // Subscribing through the proxy attaches the handlers to the singleton
                        // that clients call. The delegates target this service instance, which
                        // crosses the channel by reference because ServiceBase derives from
                        // Component and so from MarshalByRefObject.
                        _im.OnFirstRegisterEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.OnFirstRegisterDelegate(
                            Im_OnFirstRegisterEvent);

                        _im.OnUnregisterEvent +=
                           new ServiceCommunicationObjects.InitializationMessage.OnFirstRegisterDelegate(
                           Im_OnUnregisterEvent);

                        _im.ReturnDeviceListEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.ReturnDeviceListDelegate(
                            Im_ReturnDeviceListEvent);

                        _im.DeviceCommunicationCallbackEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.DeviceCommunicationCallback(
                            Im_DeviceCommunicationCallbackEvent);

                        _im.HttpGetRequestEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.HttpGetRequestDelegate(
                            Im_HttpGetRequestEvent);
                        _im.HttpMultipleGetRequestsEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.HttpMultipleGetRequestsDelegate(
                            Im_HttpMultipleGetRequestsEvent);
                        _im.HttpPutRequestEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.HttpPutRequestDelegate(
                            Im_HttpPutRequestEvent);
                        _im.HttpPostRequestEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.HttpPostRequestDelegate(
                            Im_HttpPostRequestEvent);
                        _im.HttpDeleteRequestEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.HttpDeleteRequestDelegate(
                            Im_HttpDeleteRequestEvent);

                        //Add to Listening resource - This is for joining events (ServiceObjects)
                        //(stateEvent is in Channel File)
                        _im.ClientForcedEnumerationEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.ClientForcedEnumeration(
                            Im_ClientForcedEnumerationEvent);

                        //This is for Device Event Registration
                        _im.ClientRegisterForEventsEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.ClientRegisterForEvents(
                            Im_ClientRegisterForEventsEvent);

                        _im.ClientUpdateEventsForDeviceEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.ClientUpdateEventsForDevice(
                            Im_ClientUpdateEventsForDeviceEvent);

                        _im.ClientUnregisterForEventsEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.ClientUnregisterForEvents(
                            Im_ClientUnregisterForEventsEvent);

                        _im.ClientRegisterForConnectionChangeEventsEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.ClientRegisterForConnectionChangeEvents(
                            Im_ClientRegisterForConnectionChangeEventsEvent);

                        _im.ClientUnregisterForConnectionChangeEventsEvent +=
                            new ServiceCommunicationObjects.InitializationMessage.ClientUnregisterForConnectionChangeEvents(
                            Im_ClientUnregisterForConnectionChangeEventsEvent);


                        //Addr is not null
                        status = true;

                        //Full registration
                        DebugOutput.WriteLine("Service: ActivateChannel - All events have been registred for successfully, finished initialization",
                            DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION);

                    }
                }
                catch (Exception ex)
                {
                    DebugOutput.WriteLine("Service: ActivateChannel - Failure to start Channel!",
                        DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION);
                    HPDebug.DebugOutput.WriteLine("Service: ActivateChannel ({0}) - {1}",
                        DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION,
                        ex.GetType().ToString(),
                        ex.Message);
                }

                HPDebug.DebugOutput.WriteLine("Exiting ActivateChannel method in service.",
                    DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION);
                return status;
            }

            /// <summary>
            /// Shuts down the registration pipe if open
            /// This is shared between the login portion of the object, and the
            /// Teardown method.
            /// </summary>
            private bool CloseRegistrationPipe()
            {
                HPDebug.DebugOutput.WriteLine("Entering CloseRegistrationPipe method in Service.",
                    DebugLevels.DEBUG_SERVICE_REGISTERPIPE);

                //Check to see if we are running..
                if (_pipeStarted)
                {
                    // The channel is found by the name given at registration. Clearing
                    // _pipeStarted makes a second call a no-op.
                    IChannel chan = ChannelServices.GetChannel(_channelName);
                    ChannelServices.UnregisterChannel(chan);
                    _pipeStarted = false;
                }

                HPDebug.DebugOutput.WriteLine("Exiting CloseRegistrationPipe method in Service.",
                    DebugLevels.DEBUG_SERVICE_REGISTERPIPE);
                return true;
            }


            //This events are used to literally kick or change the normal
            //State processing of this service

            private void Im_ClientForcedEnumerationEvent()
            {
                //Forcing a device enumeration before sending back the devices...  This
                //only needs to be deployed at Full start up, no other time.. otherwise
                //just use SyncdDevices
                ThreadPool.QueueUserWorkItem(DoDeviceEnumeration);
            }

            private void Im_ReturnDeviceListEvent(ref ArrayList ListOfDevices, ref bool ReturnValue)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_ReturnDeviceListEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_RETURNDEVICELIST);

                // DeviceEnumeration takes and releases the device writer lock itself, so it runs
                // before the reader lock is taken. It must never be moved inside the reader-lock
                // block. The writer request from the same thread would then wait until the writer
                // timeout and throw ApplicationException, and that exception is logged here as a
                // reader timeout. An exception that DeviceEnumeration rethrows goes straight back
                // to the remoting caller.
                try
                {
                    //Refresh the device list before returning it
                    DeviceEnumeration();

                    //Bring in our tempList Array
                    _deviceRWL.AcquireReaderLock(_readerTimeOut);
                    try
                    {
                        //Make sure we have a valid collection
                        if (SyncdDevices != null)
                        {
                            DebugOutput.WriteLine("Service: Im_ReturnDeviceListEvent - List of SyncdDevices isn't null, populating return structure",
                                DebugLevels.DEBUG_SERVICE_RETURNDEVICELIST);

                            //make sure this is set to null, because we don't want
                            //to have any of the previous goodies an excessive number items
                            //to come back to the user
                            if ((ListOfDevices == null) || (ListOfDevices.Count == 0))
                            {
                                DebugOutput.WriteLine("Service: Im_ReturnDeviceListEvent - Populating list with the following count of devices: " + SyncdDevices.Count.ToString(),
                                    DebugLevels.DEBUG_SERVICE_RETURNDEVICELIST);

                                // Only a null or empty incoming list is filled. A caller that
                                // passes a non-empty list gets ReturnValue false and its list
                                // unchanged.
                                ListOfDevices = null;
                                ListOfDevices = new ArrayList();

                                //Iterate through list and add the structure info
                                //This really doesn't tell the service object what they need.  Just simple
                                //strings for Names and things is all they usually want anyways...
                                foreach (IHPDevice device in SyncdDevices.Values)
                                {
                                    ListOfDevices.Add(device.InternalPrinterStruct);
                                }

                                //Indicate success
                                ReturnValue = true;
                            }
                            else
                            {
                                DebugOutput.WriteLine("Service: Im_ReturnDeviceListEvent - Something is wrong caller gave us data, returning fail",
                                    DebugLevels.DEBUG_SERVICE_RETURNDEVICELIST);

                                ReturnValue = false;
                            }
                        }
                        //Devices are Null, we should return false
                        else
                        {
                            DebugOutput.WriteLine("Service: Im_ReturnDeviceListEvent - Devices do not exist passing fail back to caller",
                                DebugLevels.DEBUG_SERVICE_RETURNDEVICELIST);
                            ReturnValue = false;
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsReaderLockHeld)
                        {
                            _deviceRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    // On a reader-lock timeout ReturnValue is left as the caller passed it.
                    HPDebug.DebugOutput.WriteLine("Service - Im_ReturnDeviceListEvent: Device reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_RETURNDEVICELIST);
                }

                HPDebug.DebugOutput.WriteLine("Exiting Im_ReturnDeviceListEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_RETURNDEVICELIST);
            }

            /// <summary>
            /// Registration for connection events takes the client writer lock, so it cannot
            /// interleave with Registered_DeviceConnectionChangeEvent. That method reads the same
            /// registration flag under the reader lock. An unknown ClientGUID is ignored.
            /// </summary>
            private void Im_ClientRegisterForConnectionChangeEventsEvent(string ClientGUID)
            {                
                try
                {
                    //Bring in our tempList Array
                    _clientRWL.AcquireWriterLock(_writerTimeOut);
                    try
                    {
                        if (SyncdClients.ContainsKey(ClientGUID))
                        {
                            ClientInfo Client = (ClientInfo)SyncdClients[ClientGUID];

                            if (!Client.IsRegisteredForConnectionEvents)
                            {
                                //Do the registration
                                Client.RegisterForConnectionEvents();
                            }
                        }
                    }
                    finally
                    {
                        if (_clientRWL.IsWriterLockHeld)
                        {
                            _clientRWL.ReleaseWriterLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine("Service - Im_ClientRegisterForConnectionChangeEventsEvent: Client writer lock timed out.",
                        DebugLevels.DEBUG_SERVICE_RETURNDEVICELIST);
                }
            }            

            private void Im_DeviceCommunicationCallbackEvent(string DeviceGuid,
                HPServiceCommunicator.DeviceRequest Request,
                ref HPServiceCommunicator.DeviceResponse devResponse,
                ref bool receivedResponse)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_DeviceCommunicationCallbackEvent method in Service.",
                       DebugLevels.DEBUG_SERVICE_DEVICECOMM);

                HPDebug.DebugOutput.WriteLine(
                    "Service - Im_DeviceCommunicationCallbackEvent - Requesting communication with the following device: " + DeviceGuid,
                    DebugLevels.DEBUG_SERVICE_DEVICECOMM);

                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireReaderLock(_readerTimeOut);

                    //default
                    receivedResponse = false;

                    // receivedResponse is only reset once the reader lock is held. On a lock
                    // timeout the caller's incoming value comes back unchanged.
                    try
                    {
                        //Find the device
                        IHPDevice Device = (IHPDevice)SyncdDevices[DeviceGuid];

                        // The Hashtable indexer returns null for a missing key, so an unknown
                        // DeviceGuid leaves devResponse as the caller passed it and
                        // receivedResponse false.
                        if (Device != null)
                        {
                            HPDebug.DebugOutput.WriteLine("Service - Im_DeviceCommunicationCallbackEvent - Found the Device for communication",
                                DebugLevels.DEBUG_SERVICE_DEVICECOMM);

                            //Get request and return
                            devResponse = Device.GetRequest(Request);

                            //A response object means the request went through
                            if ((object)devResponse != null)
                            {
                                // devResponse is cast to object so the null test is a reference
                                // check. It does not go through any == operator DeviceResponse
                                // might define.
                                receivedResponse = true;
                            }
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsReaderLockHeld)
                        {
                            _deviceRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine("Service - Im_DeviceCommunicationCallbackEvent: Device reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_DEVICECOMM);
                }

                HPDebug.DebugOutput.WriteLine("Exiting Im_DeviceCommunicationCallbackEvent method in Service.",
                       DebugLevels.DEBUG_SERVICE_DEVICECOMM);
            }

            /// <summary>
            /// This notification should be received when device connection state changes
            /// such as online or offline
            /// 
            /// </summary>
            /// <param name="Guid"></param>
            private void Registered_DeviceConnectionChangeEvent(string Guid,
                HPServiceCommunicator.ServiceCommunicator.ConnectionState connectionState)
            {
                HPDebug.DebugOutput.WriteLine("SERVICE: Registered_DeviceConnectionChangeEvent :: Entering Method.",
                    DebugLevels.DEBUG_SERVICE_EVENTKICKS);

                // Holds the client reader lock, plus lock(SyncdClients) for the enumeration.
                // Additions and removals of clients use only lock(SyncdClients), so _clientRWL
                // orders only the connection-event handlers among themselves.
                try
                {
                    //Bring in our Synced Clients collection
                    _clientRWL.AcquireReaderLock(_readerTimeOut);

                    try
                    {
                        //For each connected client do our service event kick
                        lock (SyncdClients)
                        {
                            foreach (ClientInfo client in SyncdClients.Values)
                            {
                                // We only want to send devices that the client is
                                // interested in.
                                if (client.IsRegisteredForConnectionEvents)
                                {
                                    // A new list is built for each client, so every queued work
                                    // item owns its own payload. The order is the device GUID
                                    // first, then the connection state.
                                    ArrayList guidAndStatus = new ArrayList();
                                    guidAndStatus.Add(Guid);
                                    guidAndStatus.Add(connectionState);

                                    // The callback to each client runs on the thread pool, so one
                                    // slow or unreachable client does not hold up this device's
                                    // event or the other clients.
                                    ThreadPool.QueueUserWorkItem(client.ConnectionChangeKickToClient, guidAndStatus);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (_clientRWL.IsReaderLockHeld)
                        {
                            _clientRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine("Service - Registered_DeviceConnectionChangeEvent: Client reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_CHANNELACTIVATION);
                }

                HPDebug.DebugOutput.WriteLine("SERVICE: Registered_DeviceConnectionChangeEvent :: Exiting Method.",
                    DebugLevels.DEBUG_SERVICE_EVENTKICKS);
            }

            /// <summary>
            /// ClientGUID must be tracked. For an unknown GUID the indexer returns null, and the
            /// NullReferenceException that follows is not caught here. It reaches the remoting
            /// caller.
            /// </summary>
            private void Im_ClientUnregisterForConnectionChangeEventsEvent(string ClientGUID)
            {
                //Bring in our Synced Clients collection
                try
                {
                    _clientRWL.AcquireWriterLock(_writerTimeOut);
                    try
                    {
                        ClientInfo Client = (ClientInfo)SyncdClients[ClientGUID];

                        if (Client.IsRegisteredForConnectionEvents)
                        {
                            Client.UnregisterForConnectionEvents();                           
                        }
                    }
                    finally
                    {
                        if (_clientRWL.IsWriterLockHeld)
                        {
                            _clientRWL.ReleaseWriterLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine("Service - Im_ClientUnregisterForConnectionChangeEventsEvent: Client writer lock timed out.",
                        DebugLevels.DEBUG_SERVICE_ONUNREGISTER);
                }
            }

            //Start out new SDK management..  This is the main channel when we register
            private void Im_OnFirstRegisterEvent(string Guid, string URL)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_OnFirstRegisterEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONFIRSTREGISTER);

                //Create temporary client callback interface
                ServiceCommunicationObjects.ClientCallBackClass ccb =
                    (ServiceCommunicationObjects.ClientCallBackClass)Activator.GetObject(
                    typeof(ServiceCommunicationObjects.ClientCallBackClass),
                    URL);

                //Confirm that we connected to the type and test connection
                ccb.ConfirmWithClient();

                //Create ClientInfo Class
                ClientInfo client = CreateClient(Guid, URL, ccb);
                // ConfirmWithClient runs before the client is tracked. A client whose callback URL
                // cannot be reached throws back to the remoting caller and is never added. A
                // second registration with a GUID already tracked is logged and dropped, and the
                // first ClientInfo stays.
                AddClientToTrackingList(client);

                HPDebug.DebugOutput.WriteLine("Exiting Im_OnFirstRegisterEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONFIRSTREGISTER);
            }

            /// <summary>
            /// Called when a client is requesting to unregister from receiving notifications from the Service.
            /// </summary>
            /// <param name="Guid">a string indicating the unqiue id of the client</param>
            /// <param name="URL">a string indicating the URI of the client</param>
            private void Im_OnUnregisterEvent(string Guid, string URL)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_OnUnRegisterEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONUNREGISTER);

                RemoveClientFromTrackingList(Guid);

                HPDebug.DebugOutput.WriteLine("Exiting Im_OnUnRegisterEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_ONUNREGISTER);
            }

            /// <summary>
            /// Registers the device's event listener first, then records the event types on the
            /// client. If the client GUID is not tracked, registered comes back false, but the
            /// device listener registered above is not undone here. registered is left as passed in
            /// when the device is unknown or the lock times out.
            /// </summary>
            private void Im_ClientRegisterForEventsEvent(string DeviceGUID, string ClientGUID,
                HPServiceCommunicator.ServiceCommunicator.EventTypes[] types, ref bool registered)
            {
                //Borrow an abstract reader lock
                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireReaderLock(_readerTimeOut);

                    try
                    {
                        HPDebug.DebugOutput.WriteLine("Entering Im_ClientRegisterForEventsEvent method in Service.",
                            DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_REGISTER);

                        HPDebug.DebugOutput.WriteLine(
                            "Service - Im_ClientRegisterForEventsEvent - Requesting event Registration with the following device: " + DeviceGUID,
                            DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_REGISTER);

                        //Verify that this client exists
                        if (SyncdDevices.ContainsKey(DeviceGUID))
                        {
                            //Find the device and call the register event listener method
                            IHPDevice device = SyncdDevices[DeviceGUID] as IHPDevice;

                            //Make sure we have a valid device
                            if (device != null)
                            {
                                HPDebug.DebugOutput.WriteLine("Service - Im_ClientRegisterForEventsEvent - Found the Device for event registration",
                                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_REGISTER);

                                //Register the device
                                registered = device.RegisterEventListener();

                                // SyncdClients is read here under the device reader lock only.
                                // Neither _clientRWL nor lock(SyncdClients) is taken.
                                if (registered)
                                {
                                    //Register this client specifically
                                    if (SyncdClients.ContainsKey(ClientGUID))
                                    {
                                        //Extract client info and call registration process
                                        ClientInfo client = (ClientInfo)SyncdClients[ClientGUID];

                                        // Call registration
                                        client.RegisterDeviceEvents(DeviceGUID, types);
                                    }
                                    else
                                    {
                                        //We aren't registered because our client is not registered
                                        registered = false;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsReaderLockHeld)
                        {
                            _deviceRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine("Service - Im_ClientRegisterForEventsEvent: Device reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_REGISTER);
                }

                HPDebug.DebugOutput.WriteLine("Exiting Im_ClientRegisterForEventsEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_REGISTER);
            }

            /// <summary>
            /// Updates the event types a tracked client wants from a tracked device. When
            /// UpdateRegisteredDeviceEvents returns false, the client is unregistered from that
            /// device as well. Registered is left as passed in when either GUID is unknown.
            /// </summary>
            private void Im_ClientUpdateEventsForDeviceEvent(string DeviceGUID, string ClientGUID,
                HPServiceCommunicator.ServiceCommunicator.EventTypes[] types,
                bool remove, ref bool Registered)
            {
                //Borrow an abstract reader lock
                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireReaderLock(_readerTimeOut);

                    try
                    {
                        HPDebug.DebugOutput.WriteLine("Entering Im_ClientUpdateEventsForDeviceEvent method in Service.",
                            DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UPDATE);

                        HPDebug.DebugOutput.WriteLine(
                            "Service - Im_ClientUpdateEventsForDeviceEvent - Requesting event updates to the following device: " + DeviceGUID,
                            DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UPDATE);

                        //Verify that the device is known and the client is as well
                        if (SyncdDevices.ContainsKey(DeviceGUID) &&
                            SyncdClients.ContainsKey(ClientGUID))
                        {
                            ClientInfo client = (ClientInfo)SyncdClients[ClientGUID];

                            // send the device event update
                            Registered = client.UpdateRegisteredDeviceEvents(DeviceGUID, types, remove);

                            // The reader lock is released just before the unregister call because
                            // that call asks for the writer lock on _deviceRWL. A ReaderWriterLock
                            // cannot grant the writer lock to a thread that still holds a reader
                            // lock. The finally below checks IsReaderLockHeld, so the lock is not
                            // released a second time. The device may leave SyncdDevices between
                            // these two steps; the unregister handler checks ContainsKey again
                            // under its own lock.
                            if (!Registered)
                            {
                                // there are no clients registered for device events
                                // so unregister from the device as well.
                                _deviceRWL.ReleaseReaderLock();
                                Im_ClientUnregisterForEventsEvent(DeviceGUID, ClientGUID, ref Registered);
                            }
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsReaderLockHeld)
                        {
                            _deviceRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine("Service - Im_ClientUpdateEventsForDeviceEvent: Device reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UPDATE);
                }

                HPDebug.DebugOutput.WriteLine("Exiting Im_ClientUpdateEventsForDeviceEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UPDATE);
            }

            /// <summary>
            /// Removes the client's event registration for a device. The device's own listener is
            /// only unregistered when no tracked client still wants that device's events.
            /// unregistered is left as passed in when the device or client is unknown, or the
            /// writer lock times out.
            /// </summary>
            private void Im_ClientUnregisterForEventsEvent(string DeviceGUID, string ClientGUID, ref bool unregistered)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_ClientUnregisterForEventsEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                HPDebug.DebugOutput.WriteLine(
                    "Service - Im_ClientUnregisterForEventsEvent - Requesting event UnRegistration with the following device: " + DeviceGUID,
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                // This handler takes the writer lock, so it must be entered without a reader lock
                // on _deviceRWL held by this thread.
                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireWriterLock(_writerTimeOut);

                    try
                    {
                        //Verify that this client exists
                        if (SyncdDevices.ContainsKey(DeviceGUID))
                        {
                            //Find the device and call the register event listener method
                            IHPDevice device = SyncdDevices[DeviceGUID] as IHPDevice;

                            //Make sure we have a valid device
                            if (device != null)
                            {
                                HPDebug.DebugOutput.WriteLine("Service - Im_ClientUnregisterForEventsEvent - Found the Device for event unregistration",
                                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                                //Register this client specifically
                                if (SyncdClients.ContainsKey(ClientGUID))
                                {
                                    //Extract client info and call registration process
                                    ClientInfo client = (ClientInfo)SyncdClients[ClientGUID];

                                    // Call registration
                                    client.UnregisterDeviceEvents(DeviceGUID);

                                    //Let's determine if there is any other ClientInfo structures requesting events for
                                    //this device.. if so leave it alone
                                    bool someoneStillRegistered = false;
                                    // Enumerating SyncdClients is not thread-safe even through the
                                    // synchronized wrapper. The scan runs inside
                                    // lock(SyncdClients), like the other client loops.
                                    lock (SyncdClients)
                                    {
                                        foreach (ClientInfo ci in SyncdClients.Values)
                                        {
                                            if (ci.IsDeviceRegisteredForEvents(DeviceGUID))
                                            {
                                                //someone else is registered we don't want to unregister yet
                                                someoneStillRegistered = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (!someoneStillRegistered)
                                    {
                                        //We can unregister the device, nobody else is interested in these events..
                                        HPDebug.DebugOutput.WriteLine("Service - Im_ClientUnregisterForEventsEvent - No more clients registered with this device: {0}, unregistering subscription with device",
                                            DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER, DeviceGUID);

                                        unregistered = device.UnregisterEventListener();
                                    }
                                    else
                                    {
                                        HPDebug.DebugOutput.WriteLine("Service - Im_ClientUnregisterForEventsEvent - More clients are registered with this device: {0}. Not unregistering subscription with device at this point",
                                           DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER, DeviceGUID);

                                        // Another client still needs the device's events. The
                                        // subscription is kept, and the caller is told this
                                        // client's unregistration succeeded.
                                        unregistered = true;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        if(_deviceRWL.IsWriterLockHeld)
                        {
                            _deviceRWL.ReleaseWriterLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service - Im_ClientUnregisterForEventsEvent: Device writer lock timed out.",
                        DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                }
            }

            private void Im_HttpDeleteRequestEvent(string DeviceGuid, HPServiceCommunicator.DeviceRequest Request,
                ref HPServiceCommunicator.DeviceResponse Response, ref bool Success)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_HttpDeleteRequestEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                HPDebug.DebugOutput.WriteLine(
                    "Service - Im_HttpDeleteRequestEvent - Requesting communication with the following device: " + DeviceGuid,
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                //set default
                Success = false;

                // Success is set false before the lock is taken, so a lock timeout or an unknown
                // device reports failure. Response is left as passed in.
                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireReaderLock(_readerTimeOut);

                    try
                    {
                        //Verify that this client exists
                        if (SyncdDevices.ContainsKey(DeviceGuid))
                        {
                            //Find the device and call the HttpDeleteRequest method
                            IHPDevice device = SyncdDevices[DeviceGuid] as IHPDevice;

                            //Make sure we have a valid device
                            if (device != null)
                            {
                                HPDebug.DebugOutput.WriteLine("Service - Im_HttpDeleteRequestEvent - Found the Device for communication",
                                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                                //Get request and return
                                Response = device.DeleteRequest(Request);

                                // The object cast makes this a reference null test that does not
                                // use any == operator on DeviceResponse.
                                if ((object)Response != null)
                                {
                                    Success = true;
                                }
                            }
                        }
                        else
                        {
                            HPDebug.DebugOutput.WriteLine(
                                "Service - Im_HttpDeleteRequestEvent - Found NOT the Device for communication, returning failure",
                                DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsReaderLockHeld)
                        {
                            _deviceRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service - Im_HttpDeleteRequestEvent: Device reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                }


                HPDebug.DebugOutput.WriteLine("Exiting Im_HttpDeleteRequestEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
            }

            private void Im_HttpPostRequestEvent(string DeviceGuid, HPServiceCommunicator.DeviceRequest Request,
                ref HPServiceCommunicator.DeviceResponse Response, ref bool Success)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_HttpPostRequestEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                HPDebug.DebugOutput.WriteLine(
                    "Service - Im_HttpPostRequestEvent - Requesting communication with the following device: " + DeviceGuid,
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                // Same contract as the delete handler: false on a timeout or an unknown device,
                // true only when PostRequest returns an object.
                Success = false;

                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireReaderLock(_readerTimeOut);

                    try
                    {
                        //Verify that this client exists
                        if (SyncdDevices.ContainsKey(DeviceGuid))
                        {
                            //Find the device and call the HttpPostRequest method
                            IHPDevice device = SyncdDevices[DeviceGuid] as IHPDevice;

                            //Make sure we have a valid device
                            if (device != null)
                            {
                                HPDebug.DebugOutput.WriteLine("Service - Im_HttpPostRequestEvent - Found the Device for communication",
                                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                                //Get request and return
                                Response = device.PostRequest(Request);

                                if ((object)Response != null)
                                {
                                    Success = true;
                                }
                            }
                        }
                        else
                        {
                            HPDebug.DebugOutput.WriteLine(
                                "Service - Im_HttpPostRequestEvent - Found NOT the Device for communication, returning failure",
                                DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                        }
                    }
                    finally
                    {
                        if(_deviceRWL.IsReaderLockHeld)
                        {
                            _deviceRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service - Im_HttpPostRequestEvent: Device reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                }


                HPDebug.DebugOutput.WriteLine("Exiting Im_HttpPostRequestEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
            }

            private void Im_HttpPutRequestEvent(string DeviceGuid, HPServiceCommunicator.DeviceRequest Request,
                ref HPServiceCommunicator.DeviceResponse Response, ref bool Success)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_HttpPutRequestEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                HPDebug.DebugOutput.WriteLine(
                    "Service - Im_HttpPutRequestEvent - Requesting communication with the following device: " + DeviceGuid,
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                // Same contract as the delete handler: false on a timeout or an unknown device,
                // true only when PutRequest returns an object.
                Success = false;

                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireReaderLock(_readerTimeOut);

                    try
                    {
                        //Verify that this client exists
                        if (SyncdDevices.ContainsKey(DeviceGuid))
                        {
                            //Find the device and call the HttpPutRequest method
                            IHPDevice device = SyncdDevices[DeviceGuid] as IHPDevice;

                            //Make sure we have a valid device
                            if (device != null)
                            {
                                HPDebug.DebugOutput.WriteLine("Service - Im_HttpPutRequestEvent - Found the Device for communication",
                                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                                //Get request and return
                                Response = device.PutRequest(Request);

                                if ((object)Response != null)
                                {
                                    Success = true;
                                }
                            }
                        }
                        else
                        {
                            HPDebug.DebugOutput.WriteLine(
                                "Service - Im_HttpPutRequestEvent - Found NOT the Device for communication, returning failure",
                                DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                        }
                    }
                    finally
                    {
                        if(_deviceRWL.IsReaderLockHeld)
                        {
                            _deviceRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service - Im_HttpPutRequestEvent: Device reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                }

                HPDebug.DebugOutput.WriteLine("Exiting Im_HttpPutRequestEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
            }

            private void Im_HttpMultipleGetRequestsEvent(string DeviceGuid, ArrayList Requests,
                ref ArrayList Response, ref bool Success)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_HttpMultipleGetRequestsEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                HPDebug.DebugOutput.WriteLine(
                    "Service - Im_HttpMultipleGetRequestsEvent - Requesting communication with the following device: " + DeviceGuid,
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                Success = false;

                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireReaderLock(_readerTimeOut);

                    try
                    {
                        //Verify that this client exists
                        if (SyncdDevices.ContainsKey(DeviceGuid))
                        {
                            //Find the device and call the MultipleGetRequest method
                            IHPDevice device = SyncdDevices[DeviceGuid] as IHPDevice;

                            //Make sure we have a valid device
                            if (device != null)
                            {
                                HPDebug.DebugOutput.WriteLine("Service - Im_HttpMultipleGetRequestsEvent - Found the Device for communication",
                                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                                //Get request and return
                                Response = device.MultipleGetRequest(Requests);

                                // An ArrayList result needs no cast. A non-null list, even an
                                // empty one, counts as success.
                                if (Response != null)
                                {
                                    Success = true;
                                }
                            }
                        }
                        else
                        {
                            HPDebug.DebugOutput.WriteLine(
                                "Service - Im_HttpMultipleGetRequestsEvent - Found NOT the Device for communication, returning failure",
                                DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsReaderLockHeld)
                        {
                            _deviceRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service - Im_HttpMultipleGetRequestsEvent: Device reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                }

                HPDebug.DebugOutput.WriteLine("Exiting Im_HttpMultipleGetRequestsEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
            }

            private void Im_HttpGetRequestEvent(string DeviceGuid, HPServiceCommunicator.DeviceRequest Request,
                ref HPServiceCommunicator.DeviceResponse Response, ref bool Success)
            {
                HPDebug.DebugOutput.WriteLine("Entering Im_HttpGetRequestEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                HPDebug.DebugOutput.WriteLine(
                    "Service - Im_HttpGetRequestEvent - Requesting communication with the following device: " + DeviceGuid,
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                Success = false;

                try
                {
                    //Bring in our tempList Array
                    _deviceRWL.AcquireReaderLock(_readerTimeOut);

                    try
                    {
                        //Verify that this client exists
                        if (SyncdDevices.ContainsKey(DeviceGuid))
                        {
                            //Find the device and call the HttpGet method
                            IHPDevice device = SyncdDevices[DeviceGuid] as IHPDevice;

                            //Make sure we have a valid device
                            if (device != null)
                            {
                                HPDebug.DebugOutput.WriteLine("Service - Im_HttpGetRequestEvent - Found the Device for communication",
                                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);

                                //Get request and return
                                Response = device.GetRequest(Request);

                                // Same contract as the other request handlers. Unlike
                                // Im_DeviceCommunicationCallbackEvent, Success is reset before the
                                // lock, so a timeout reports false.
                                if ((object)Response != null)
                                {
                                    Success = true;
                                }
                            }
                        }
                        else
                        {
                            HPDebug.DebugOutput.WriteLine(
                                "Service - Im_HttpGetRequestEvent - Found NOT the Device for communication, returning failure",
                                DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                        }
                    }
                    finally
                    {
                        if (_deviceRWL.IsReaderLockHeld)
                        {
                            _deviceRWL.ReleaseReaderLock();
                        }
                    }
                }
                catch (ApplicationException)
                {
                    HPDebug.DebugOutput.WriteLine(
                        "Service - Im_HttpGetRequestEvent: Device reader lock timed out.",
                        DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
                }

                HPDebug.DebugOutput.WriteLine("Exiting Im_HttpGetRequestEvent method in Service.",
                    DebugLevels.DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER);
            }

        #endregion
    }
}
