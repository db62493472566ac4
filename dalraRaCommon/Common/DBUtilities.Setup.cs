using System;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    public static partial class DBUtilities
    {
        /// <summary>The names of the fields of the given types.</summary>
        public static string[] GetFieldNames(IFields fields, esriFieldType[] types)
        {
            return Enumerable.Range(0, fields.FieldCount).Select(fields.get_Field)
                .Where(f => types == null || types.Contains(f.Type)).Select(f => f.Name).ToArray();
        }

        /// <summary>Opens an existing workspace of the given type.</summary>
        public static IWorkspace OpenWorkspace(string workspacePath, WorkspaceType wsType)
        {
            var ws = DataStore.OpenWorkspace(workspacePath.Replace('\\', '/'));
            if (!ws.InMemory && !Directory.Exists(ws.PathName)) throw new System.Runtime.InteropServices.COMException("Workspace does not exist: " + ws.PathName);
            return ws;
        }

        /// <summary>Deletes a workspace with all its data.</summary>
        public static void DeleteWorkspace(IWorkspace workspace)
        {
            ((IDataset)workspace).Delete();
        }

        /// <summary>The path of a dataset's data (a shapefile's with its ".shp").</summary>
        public static string GetDatasetFilePath(IDataset dataset)
        {
            if (dataset is IFeatureLayer layer) dataset = (IDataset)layer.FeatureClass;
            var fc = dataset as IFeatureClass;
            return fc != null ? GetFeatureClassPath(fc) : Path.Combine(dataset.Workspace.PathName, dataset.Name);
        }

        /// <summary>Shortens a text value to the length of its field.</summary>
        public static void CutStringValueIfNeeded(IFeature feature, int index)
        {
            if (index < 0) return;
            var field = feature.Fields.get_Field(index);
            if (feature.get_Value(index) is string s && field.Length > 0 && s.Length > field.Length)
                feature.set_Value(index, s.Substring(0, field.Length));
        }
    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>Adds an attribute index on the field.</summary>
        public static void CreateAttributeIndex(ITable table, string fieldName)
        {
            int i = table.FindField(fieldName);
            if (i < 0) return;
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(table.Fields.get_Field(i));
            IIndexEdit index = new IndexClass();
            index.Name = "IDX_" + fieldName;
            index.Fields = fields;
            table.AddIndex((IIndex)index);
        }

        /// <summary>True when an index of the table is on that field.</summary>
        public static bool AttributeIndexExists(ITable table, string fieldName)
        {
            var indexes = table.Indexes;
            for (int i = 0; i < indexes.IndexCount; i++)
            {
                var f = indexes.get_Index(i).Fields;
                if (f.FieldCount == 1 && string.Equals(f.get_Field(0).Name, fieldName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    /// <summary>What the desktop application offers the tools; there is none when no desktop hosts them.</summary>
    public partial interface IDesktopUtilities
    {
        void RefreshDocument(object document);
    }

    public static partial class Utilities
    {
        /// <summary>The desktop application's utilities: null, as no desktop application hosts the tools.</summary>
        public static IDesktopUtilities DesktopUtilities { get { return null; } }

        /// <summary>The desktop's map document: none without a desktop application.</summary>
        public static object GetMxDocumentObject() { var app = GetApplicationObject(); return app == null ? null : app.Document; }

        /// <summary>The features of a layer (as a dataset) that fit the filter, only the selected ones when asked.</summary>
        public static IFeatureCursor GetFeatureCursor(IDataset layer, bool selectedOnly, IQueryFilter filter)
        {
            var featureLayer = (IFeatureLayer)layer;
            var selection = featureLayer as IFeatureSelection;
            if (selectedOnly && selection != null && selection.SelectionSet.Count > 0)
            {
                ICursor cursor;
                selection.SelectionSet.Search(filter, false, out cursor);
                return (IFeatureCursor)cursor;
            }
            return featureLayer.Search(filter, false);
        }
    }

}
