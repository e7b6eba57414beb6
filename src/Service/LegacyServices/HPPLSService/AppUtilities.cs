/*
 * Keeps a small per-port table of adapter properties (IP address, MAC address, host name and an
 * aging stamp) in files under the machine-wide common application data folder, and limits how
 * often the process's working set is trimmed. GetPersistenceDirectory builds the Settings folder
 * path. GetPersistedTable reads one port's file with DataContractSerializer. The SetPersistedValue
 * overloads either write a whole Adapters table or read, change and rewrite one property of its
 * first entry. File errors are logged and swallowed, so callers see an empty string, a null table
 * or simply no write instead of an exception. RefreshMemory shares savedDate under a process-local
 * mutex, so at most one trim runs per ten-second window.
 */
using System;
using System.Runtime.InteropServices;
using Com.HP.App.HPTools.HPDebug;
using HPDebug = Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPTools;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using Com.HP.App.HPTools.OSUtils;
using System.Threading;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Text; 

namespace CyvoNex
{
    /// <summary>
    /// Holds only static members, so its two fields are shared by every caller in the process.
    /// </summary>
    class AppUtilities
    {
        /// <summary>
        /// Time of the last working-set trim, set when the type initialises, so RefreshMemory does
        /// nothing until more than 10 seconds have passed since then; inside RefreshMemory it is
        /// read and written only while _memoryMutex is held.
        /// </summary>
        public static DateTime savedDate = DateTime.Now;
        /// <summary>
        /// An unnamed mutex, so it serialises only threads of this process; it guards the window
        /// check and the savedDate update in RefreshMemory.
        /// </summary>
        private static Mutex _memoryMutex = new Mutex();

        
        /// <summary>
        /// Win32 call that sets the minimum and maximum working set of a process; it is called only
        /// from RefreshMemory and only on Win32NT platforms.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern int SetProcessWorkingSetSize( IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize );

        /// <summary>
        /// Check to see if a property already has been persisted for the port and return the value
        /// stored in the first node of the persisted addresses.
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="adapProperty"></param>
        /// <returns>An empty string if the item doesn't exist in the persisted table,
        /// else it will return the requested element.</returns>
        public static string GetPersistedValue(string portName, AdapterProperty adapProperty)
        {
            // Set default return value
            string retValue = string.Empty;

            // Null when the file is missing, cannot be opened or cannot be deserialised.
            Adapters persistedTable = GetPersistedTable(portName);

            // Only the first Adapter entry is consulted; any further entries in the file are
            // ignored.
            if ((persistedTable != null) && (persistedTable.Adapter.Count > 0))
            {
                // AdapterProperty.Unknown, or any value without a case, leaves retValue empty; a
                // matched property can still come back null, because entries created by
                // SetPersistedValue set only one of the four strings.
                switch (adapProperty)
                {
                    case AdapterProperty.IpAddress:
                        retValue = persistedTable.Adapter[0].IpAddress;
                        break;

                    case AdapterProperty.MacAddress:
                        retValue = persistedTable.Adapter[0].MacAddress;
                        break;

                    case AdapterProperty.HostName:
                        retValue = persistedTable.Adapter[0].HostName;
                        break;
                    
                    case AdapterProperty.AgingStamp:
                        retValue = persistedTable.Adapter[0].AgingStamp;
                        break;                
                }            
            }            
            return retValue;
        }

        /// <summary>
        /// Retrieve the persisted table from the storage file.
        /// </summary>
        /// <param name="portName"></param>
        /// <returns></returns>
        private static Adapters GetPersistedTable(string portName)
        {
            //Create a new serializer that will be used to deserialize the object             
            DataContractSerializer formatter = new DataContractSerializer(typeof(Adapters));

            // Declared outside the try so the finally block can close it whether reading succeeds
            // or throws.
            Stream FILE = null;

            Adapters serializableObject = null;

            try
            {
                StringBuilder filename = GetPersistenceDirectory();

                // A null port uses one shared file; otherwise dots in the port name become
                // underscores, so a dotted IPv4 port such as a.b.c.d gives a name containing
                // a_b_c_d. SetPersistedValue repeats this rule, and the two must stay identical or
                // saved values will not be found.
                if(portName == null)
                {
                    filename.Append(Path.DirectorySeparatorChar + "CyvoNex_Storage.bin");
                }
                else
                {
                    filename.Append(Path.DirectorySeparatorChar + "CyvoNex_" + portName.Replace('.','_') + "_Storage.bin");
                }

                // A missing file is not an error here: the method returns null and nothing is
                // logged.
                if(System.IO.File.Exists(filename.ToString()))
                {
                    // Access rights are adjusted before every open; if that call throws, the
                    // general catch logs it and the file is not read.
                    OSUtils.SetEveryoneFullAccessFileSecurity(filename.ToString());

                    FILE = new FileStream(filename.ToString(), FileMode.Open, FileAccess.Read, FileShare.Read);

                    if ((FILE != null) && FILE.CanRead)
                    {
                        // Reads the whole file as one Adapters object; a malformed file raises
                        // SerializationException, which is logged at level 1 and leaves the result
                        // null.
                        serializableObject = (Adapters)formatter.ReadObject(FILE);
                    }

                }

            }
            catch (SerializationException e)
            {
                HPDebug.DebugOutput.WriteLine("Persistance Deserialization Error: {0}",1,e.Message);
            }
            catch (Exception e)
            {
                HPDebug.DebugOutput.WriteLine("Persistance Error: {0}",1,e.Message);
            }
            finally
            {
                if(FILE !=null)
                    FILE.Close();
            }

            // Null on every failure path, so callers must test for null before touching Adapter.
            return serializableObject;
        }
    
