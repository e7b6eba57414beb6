/*
 * Sorts trace messages into numeric levels, passed as the second argument of
 * DebugOutput.WriteLine: 1 for unhandled exceptions, 2 for the service lifecycle and remoting
 * setup, 3 for device enumeration, device events and LEDM traffic, and 5 for single service
 * events. Many names share one value, so raising the setting turns on a whole group at once; a
 * DebugLevel of 2, for example, admits levels 1 and 2 but not 3 or 5.
 */
namespace CyvoNex
{
    /// <summary>
    /// Trace levels of the service's DebugOutput lines: a line is written when its
    /// level is within the DebugLevel setting.
    /// </summary>
    public static class DebugLevels
    {
        /// <summary>
        /// The lowest level, so unhandled exceptions are traced at any DebugLevel of 1 or more.
        /// </summary>
        public const int DEBUG_UNHANDLED_EXCEPTION_EVENT = 1;

        public const int DEBUG_SERVICE_ONSTART = 2;
        public const int DEBUG_SERVICE_ONSTOP = 2;
        public const int DEBUG_SERVICE_ONPAUSE = 2;
        public const int DEBUG_SERVICE_ONCONTINUE = 2;
        public const int DEBUG_SERVICE_ONSHUTDOWN = 2;
        public const int DEBUG_SERVICE_ONSESSION = 2;
        public const int DEBUG_SERVICE_ONCUSTOMCOMMAND = 2;
        public const int DEBUG_SERVICE_CONSTRUCTOR = 2;
        public const int DEBUG_SERVICE_CHANNELACTIVATION = 2;
        public const int DEBUG_SERVICE_PIPEACTIVATION = 2;
        public const int DEBUG_SERVICE_REGISTERPIPE = 2;

        /// <summary>
        /// Level 3 also covers LedmDevCommonFiles, which InterruptEventPoller uses for every line
        /// it writes, so its tracing shows only from a DebugLevel of 3 up.
        /// </summary>
        public const int DEBUG_SERVICE_ONDEVICEENUM = 3;
        public const int DEBUG_SERVICE_DEVLISTUPDATE = 3;
        public const int DEBUG_SERVICE_DETERMINEEMUL = 3;
        public const int DEBUG_SERVICE_ONFIRSTREGISTER = 3;
        public const int DEBUG_SERVICE_ONUNREGISTER = 3;
        public const int DEBUG_SERVICE_ONCLIENTDEVICE = 3;
        public const int DEBUG_SERVICE_RETURNDEVICELIST = 3;
        public const int DEBUG_SERVICE_DEVICECOMM = 3;
        public const int DEBUG_SERVICE_DEVICE_EVENT_REGISTER = 3;
        public const int DEBUG_SERVICE_DEVICE_EVENT_UNREGISTER = 3;
        public const int DEBUG_SERVICE_DEVICE_EVENT_UPDATE = 3;
        public const int DEBUG_SERVICE_EVENTKICKS = 3;
        public const int DEBUG_EVENT_KICKS = 3;
        public const int DEBUG_LEDM_SERVICE = 3;
        public const int LedmDevCommonFiles = 3;

        /// <summary>
        /// The highest level here: these lines need a DebugLevel of 5 or more.
        /// </summary>
        public const int DEBUG_SERVICE_EVENT = 5;
    }
}
