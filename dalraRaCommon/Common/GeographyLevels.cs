using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BACommonInterfacesLib;
using BDSLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    public partial class MetadataValues
    {
        /// <summary>The standard geography units a layer was made of (null when it was not, or they were dissolved).</summary>
        public StdGeoLevelsMd StdGeoLevelMetadata { get; set; }

        /// <summary>The fingerprint of the output's features when it was made.</summary>
        public ulong Fingerprints { get; set; }

        public partial class StdGeoLevelsMd
        {
            private readonly List<Tuple<string, int, string>> m_pairs = new List<Tuple<string, int, string>>();

            /// <summary>The online data set and hierarchy the units were taken from.</summary>
            public string OnlineDatasetID { get; set; }
            public string OnlineHierarchy { get; set; }

            /// <summary>The units of each output feature: (output OID, unit's OID in its level, unit's ID).</summary>
            public IList<Tuple<string, int, string>> Pairs { get { return m_pairs; } }

            public void AddPair(string outputOID, int geoOID, string geoID)
            {
                m_pairs.Add(Tuple.Create(outputOID, geoOID, geoID));
            }

            public void Clear() { m_pairs.Clear(); }
        }
    }

    public partial class FeatureCursorWrap : IDisposable
    {
        /// <summary>A cursor stands before its first feature until it is read.</summary>
        public void Reset() { }

        public void Dispose() { Release(); }
    }

    public static partial class EnumerableExtensions
    {
        /// <summary>The items in lists of the size (the last one shorter).</summary>
        public static IEnumerable<List<T>> Partition<T>(this IEnumerable<T> items, int size)
        {
            var part = new List<T>(size);
            foreach (var item in items)
            {
                part.Add(item);
                if (part.Count < size) continue;
                yield return part;
                part = new List<T>(size);
            }
            if (part.Count > 0) yield return part;
        }
    }

    public static partial class DBUtilities
    {
        public static bool IsFieldNumeric(IField field)
        {
            switch (field.Type)
            {
                case esriFieldType.esriFieldTypeSmallInteger:
                case esriFieldType.esriFieldTypeInteger:
                case esriFieldType.esriFieldTypeSingle:
                case esriFieldType.esriFieldTypeDouble:
                    return true;
                default:
                    return false;
            }
        }
    }

    public static partial class Utilities
    {
        /// <summary>A fingerprint of the features: their IDs and the corners of their shapes (FNV-1a).</summary>
        public static ulong GetFCFingerprints(IFeatureClass featureClass)
        {
            ulong hash = 14695981039346656037;
            Action<double> add = v => { foreach (var b in BitConverter.GetBytes(v)) hash = (hash ^ b) * 1099511628211; };
            var cursor = featureClass.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                add(f.OID);
                var shape = f.Shape;
                if (shape == null || shape.IsEmpty) continue;
                var e = shape.Envelope;
                add(e.XMin); add(e.YMin); add(e.XMax); add(e.YMax);
            }
            return hash;
        }
    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>
        /// Dissolves the features into one for each value of the dissolve fields (a new feature class beside the input):
        /// the shapes are joined; of the transfer fields those the caller names to sum are summed, and any other keeps
        /// its first value (the dissolve's SUM and FIRST statistics).
        /// </summary>
        public static IFeatureClass RunGPDissolve(IFeatureClass input, IFields dissolveFields, IFields transferFields, ICollection<string> sumFields)
        {
            var ws = (IFeatureWorkspace)((IDataset)input).Workspace;
            var name = ((IDataset)input).Name + "_Dissolve";
            for (int n = 1; ((IWorkspace2)ws).get_NameExists(esriDatasetType.esriDTFeatureClass, name); n++)
                name = ((IDataset)input).Name + "_Dissolve" + n;

            IFieldsEdit fields = new FieldsClass();
            int shapeIdx = input.FindField(input.ShapeFieldName);
            fields.AddField(input.Fields.get_Field(shapeIdx));
            var keys = Enumerable.Range(0, dissolveFields.FieldCount).Select(i => dissolveFields.get_Field(i)).ToList();
            var transfers = Enumerable.Range(0, transferFields.FieldCount).Select(i => transferFields.get_Field(i)).ToList();
            foreach (var f in keys.Concat(transfers)) fields.AddField((IField)Utilities.Clone(f));
            var output = ws.CreateFeatureClass(name, fields, null, null, esriFeatureType.esriFTSimple, input.ShapeFieldName, "");

            var keyIdx = keys.Select(f => input.FindField(f.Name)).ToArray();
            var transferIdx = transfers.Select(f => input.FindField(f.Name)).ToArray();
            var groups = new List<KeyValuePair<string, List<IFeature>>>();
            var byKey = new Dictionary<string, List<IFeature>>();
            var cursor = input.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                var key = string.Join("\u0001", keyIdx.Select(i => Convert.ToString(f.get_Value(i))));
                List<IFeature> list;
                if (!byKey.TryGetValue(key, out list))
                {
                    byKey[key] = list = new List<IFeature>();
                    groups.Add(new KeyValuePair<string, List<IFeature>>(key, list));
                }
                list.Add(f);
            }

            foreach (var group in groups)
            {
                var first = group.Value[0];
                IGeometry shape = first.ShapeCopy;
                foreach (var f in group.Value.Skip(1)) shape = ((ITopologicalOperator)shape).Union(f.ShapeCopy);
                var feature = output.CreateFeature();
                feature.Shape = shape;
                for (int i = 0; i < keys.Count; i++) feature.set_Value(output.FindField(keys[i].Name), first.get_Value(keyIdx[i]));
                for (int i = 0; i < transfers.Count; i++)
                {
                    if (transferIdx[i] < 0) continue;
                    object value = first.get_Value(transferIdx[i]);
                    if (sumFields.Contains(transfers[i].Name))
                        value = group.Value.Sum(f => f.get_Value(transferIdx[i]) is DBNull ? 0 : Convert.ToDouble(f.get_Value(transferIdx[i])));
                    feature.set_Value(output.FindField(transfers[i].Name), value);
                }
                feature.Store();
            }
            return output;
        }
    }

    public static partial class DatasetUtilities
    {
        /// <summary>
        /// The data set's "StandardGeography" task; without one, a task whose "GeographyLevelLayers" list is empty (the
        /// levels of the data engine's folder are known by their readers).
        /// </summary>
        public static IDSTask GetStandardGeographyTask()
        {
            var task = CurrentDataset == null ? null : CurrentDataset.Tasks.FindTaskByID("StandardGeography");
            if (task != null) return task;
            var empty = new MemNode("StandardGeography");
            empty.Arrays.Add("GeographyLevelLayers", new MemNode[0]);
            return empty;
        }
    }

    public partial class DesktopBdsService
    {
        /// <summary>The standard geography levels of the data set: the polygon layers of its data folder, by name.</summary>
        public System.Threading.Tasks.Task<List<DesktopBdsReference>> GetAllStdBds()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                var hierarchy = BDSData.Hierarchy;
                return Enumerable.Range(0, hierarchy.LevelCount).Select(i => new DesktopBdsReference { Text = hierarchy.get_Level(i).ID }).ToList();
            });
        }
    }
}
