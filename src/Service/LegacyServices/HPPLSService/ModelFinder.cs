using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Specialized;
using Com.HP.App.HPTools.HPDebug;
using HPDebug = Com.HP.App.HPTools.HPDebug;

namespace CyvoNex
{
    /// <summary>
    /// Summary description for ModelFinder.
    /// </summary>
    public class ModelFinder : NameObjectCollectionBase
    {
        protected Type _dynXmlType;
        protected string _xmlFileName;
        protected NameValueCollection _inheritedModels;
        
        /// <summary>
        /// Starts with a separator so it can be appended straight to a subdirectory path, e.g.
        /// "C:\drivers\v2" + "\DriverList.xml".
        /// </summary>
        protected readonly string DriverListFile = Path.DirectorySeparatorChar + "DriverList.xml";

        /// constructor - create empty collections with default settings
        public ModelFinder() 
                : base()
        {
            // Maps a model name to the name of the model it inherits from; filled during loading
            // and exposed through Parents.
            _inheritedModels = new NameValueCollection();
        }

        /// get Model for query name
        public DriverListModel  this[ String key ]
        {
            get
            {
                // BaseGet returns null for an unknown key, so a missing driver name yields null
                // rather than an exception; the base default constructor compares keys
                // case-insensitively.
                return (DriverListModel) this.BaseGet(key);
            }
        }

        /// Load the ModelFinder with XML model files
        public int LoadModels(String basePath)
        {
            // Counts DriverList.xml files loaded, not individual models.
            int modelsFound = 0;
            DirectoryInfo info = new DirectoryInfo(basePath);

            // if the directory does not exist - do nothing
            if (info.Exists)
            {
                String[] directories = Directory.GetDirectories(basePath);

                // loop thru all the sub directories looking a driver list xml files - ignore versioning information in the 
                // directory names - just add when first found - which should be the latest
                foreach(String s in directories)
                {
                    // Only immediate subdirectories are checked; files in basePath itself or
                    // deeper levels are not read.
                    FileInfo driverListFile = new FileInfo(s + DriverListFile);
                    if (driverListFile.Exists) 
                    {      
                        // A deserialization failure propagates out of LoadModels, leaving models
                        // from earlier directories already added.
                        DriverList driverList = GetDriverListXmlObject(driverListFile);

                        AddDriverListToMasterList(driverList);

                        modelsFound++;
                    }
                }
            }

            return modelsFound;
           
        } // LoadModels

        protected DriverList GetDriverListXmlObject(FileInfo driverListFile)
        {
            // The using block closes the stream even when the catch rethrows; FileShare.Read lets
            // other readers open the file at the same time.
            using(FileStream fs = new FileStream(driverListFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try
                {
                    Type driverListType = typeof(DriverList);
                    XmlSerializer ser = new XmlSerializer(driverListType);

                    DriverList driverList = (DriverList)ser.Deserialize(fs);

                    return driverList;
                }
                catch (Exception e)
                {
                    HPDebug.DebugOutput.WriteLine("ModelFinder.LoadDriverList: exception: {0}",1, e.Message);
                    throw e;
                }
            }
        } // GetDriverListXmlObject

        protected void AddDriverListToMasterList(DriverList driverList)
        {
            // The loops assume Model and each Driver array are non-null.
            DriverListModel[] models = driverList.Model;

            foreach (DriverListModel model in models)
            {
                String parentName = model.inherits;
                if (parentName!= null)
                {
                    // If a model name repeats, the later parent name replaces the earlier one.
                    _inheritedModels[ model.name ] = parentName;
                }

                String[] models2 = model.Driver;

                foreach(String s in models2)
                {
                    // BaseSet replaces any existing entry, so a driver name seen again later
                    // points to the later model; a model listing drivers "a" and "b" gets two keys
                    // to one object.
                    this.BaseSet(s, model );
                }
            }
        }

        public NameValueCollection Parents
        {
            get
            {
                // Returns the live collection, so caller changes affect this finder.
                return _inheritedModels;
            }
        }
    }
}
