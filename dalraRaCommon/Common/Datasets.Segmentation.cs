using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BACommonInterfacesLib;
using BDSLib;
using ESRI.ArcGIS.Geodatabase;

namespace BACommonInterfacesLib
{
    public partial interface IDSTask
    {
        IDSComplexProperties ComplexProperties { get; }
    }

    public partial interface IDSComplexProperty
    {
        IDSComplexProperties ComplexProperties { get; }
        IDSArrayProperties ArrayProperties { get; }
    }

    /// <summary>Named groups of properties.</summary>
    public partial interface IDSComplexProperties
    {
        int Count { get; }
        IDSComplexProperty GetProperty(int index);
        /// <summary>The group, null when there is none of that name.</summary>
        IDSComplexProperty GetPropertyByName(string name);
    }

    public partial interface IDSArrayProperty
    {
        /// <summary>The item, null when there is none of that name.</summary>
        IDSComplexProperty GetPropertyByName(string name);
    }

    public partial interface IDataQuery
    {
        ITable get_Table(string layerID, string datasetID);
    }
}

namespace dalraRa.Common
{
    /// <summary>
    /// The "Segmentation" task of a data set that has no such key in the settings comes from the data engine's
    /// segment data: the segments (array "Clusters", an item a code with the segment name as its caption), the one
    /// base "Households" (its segment-code field, the prefix of its count fields and its total field), the levels whose layers carry
    /// segments (array "Levels") and, for profiles by geocoding, the sub-task "Segmentation.ProfileByTableGeocoding"
    /// with those levels (ID field "ID").
    /// </summary>
    public static partial class DatasetUtilities
    {
        public const string SegmentationBase = "Households";

        private partial class Tasks
        {
            private static IDSTask DataEngineTask(string id)
            {
                var segments = id == "Segmentation" ? BDSData.Segments : null;
                if (segments == null || segments.Count == 0) return null;
                var levels = BDSData.SegmentationLevels;

                var task = new MemNode(id);
                task.Simple.Add("SegmentationSystem", Path.GetFileName(BDSData.Folder.TrimEnd('/', '\\')));
                task.Arrays.Add("Clusters", segments.Select(s => new MemNode(s.Key, s.Value)));
                var segBase = new MemNode(SegmentationBase);
                segBase.Simple.Add("DomCodeField", BDSData.SegmentCodeField);
                segBase.Simple.Add("FieldPrefix", BDSData.SegmentFieldPrefix);
                segBase.Simple.Add("TotalField", BDSData.SegmentTotalField);
                segBase.Simple.Add("BaseType", BDSData.SegmentTotalField);
                task.Arrays.Add("Bases", new[] { segBase });
                task.Arrays.Add("Levels", levels.Select(l => { var n = new MemNode(l); n.Simple.Add("LayerName", l); return n; }));

                var geocoding = new MemNode("Segmentation.ProfileByTableGeocoding");
                var levelsOfBase = new MemNode(SegmentationBase);
                levelsOfBase.Arrays.Add("GeographyLevels", levels.Select(l => new MemNode(l)));
                var layersFromBase = new MemNode("LayersFromBase");
                layersFromBase.Complex.Add(levelsOfBase);
                geocoding.Complex.Add(layersFromBase);
                geocoding.Arrays.Add("GeoLayersSettings", levels.Select(l =>
                {
                    var n = new MemNode(l);
                    n.Simple.Add("LayerName", l);
                    var idField = new MemNode("IdField");
                    idField.Simple.Add("IdFieldName", "ID");
                    idField.Simple.Add("IdFieldLength", "0");
                    idField.Simple.Add("NonZeroDigitsOffset", "0");
                    idField.Simple.Add("NonZeroDigitsLength", "0");
                    n.Complex.Add(idField);
                    return n;
                }));
                task.Tasks.Add(geocoding);

                // The customer profile report: its base profile by default (the project's "Base" profile), the base
                // of the target profiles it makes and its tables (no rows of pictures against the country average).
                var custProfile = new MemNode("Segmentation.CustomerProfileReport");
                custProfile.Simple.Add("DefaultBaseProfile", "Base");
                custProfile.Simple.Add("DefaultSegmentationBase", SegmentationBase);
                custProfile.Arrays.Add("TablesInformation", new[] { new MemNode("CustomerDemographicProfile"), new MemNode("CustomersRelativeToNationalAverageTable") });
                custProfile.Arrays["TablesInformation"][1].Arrays.Add("RowsInformation", new MemNode[0]);
                task.Tasks.Add(custProfile);
                return task;
            }
        }

