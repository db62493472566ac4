/*
 * Gives each test a fresh folder under the temp path, plus helpers that build shapefile inputs,
 * fill tool parameters, run a geoprocessing tool and read back its results. Feature classes are
 * created as shapefiles in Folder through Workspace, and attribute values are matched to fields by
 * position. Values, Execute and Errors are used in that order, so a test can assert on the error
 * text alone. Dispose ends with DataStore.SaveAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Tests
{
    /// <summary>Small input data made for each test in its own folder, through the host's API.</summary>
    public sealed class TestData : IDisposable
    {
        /// <summary>
        /// The GUID in N format makes each instance's folder distinct, so separate tests never
        /// share files.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dalraRaTests", Guid.NewGuid().ToString("N"));

        public TestData()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Only joins name to Folder; nothing is checked or created, and callers pass names with or
        /// without extension, such as Areas.shp or report.
        /// </summary>
        public string PathOf(string name) { return Path.Combine(Folder, name); }

        public IFeatureWorkspace Workspace
        {
            // Opens a new workspace on Folder at each get, so feature classes created through it
            // become shapefiles in Folder.
            get { return (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(Folder, 0); }
        }

        public static ISpatialReference SR(int code)
        {
            var f = new SpatialReferenceEnvironmentClass();
            // Only code 4326 is built as a geographic system; any other code goes to the
            // projected-system factory.
            return code == 4326 ? (ISpatialReference)f.CreateGeographicCoordinateSystem(code) : f.CreateProjectedCoordinateSystem(code);
        }

        /// <summary>A feature class with a Shape field and the given (name, type) attribute fields.</summary>
        public IFeatureClass CreateFeatureClass(string name, esriGeometryType type, ISpatialReference sr, params (string, esriFieldType)[] fields)
        {
            IFieldsEdit all = new FieldsClass();
            // The Shape field comes first and carries the geometry type and spatial reference;
            // string fields get length 50 and other types leave length 0.
            all.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = type, SpatialReference = sr } });
            foreach (var (fieldName, fieldType) in fields)
                all.AddField(new FieldClass { Name = fieldName, Type = fieldType, Length = fieldType == esriFieldType.esriFieldTypeString ? 50 : 0 });
            return Workspace.CreateFeatureClass(name, all, null, null, esriFeatureType.esriFTSimple, "Shape", "");
        }

        public static IFeature Add(IFeatureClass fc, IGeometry shape, params object[] values)
        {
            var f = fc.CreateFeature();
            f.Shape = shape;
            int v = 0;
            // Values fill the fields in field order, skipping OID and geometry fields. Surplus
            // values are ignored, and missing ones leave later fields unset; for example, Squares
            // passes two values, which land in ID and NAME.
            for (int i = 0; i < f.Fields.FieldCount && v < values.Length; i++)
            {
                var t = f.Fields.get_Field(i).Type;
                if (t != esriFieldType.esriFieldTypeOID && t != esriFieldType.esriFieldTypeGeometry) f.set_Value(i, values[v++]);
            }
            f.Store();
            return f;
        }

        public static IPolygon Polygon(ISpatialReference sr, params double[] xy)
        {
            var pc = (IPointCollection)new PolygonClass();
            // xy holds x, y pairs in order, so its length must be even; callers repeat the first
            // point at the end to close the ring.
            for (int i = 0; i < xy.Length; i += 2) pc.AddPoint(new PointClass { X = xy[i], Y = xy[i + 1] });
            var g = (IPolygon)pc;
            g.SpatialReference = sr;
            return g;
        }

        public static IPoint Point(double x, double y, ISpatialReference sr = null)
        {
            // Without a spatial reference the point is made geographic, which matches the layers
            // the tests build.
            return new PointClass { X = x, Y = y, SpatialReference = sr ?? SR(4326) };
        }

        /// <summary>Sets each parameter's value from text ('#' or null keeps the default), as the host does.</summary>
        public static IArray Values(IGPFunction tool, params string[] texts)
        {
            var parameters = tool.ParameterInfo;
            // Values are positional: the i-th text goes to the i-th parameter and texts past the
            // parameter count are dropped. The same array is returned, so Execute receives the
            // edited parameters.
            for (int i = 0; i < texts.Length && i < parameters.Count; i++)
            {
                if (texts[i] == null || texts[i] == "#") continue;
                var p = (IGPParameterEdit)parameters.get_Element(i);
                p.Value = p.DataType.CreateValue(texts[i]);
            }
            return parameters;
        }

        public static IGPMessages Execute(IGPFunction tool, IArray parameters, IGPEnvironmentManager envMgr = null)
        {
            var messages = new GPMessagesClass();
            // A new TrackCancelClass is passed on each call; tests that need a cancelling tracker
            // call the tool's Execute themselves.
            tool.Execute(parameters, new TrackCancelClass(), envMgr ?? new GPEnvironmentManagerClass(), messages);
            return messages;
        }

        public static string Errors(IGPMessages messages)
        {
            var text = "";
            // Each error description is followed by a newline, and a run without errors gives the
            // empty string that tests compare against.
            for (int i = 0; i < messages.Count; i++)
                if (messages.GetMessage(i).IsError()) text += messages.GetMessage(i).Description + "\n";
            return text;
        }

        /// <summary>The features of the feature class at the path.</summary>
        public static List<IFeature> Features(string path)
        {
            IFeatureClass fc = DataStore.OpenPath(path);
            var list = new List<IFeature>();
            // The non-recycling cursor returns a separate feature object for each row, so the
            // listed features stay distinct after the loop.
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature()) list.Add(f);
            return list;
        }

        public static object Value(IFeature f, string field) { return f.get_Value(f.Fields.FindField(field)); }

        /// <summary>The area in square metres on the ground.</summary>
        public static double Area(IGeometry g)
        {
            // Works on a clone so the caller's geometry is not projected.
            var c = (IGeometry)((IClone)g).Clone();
            var center = ((IArea)c).Centroid;
            center.Project(SR(4326));
            // The centroid is taken to geographic coordinates so its longitude and latitude can
            // seed SpatialReferenceBase.CreateLocalProjection; the clone is projected into that
            // system and its area is read there.
            c.Project(SpatialReferenceBase.CreateLocalProjection(center.X, center.Y));
            return ((IArea)c).Area;
        }

        public void Dispose()
        {
            // Only calls DataStore.SaveAll; the folder and its files are not deleted here.
            DataStore.SaveAll();
        }
    }
}