        /// <summary>
        /// Save the adapter table into the persistance storage.  The
        /// reference is for the device connected on the IO port.
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="adaptersToPersist"></param>
        public static void SetPersistedValue(string portName, Adapters adaptersToPersist)
        {
            //Create a new serializer that will be used to serialize the object             
            DataContractSerializer formatter = new DataContractSerializer(typeof(Adapters));
                                                          
            Stream FILE = null;

            try
            {
                StringBuilder filename = GetPersistenceDirectory();
     
                // Same file-name rule as GetPersistedTable, so a table written here is read back
                // for the same port name.
                if(portName == null)
                {
                    filename.Append(Path.DirectorySeparatorChar + "CyvoNex_Storage.bin");
                }
                else
                {
                    filename.Append(Path.DirectorySeparatorChar + "CyvoNex_" + portName.Replace('.','_') + "_Storage.bin");
                }

                // Rights are set on the path first; FileMode.Create then truncates any existing
                // file so the whole table is replaced, and FileShare.None keeps other opens out
                // until the finally block closes the stream.
                OSUtils.SetEveryoneFullAccessFileSecurity(filename.ToString());

                //Create the file
                FILE = new FileStream (filename.ToString(), FileMode.Create, FileAccess.Write, FileShare.None);
                
                //Check to see if the file creation was successfull
                if(FILE != null)
                {
                    //Serialize (save) the object to the file
                    formatter.WriteObject(FILE, adaptersToPersist);
                }// if
                
            }
            catch (SerializationException e1)
            {
                // Serialization and I/O failures are logged and swallowed, so the caller gets no
                // sign that the write failed.
                HPDebug.DebugOutput.WriteLine("Persistance Serialization Error: " +  e1.Message,1);  
            }
            catch (Exception e2)
            {    
                HPDebug.DebugOutput.WriteLine("Persistance Error: " +  e2.Message,1);  
            }
            finally //prepare to close the serializable persistance file
            {
                if(FILE !=null)
                    FILE.Close();
            }

        }

        /// <summary>
        /// Save a property into the persistance storage.
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="adapProperty"></param>
        /// <param name="value"></param>
        public static void SetPersistedValue(string portName, AdapterProperty adapProperty, string value)
        {
            // Read-modify-write: the whole table is loaded, one field of the first entry is
            // changed, and the whole table is written back through the other overload.
            Adapters persistedTable = GetPersistedTable(portName);

            // If the table has a valid persisted node..
            if ((persistedTable != null) && (persistedTable.Adapter.Count > 0))
            {
                switch (adapProperty)
                {
                    case AdapterProperty.IpAddress:
                        persistedTable.Adapter[0].IpAddress = value;
                        break;

                    case AdapterProperty.MacAddress:
                        persistedTable.Adapter[0].MacAddress = value;
                        break;

                    case AdapterProperty.HostName:
                        persistedTable.Adapter[0].HostName = value;
                        break;

                    case AdapterProperty.AgingStamp:
                        persistedTable.Adapter[0].AgingStamp = value;
                        break;
                }            

                // Unknown skips the write, so requesting it changes nothing on disk.
                if(adapProperty != AdapterProperty.Unknown)
                {
                    SetPersistedValue(portName, persistedTable);
                }
            }// if ((persistedTable != null) && (persistedTable.Adapter.Count > 0))
            else if((persistedTable == null) || (persistedTable.Adapter.Count == 0))
            {
                // Reached when there is no file, the file could not be read, or it holds no
                // entries, since this test is the exact complement of the first branch. A fresh
                // table with one Adapter is built, so the other three properties are null
                // afterwards, and an unreadable file is overwritten by it.
                Adapters serializableObject = new Adapters();
                Adapter adapter = new Adapter();

                switch (adapProperty)
                {
                    case AdapterProperty.IpAddress:
                        adapter.IpAddress = value;
                        break;

                    case AdapterProperty.MacAddress:
                        adapter.MacAddress = value;
                        break;

                    case AdapterProperty.HostName:
                        adapter.HostName = value;
                        break;

                    case AdapterProperty.AgingStamp:
                        adapter.AgingStamp = value;
                        break;
                }            

                // As in the first branch, Unknown writes nothing, so a missing or empty file stays
                // as it was.
                if (adapProperty != AdapterProperty.Unknown)
                {
                    serializableObject.Adapter.Add(adapter);

                    SetPersistedValue(portName, serializableObject);
                }

            }
        }