        private partial class Task
        {
            /// <summary>The groups of the task: its subkeys, as an item's.</summary>
            public IDSComplexProperties ComplexProperties { get { return new ComplexProperty(ID, m_key).ComplexProperties; } }
        }

        private partial class ArrayProperty : IDSComplexProperties
        {
            public IDSComplexProperty GetPropertyByName(string name)
            {
                int i = Array.FindIndex(m_items, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                return i < 0 ? null : GetProperty(i);
            }
        }

        private partial class ComplexProperty
        {
            /// <summary>The groups of the item: its subkeys.</summary>
            public IDSComplexProperties ComplexProperties
            {
                get
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(m_key))
                        return new ArrayProperty(m_key, k == null ? new string[0] : k.GetSubKeyNames());
                }
            }
            /// <summary>The lists of the item: its "Arrays\&lt;name&gt;" keys, as a task's.</summary>
            public IDSArrayProperties ArrayProperties { get { return new Task(Name, m_key).ArrayProperties; } }
        }

        private partial class DataQuery
        {
            public ITable get_Table(string layerID, string datasetID)
            {
                return get_FeatureClass(layerID, datasetID) as ITable;
            }
        }

        /// <summary>A task or a group of properties held in memory.</summary>
        private class MemNode : IDSTask, IDSComplexProperty
        {
            public MemNode(string name, string caption = null)
            {
                Name = name;
                Caption = caption ?? name;
            }

            public string Name { get; private set; }
            public string ID { get { return Name; } }
            public string Caption { get; private set; }
            public readonly MemSimple Simple = new MemSimple();
            public readonly MemArrays Arrays = new MemArrays();
            public readonly MemList Complex = new MemList();
            public readonly MemList Tasks = new MemList();

            public IDSSimpleProperties SimpleProperties { get { return Simple; } }
            public IDSArrayProperties ArrayProperties { get { return Arrays; } }
            public IDSComplexProperties ComplexProperties { get { return Complex; } }
            public IDSTasks SubTasks { get { return Tasks; } }
        }

        private class MemSimple : List<KeyValuePair<string, string>>, IDSSimpleProperties
        {
            public void Add(string name, string value) { Add(new KeyValuePair<string, string>(name, value)); }
            public string get_PropertyName(int index) { return this[index].Key; }
            public string get_PropertyValue(int index) { return this[index].Value; }

            public string GetValueByName(string name)
            {
                int i = FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
                return i < 0 ? null : this[i].Value;
            }
        }

        /// <summary>A list of named nodes: an array's items, the groups of a node or its sub-tasks.</summary>
        private class MemList : List<MemNode>, IDSArrayProperty, IDSComplexProperties, IDSTasks
        {
            public MemList() { }
            public MemList(IEnumerable<MemNode> items) : base(items) { }

            public IDSComplexProperty GetProperty(int index) { return this[index]; }
            public IDSComplexProperty GetPropertyByName(string name) { return Find(name); }
            public IDSTask FindTaskByID(string id) { return Find(id); }
            public IDSTask FindTaskByType(string type) { return Find(type); }
            private MemNode Find(string name) { return this.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        private class MemArrays : Dictionary<string, MemList>, IDSArrayProperties
        {
            public MemArrays() : base(StringComparer.OrdinalIgnoreCase) { }
            public void Add(string name, IEnumerable<MemNode> items) { this[name] = new MemList(items); }

            public IDSArrayProperty GetPropertyByName(string name)
            {
                MemList list;
                return TryGetValue(name, out list) ? list : null;
            }

            public IDSArrayProperty GetProperty(int index) { return Values.ElementAt(index); }
        }
    }
}
