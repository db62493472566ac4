/*
 * Creates and opens shapefile folders and file geodatabases, builds feature classes from fields
 * the workspace has validated, deletes datasets, gives catalog paths and writes layer files.
 * CreateWorkspace turns backslashes into forward slashes and adds ".gdb" for file geodatabases
 * before it picks a factory. CreateFeatureClass looks in the fields for a geometry field, which
 * AddGeometryField can add beforehand. WorkspaceType names six kinds and gives each of them
 * several alias names.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    /// <summary>Workspaces, feature classes, fields and layer files of the product's outputs.</summary>
    public static partial class DBUtilities
    {
        /// <summary>
        /// Each alias has the same value as one of the first six members, so FGDB == FileGDB holds.
        /// ToString on such a value may give any of the names that share it.
        /// </summary>
        public enum WorkspaceType
        {
            NONE = 0,
            Shapefile,
            FileGDB,
            SDE,
            PersonalGDB,
            SQL_SERVER,
            esriFileGDB = FileGDB,
            FGDB = FileGDB,
            FILE_GEODATABASE_WT = FileGDB,
            shp = Shapefile,
            SDE_WS = SDE,
            PGDB_WS = PersonalGDB,
            Personal = PersonalGDB,
            AccessWorkspace = PersonalGDB,
            bwMDB = PersonalGDB,
            ShapefileWorkspace = Shapefile,
            FileGDBWorkspace = FileGDB,
            PersonalDatabase = PersonalGDB,
            GeoDatabase = FileGDB,
            File = Shapefile,
            FileSystemWorkspace = Shapefile,
        }

        /// <summary>Adds the "Shape" field of the given geometry type and spatial reference.</summary>
        public static void AddGeometryField(IFieldsEdit fields, ISpatialReference sr, esriGeometryType geometryType)
        {
            IGeometryDefEdit geometryDef = new GeometryDefClass();
            geometryDef.GeometryType = geometryType;
            geometryDef.SpatialReference = sr;
            IFieldEdit field = new FieldClass();
            field.Name = "Shape";
            field.Type = esriFieldType.esriFieldTypeGeometry;
            field.GeometryDef = geometryDef;
            fields.AddField(field);
        }

        /// <summary>Opens a workspace at the path, creating the folder or geodatabase when it is missing.</summary>
        public static IWorkspace CreateWorkspace(string workspacePath, WorkspaceType wsType)
        {
            // A null or empty path gives null instead of an exception, so callers must check the
            // result.
            if (string.IsNullOrEmpty(workspacePath)) return null;
            var path = workspacePath.Replace('\\', '/').TrimEnd('/');
            // Example: "C:\out\data" with FileGDB becomes "C:/out/data.gdb". "C:/out/data.gdb/" is
            // trimmed to "C:/out/data.gdb", so the suffix is never added twice.
            if (wsType == WorkspaceType.FileGDB && !path.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase)) path += ".gdb";
            // Only FileGDB picks the geodatabase factory. SDE, PersonalGDB, SQL_SERVER and NONE
            // all get the shapefile factory, which opens the path as a plain folder.
            IWorkspaceFactory factory = wsType == WorkspaceType.FileGDB ? (IWorkspaceFactory)new FileGDBWorkspaceFactoryClass() : new ShapefileWorkspaceFactoryClass();
            // A file geodatabase is itself a directory, so this one test covers both kinds.
            if (!Directory.Exists(path))
            {
                var parent = Path.GetDirectoryName(path);
                // The parent folder is made first, because factory.Create takes it and the
                // geodatabase name as separate arguments.
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                if (wsType == WorkspaceType.FileGDB) factory.Create(parent, Path.GetFileName(path), null, 0);
                else Directory.CreateDirectory(path);
            }
            return factory.OpenFromFile(path, 0);
        }

        /// <summary>Deletes the dataset of that name when the workspace has one.</summary>
        public static void DeleteDataset(IWorkspace workspace, string name)
        {
            // Nothing is deleted when the workspace lacks IWorkspace2 or has no dataset of that
            // name. A feature class is opened as a table here as well.
            var ws2 = workspace as IWorkspace2;
            if (ws2 != null && ws2.get_NameExists(esriDatasetType.esriDTAny, name))
                ((IDataset)((IFeatureWorkspace)workspace).OpenTable(name)).Delete();
        }

        /// <summary>
        /// Creates a feature class whose fields are made valid for the workspace first; fixedFields
        /// are the fields as created.
        /// </summary>
        public static IFeatureClass CreateFeatureClass(IFeatureWorkspace workspace, string name, IFields fields, out IFields fixedFields)
        {
            IFieldChecker checker = new FieldCheckerClass();
            checker.ValidateWorkspace = (IWorkspace)workspace;
            IEnumFieldError errors;
            // Validate may rename fields the workspace cannot hold, so fixedFields, not the input,
            // is used from here on.
            checker.Validate(fields, out errors, out fixedFields);
            string shapeField = "Shape";
            // When there are several geometry fields, the last one's name wins. "Shape" stays when
            // fixedFields has none.
            for (int i = 0; i < fixedFields.FieldCount; i++)
                if (fixedFields.get_Field(i).Type == esriFieldType.esriFieldTypeGeometry) shapeField = fixedFields.get_Field(i).Name;
            return workspace.CreateFeatureClass(name, fixedFields, null, null, esriFeatureType.esriFTSimple, shapeField, "");
        }

        /// <summary>The catalog path of a feature class (a shapefile's with its ".shp").</summary>
        public static string GetFeatureClassPath(IFeatureClass featureClass)
        {
            var ds = (IDataset)featureClass;
            var path = Path.Combine(ds.Workspace.PathName, ds.Name);
            // Only a file-system workspace gets the ".shp" extension. Example: folder "C:/out" and
            // name "roads" give "C:/out/roads.shp".
            return ds.Workspace.Type == esriWorkspaceType.esriFileSystemWorkspace ? path + ".shp" : path;
        }

        /// <summary>Writes the layer to a layer file, replacing one that is there; false when it fails.</summary>
        public static bool SaveLayerFile(ILayer layer, string layerPath)
        {
            try
            {
                var path = layerPath.Replace('\\', '/');
                // An existing file is deleted so the new layer file replaces it.
                if (File.Exists(path)) File.Delete(path);
                ILayerFile layerFile = new LayerFileClass();
                layerFile.New(path);
                layerFile.ReplaceContents(layer);
                layerFile.Save();
                // This releases the COM reference at once instead of waiting for the garbage
                // collector.
                if (Marshal.IsComObject(layerFile)) Marshal.ReleaseComObject(layerFile);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the delete, is logged here and turned into
                // false, so it never reaches callers.
                Logger.Trace("SaveLayerFile: " + ex.Message, "dalraRa", System.Diagnostics.TraceLevel.Error);
                return false;
            }
        }
    }
}
