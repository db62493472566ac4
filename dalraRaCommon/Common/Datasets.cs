using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using BACommonInterfacesLib;
using BDSLib;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>
    /// The installed data sets: each is a key under HKCU\Software\dalraRa\BusinessAnalyst\Datasets. What a data set
    /// offers is under its "Tasks" key: a task's values are its simple properties, its "SubTasks" key holds its
    /// sub-tasks and its "Arrays\&lt;name&gt;" keys its lists, each item a subkey whose values are the item's properties
    /// ("@Caption" its caption, "@Order" its place in the list).
    /// </summary>
    public static partial class DatasetUtilities
    {
        private const string DatasetsKey = BARegistryUtilities.ProductKey + @"\Datasets";

        private partial class Dataset
        {
            public IDSTasks Tasks { get { return new Tasks(DatasetsKey + "\\" + ID + @"\Tasks"); } }
        }

        private class Manager : IDSManager, IDSDatasets
        {
            private readonly List<string> m_ids;

            public Manager()
            {
                using (var k = Registry.CurrentUser.OpenSubKey(DatasetsKey))
                    m_ids = k == null ? new List<string>() : k.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                // Mono keeps key names in lower case: the current data set keeps the spelling its ID is stored in.
                var current = CurrentDatasetID;
                m_ids = m_ids.Select(id => string.Equals(id, current, StringComparison.OrdinalIgnoreCase) ? current : id).ToList();
            }

            public IDSDatasets Datasets { get { return this; } }
            public int Count { get { return m_ids.Count; } }

            /// <summary>Null for an index out of the list.</summary>
            public IDSDataset get_Dataset(int index)
            {
                if (index < 0 || index >= m_ids.Count) return null;
                var id = m_ids[index];
                return new Dataset { ID = id, Caption = BARegistryUtilities.GetDatasetProperty(id, "Caption") as string ?? id };
            }
        }

        private partial class Tasks : IDSTasks
        {
            private readonly string m_key;
            public Tasks(string key) { m_key = key; }

            public IDSTask FindTaskByID(string id)
            {
                using (var k = Registry.CurrentUser.OpenSubKey(m_key + "\\" + id))
                    return k == null ? DataEngineTask(id) : new Task(id, m_key + "\\" + id);
            }

            /// <summary>The first task whose "@Type" value is the type, null when none is.</summary>
            public IDSTask FindTaskByType(string type)
            {
                using (var k = Registry.CurrentUser.OpenSubKey(m_key))
                {
                    var id = k == null ? null : k.GetSubKeyNames().FirstOrDefault(n =>
                        string.Equals(BARegistryUtilities.GetValue(RegistryRoots.CurrentUser, m_key + "\\" + n, "@Type") as string, type, StringComparison.Ordinal));
                    return id == null ? null : new Task(id, m_key + "\\" + id);
                }
            }
        }

        private partial class Task : IDSTask, IDSArrayProperties
        {
            private readonly string m_key;
            public Task(string id, string key) { ID = id; m_key = key; }

            public string ID { get; private set; }
            public IDSSimpleProperties SimpleProperties { get { return new SimpleProperties(m_key); } }
            public IDSArrayProperties ArrayProperties { get { return this; } }
            public IDSTasks SubTasks { get { return new Tasks(m_key + @"\SubTasks"); } }

            public IDSArrayProperty GetPropertyByName(string name)
            {
                // the items in the order of their "@Order" values (the registry lists its keys in no set order), then by name
                using (var k = Registry.CurrentUser.OpenSubKey(m_key + @"\Arrays\" + name))
                    return k == null ? null : new ArrayProperty(m_key + @"\Arrays\" + name, k.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                        .OrderBy(n => { int order; return int.TryParse(BARegistryUtilities.GetValue(RegistryRoots.CurrentUser, m_key + @"\Arrays\" + name + "\\" + n, "@Order") as string, out order) ? order : int.MaxValue; }).ToArray());
            }
        }

        private class SimpleProperties : IDSSimpleProperties
        {
            private readonly string[] m_names;
            private readonly string[] m_values;

            public SimpleProperties(string key)
            {
                using (var k = Registry.CurrentUser.OpenSubKey(key))
                {
                    m_names = k == null ? new string[0] : k.GetValueNames().Where(n => !n.StartsWith("@")).ToArray();
                    m_values = m_names.Select(n => Convert.ToString(k.GetValue(n))).ToArray();
                }
            }

            public int Count { get { return m_names.Length; } }
            public string get_PropertyName(int index) { return m_names[index]; }
            public string get_PropertyValue(int index) { return m_values[index]; }

            public string GetValueByName(string name)
            {
                int i = Array.FindIndex(m_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                return i < 0 ? null : m_values[i];
            }
        }

        private partial class ArrayProperty : IDSArrayProperty
        {
            private readonly string m_key;
            private readonly string[] m_items;

            public ArrayProperty(string key, string[] items)
            {
                m_key = key;
                m_items = items;
            }

            public int Count { get { return m_items.Length; } }
            public IDSComplexProperty GetProperty(int index) { return new ComplexProperty(m_items[index], m_key + "\\" + m_items[index]); }
        }

        private partial class ComplexProperty : IDSComplexProperty
        {
            private readonly string m_key;
            public ComplexProperty(string name, string key) { Name = name; m_key = key; }

            public string Name { get; private set; }
            public string Caption { get { return BARegistryUtilities.GetValue(RegistryRoots.CurrentUser, m_key, "@Caption") as string ?? Name; } }
            public IDSSimpleProperties SimpleProperties { get { return new SimpleProperties(m_key); } }
        }

        /// <summary>Finds a data set's layer by its ID: the file of that name in the data set's data folders.</summary>
        private partial class DataQuery : IDataQuery
        {
            /// <summary>A layer of the current data set's demographic data folder, by name.</summary>
            public IFeatureClass get_FeatureClass(string name, string datasetID)
            {
                var folder = BDSData.Folder;
                if (folder == null || !File.Exists(Path.Combine(folder, name + ".shp"))) return null;
                return ((IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(folder, 0)).OpenFeatureClass(name);
            }

            public string get_FullPath(string layerID, string datasetID)
            {
                foreach (var dir in DataDirsOf(datasetID).Where(Directory.Exists))
                {
                    var file = Directory.EnumerateFiles(dir, layerID + ".*", SearchOption.AllDirectories).FirstOrDefault();
                    if (file != null) return file;
                }
                return null;
            }
        }

        public static IDSManager GetDSManager()
        {
            return new Manager();
        }

        public static IDataQuery GetBADataQuery()
        {
            return new DataQuery();
        }

        /// <summary>The data folders of the current data set ("DemographyDataDir1", "DemographyDataDir2", ...).</summary>
        public static IEnumerable<string> DemographyDataDirs
        {
            get { return CurrentDatasetID == null ? new string[0] : DataDirsOf(CurrentDatasetID); }
        }

        private static IEnumerable<string> DataDirsOf(string datasetID)
        {
            var dirs = new List<string>();
            for (int i = 1; i < 20; i++)
            {
                var dir = BARegistryUtilities.GetDatasetProperty(datasetID, "DemographyDataDir" + i) as string;
                if (!string.IsNullOrEmpty(dir)) dirs.Add(dir);
            }
            return dirs;
        }

        public static bool SegmentationTaskExists()
        {
            return IsDatasetAvailable && SegmantatonTaskExists(CurrentDatasetID);
        }

        /// <summary>True when the data set offers segmentation.</summary>
        public static bool SegmantatonTaskExists(string datasetID)
        {
            return new Tasks(DatasetsKey + "\\" + datasetID + @"\Tasks").FindTaskByID("Segmentation") != null;
        }
    }
}