        /// <summary>
        /// Builds, in order, CommonApplicationData, a fixed base folder, the AppName preference and
        /// Settings. Each call returns a new StringBuilder, so callers can append a file name to
        /// it. The final path is the same on both branches; they differ only in which levels are
        /// handed to OSUtils for access rights.
        /// </summary>
        private static StringBuilder GetPersistenceDirectory()
        {
            StringBuilder buffer = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

            // A missing AppName preference becomes an empty segment, which puts two separators in
            // a row before Settings; a non-string value throws InvalidCastException, which the
            // callers' catch blocks log.
            string appName = (string) Preferences.GetValue("AppName");

            if(appName == null)
            {
                appName = string.Empty;
            }

            string baseFolderPath = Path.DirectorySeparatorChar + "MellaDor";
            buffer.Append(baseFolderPath);

            //There is no directory for the base folder
            if(!Directory.Exists(buffer.ToString()))
            {
                // Base folder absent: only the full Settings path is passed to OSUtils, not the
                // intermediate app folder.
                buffer.Append(Path.DirectorySeparatorChar).Append(appName).Append(Path.DirectorySeparatorChar).Append("Settings");

                OSUtils.SetEveryoneFullAccessDirectorySecurity(buffer.ToString());
            }
            else
            {
                // Base folder present: each missing level below it, the app folder and then
                // Settings, is passed to OSUtils in turn.
                buffer.Append(Path.DirectorySeparatorChar).Append(appName);

                if(!Directory.Exists(buffer.ToString()))
                {
                    OSUtils.SetEveryoneFullAccessDirectorySecurity(buffer.ToString());
                }

                buffer.Append(Path.DirectorySeparatorChar).Append("Settings");

                if(!Directory.Exists(buffer.ToString()))
                {
                    OSUtils.SetEveryoneFullAccessDirectorySecurity(buffer.ToString());
                }
            }

            return buffer;
        }



        /// <summary>
        /// Releases the memory allocated by the application.
        /// </summary>
        public static void RefreshMemory()
        {
            Mutex memoryMutex = _memoryMutex;
            bool releaseMemory = false;

            HPDebug.DebugOutput.WriteLine("AppUtilities:RefreshMemory Called.", 3);
                        
            try
            {
                // Waits without a timeout and is released in the finally block; holding it across
                // the check and the savedDate update stops two threads in the same window from
                // both trimming.
                memoryMutex.WaitOne();

                DateTime currentDate = DateTime.Now;

                //Calculate the difference in time from the storage time to current time
                if(currentDate.Subtract(AppUtilities.savedDate).TotalSeconds > 10)
                {
                    releaseMemory = true;

                    AppUtilities.savedDate = currentDate;
                }

                if(releaseMemory)
                {
                    HPDebug.DebugOutput.WriteLine("AppUtilities:RefreshMemory Executed at Time: {0}.", 3, DateTime.Now.TimeOfDay.ToString());
                
                    try
                    {
                        // Both preferences must be boxed IntPtr values. Any other type throws
                        // InvalidCastException before GC.Collect, which the inner catch logs, so
                        // neither the collection nor the trim runs, and because savedDate has
                        // already moved, the next attempt waits another 10 s.
                        int minimumWorkingSetSize = ((IntPtr) Preferences.GetValue("MinWorkingSet")).ToInt32();

                        int maximumWorkingSetSize = ((IntPtr) Preferences.GetValue("MaxWorkingSet")).ToInt32();

                        // Collecting and running finalizers first frees managed memory before the
                        // working set is trimmed.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        // On non-NT platforms the P/Invoke is skipped and only the collection
                        // above runs.
                        if(Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, minimumWorkingSetSize, maximumWorkingSetSize );
                            // Passing true forces another full collection before it returns; the
                            // returned size is discarded.
                            GC.GetTotalMemory(true);
                        }

                    }
                    catch (Exception e)
                    {
                        HPDebug.DebugOutput.WriteLine("AppUtilities.RefreshMemory(): {0}", 3, e.Message);
                    }
                }
            }
            catch(Exception e) 
            {
                HPDebug.DebugOutput.WriteLine("AppUtilities:RefreshMemory: " + e.Message,3);    
            }
            finally
            {
                // Released in finally, so an exception in the window check or the trim cannot
                // leave the mutex held.
                memoryMutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Root object written to each storage file; with [Serializable] and DataContractSerializer the
    /// stored form follows the class members, so renaming or retyping them can stop existing files
    /// from loading.
    /// </summary>
    [Serializable]
    class Adapters
    {
        public Adapters()
        {
            // DataContractSerializer does not run this constructor when reading, so after a load
            // the list comes only from the file's contents.
            Adapter = new List<Adapter>();
        }
        public List<Adapter> Adapter{get; set;}
    }

    [Serializable]
    class Adapter
    {
        /// <summary>
        /// All four are free-form strings with no validation here; any value never assigned stays
        /// null and is saved as null.
        /// </summary>
        public string MacAddress{get; set;}
        public string IpAddress{get; set;}
        public string HostName{get; set;}
        public string AgingStamp{get; set;}
    }
}
