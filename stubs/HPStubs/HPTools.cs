// Stand-in for the maker's HPTools library (Com.HP.App.HPTools): Preferences,
// DebugOutput, OSUtils and the logger, written from CyvoNex's calls only.
using System;
using System.Collections;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Com.HP.App.HPTools
{
    /// <summary>
    /// Application settings, read from the plain settings file CyvoNex.settings
    /// (one "Key Type Value" line per setting). The constructors' arguments override the file.
    /// </summary>
    public class Preferences
    {
        public const string SettingsFileName = "CyvoNex.settings";

        private static Hashtable _values;

        public Preferences(string location)
        {
            _values = ReadSettings(location);
        }

        public Preferences(string location, bool debug)
            : this(location)
        {
            if (!debug)
            {
                _values["DebugLevel"] = 0;
            }
        }

        public Preferences(string location, bool debug, string defaultsDir, string productsDir, string rootDir)
            : this(location, debug)
        {
            _values["DefaultsDirectory"] = defaultsDir;
            _values["ProductsDirectory"] = productsDir;
            _values["RootDirectory"] = rootDir;
        }

        /// <summary>
        /// Returns the value of a setting, or null. With no Preferences constructed
        /// yet, the settings file beside the program is read.
        /// </summary>
        public static object GetValue(string key)
        {
            if (_values == null)
            {
                _values = ReadSettings(Path.GetDirectoryName(typeof(Preferences).Assembly.Location));
            }
            return _values[key];
        }

        private static Hashtable ReadSettings(string location)
        {
            Hashtable values = new Hashtable();
            string file = Path.Combine(location ?? string.Empty, SettingsFileName);

            if (!File.Exists(file))
            {
                return values;
            }

            foreach (string rawLine in File.ReadAllLines(file))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                string[] parts = line.Split(new char[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                string text = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                object value;

                switch (parts[1])
                {
                    case "bool":
                        value = bool.Parse(text);
                        break;
                    case "int":
                        value = int.Parse(text);
                        break;
                    case "IntPtr":
                        value = new IntPtr(long.Parse(text));
                        break;
                    case "string[]":
                        value = text.Split(';');
                        break;
                    default:
                        // Directories are relative to the settings file
                        if (parts[0].EndsWith("Directory") && text.Length > 0 && !Path.IsPathRooted(text))
                        {
                            text = Path.GetFullPath(Path.Combine(location, text));
                        }
                        value = text;
                        break;
                }
                values[parts[0]] = value;
            }

            return values;
        }
    }
}

namespace Com.HP.App.HPTools.HPDebug
{
    /// <summary>
    /// Tracing: writes a line to standard output when its level is within the DebugLevel setting.
    /// </summary>
    public static class DebugOutput
    {
        private static readonly object _lock = new object();

        public static void WriteLine(string format, int level, params object[] args)
        {
            object debugLevel = Preferences.GetValue("DebugLevel");
            if (!(debugLevel is int) || level > (int)debugLevel)
            {
                return;
            }

            string text = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    text = String.Format(format, args);
                }
                catch (FormatException)
                {
                    text = format + " " + String.Join(", ", args);
                }
            }

            lock (_lock)
            {
                Console.Out.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now,
                    System.Threading.Thread.CurrentThread.ManagedThreadId, text);
                Console.Out.Flush();
            }
        }
    }
}

namespace Com.HP.App.HPTools.OSUtils
{
    public class OSUtils
    {
        /// <summary>
        /// Creates the file's folder and gives everyone full access to the file where the OS allows it.
        /// </summary>
        public static void SetEveryoneFullAccessFileSecurity(string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            if (File.Exists(path) && IsWindows())
            {
                FileSecurity security = File.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
        }

        /// <summary>
        /// Creates the directory and gives everyone full access to it where the OS allows it.
        /// </summary>
        public static void SetEveryoneFullAccessDirectorySecurity(string path)
        {
            Directory.CreateDirectory(path);

            if (IsWindows())
            {
                DirectorySecurity security = Directory.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(path, security);
            }
        }

        private static bool IsWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }
    }
}

namespace Com.HP.App.HPTools.LogTools
{
    public interface ILogger
    {
        void Log(string message);
    }

    /// <summary>
    /// Logger handed to the USB streams; writes through DebugOutput when enabled.
    /// </summary>
    public class HPLogger : ILogger
    {
        private bool _enabled;

        public HPLogger(bool enabled)
        {
            _enabled = enabled;
        }

        public void Log(string message)
        {
            if (_enabled)
            {
                HPDebug.DebugOutput.WriteLine(message, 3);
            }
        }
    }
}
