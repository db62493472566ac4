// Stand-in for the desktop GIS host's storage engine: tables are shapefiles or dbf files, a .csv file is a read-only
// table. What a process opens is shared by path while it runs; changes are written at once on Flush/Store of new tables
// and for all changed tables when the process ends or SaveAll is called.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;

namespace ESRI.ArcGIS.Geodatabase
{
    public static partial class DataStore
    {
        public const string InMemoryPrefix = "in_memory/";
        private static readonly Dictionary<string, GdbTable> s_tables = new Dictionary<string, GdbTable>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, GdbWorkspace> s_workspaces = new Dictionary<string, GdbWorkspace>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<GdbTable> s_dirty = new HashSet<GdbTable>();
        private static readonly object s_lock = new object();

        static DataStore()
        {
            // Changed tables stay only in memory until SaveAll runs, here when the process exits,
            // so a process that is killed loses them; in ArcGIS, storing a row writes it to the
            // dataset.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => SaveAll();
        }

        public static bool IsInMemory(string path)
        {
            return path != null && (path.StartsWith("in_memory", StringComparison.OrdinalIgnoreCase) || path.StartsWith("memory", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A path with either separator, made absolute.</summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (IsInMemory(path)) return path.Replace('\\', '/').TrimEnd('/');
            var p = path.Replace('\\', '/');
            // A drive letter is dropped, so C:/data and D:/data name the same folder in this stub,
            // unlike on Windows, where they are different folders.
            if (p.Length > 2 && p[1] == ':') p = p.Substring(2);
            return Path.GetFullPath(p).TrimEnd('/');
        }

        public static string BaseName(string name)
        {
            var ext = Path.GetExtension(name).ToLowerInvariant();
            return ext == ".shp" || ext == ".dbf" ? Path.GetFileNameWithoutExtension(name) : name;
        }

        private static string Key(GdbWorkspace ws, string name) { return ws.PathName + "/" + BaseName(name); }

        public static IWorkspaceFactory FactoryFor(string path)
        {
            if (IsInMemory(path)) return new InMemoryWorkspaceFactoryClass();
            // A .gdb folder gets the file geodatabase factory, but its tables are still kept as
            // shapefiles and dbf files inside that folder; ArcGIS file geodatabases use their own
            // storage format.
            if (path.TrimEnd('/', '\\').EndsWith(".gdb", StringComparison.OrdinalIgnoreCase)) return new FileGDBWorkspaceFactoryClass();
            return new ShapefileWorkspaceFactoryClass();
        }

        public static GdbWorkspace OpenWorkspace(string path, IWorkspaceFactory factory = null)
        {
            path = Normalize(path);
            lock (s_lock)
            {
                GdbWorkspace ws;
                if (!s_workspaces.TryGetValue(path, out ws))
                {
                    factory = factory ?? FactoryFor(path);
                    ws = new GdbWorkspace(path, factory.WorkspaceType, factory);
                    s_workspaces[path] = ws;
                }
                return ws;
            }
        }

        /// <summary>Splits a catalog path into its workspace and the dataset name in it.</summary>
        public static bool Split(string catalogPath, out string workspace, out string name)
        {
            var p = Normalize(catalogPath);
            workspace = null;
            name = null;
            if (string.IsNullOrEmpty(p)) return false;
            var dir = Path.GetDirectoryName(p);
            if (IsInMemory(p))
            {
                int i = p.LastIndexOf('/');
                workspace = i < 0 ? "in_memory" : p.Substring(0, i);
                name = i < 0 ? p : p.Substring(i + 1);
                return true;
            }
            if (dir == null) return false;
            workspace = dir;
            name = Path.GetFileName(p);
            return true;
        }

        /// <summary>Opens the table or feature class at a catalog path, or gives null.</summary>
        public static GdbTable OpenPath(string catalogPath)
        {
            string ws, name;
            if (!Split(catalogPath, out ws, out name)) return null;
            if (!IsInMemory(ws) && !Directory.Exists(ws)) return null;
            return Open(OpenWorkspace(ws), name);
        }

        public static void Register(GdbTable t)
        {
            lock (s_lock) s_tables[Key(t.WorkspaceImpl, t.Name)] = t;
        }

        public static void Touch(GdbTable t)
        {
            lock (s_lock) s_dirty.Add(t);
        }

        public static GdbTable Open(GdbWorkspace ws, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_lock)
            {
                GdbTable t;
                if (s_tables.TryGetValue(Key(ws, name), out t)) return t;
                if (ws.InMemory) return null;
                t = Load(ws, BaseName(name), name);
                if (t != null) s_tables[Key(ws, name)] = t;
                return t;
            }
        }

        /// <summary>The names of the datasets in a workspace, opened or on disk.</summary>
        public static IEnumerable<string> Names(GdbWorkspace ws)
        {
            var names = new List<string>();
            lock (s_lock)
                names.AddRange(s_tables.Values.Where(t => t.WorkspaceImpl == ws).Select(t => t.Name));
            if (!ws.InMemory && Directory.Exists(ws.PathName))
            {
                foreach (var f in Directory.GetFiles(ws.PathName))
                {
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    var n = Path.GetFileNameWithoutExtension(f);
                    if (ext == ".shp" || ext == ".dbf" && !File.Exists(Path.ChangeExtension(f, ".shp"))) names.Add(n);
                    else if (ext == ".csv") names.Add(Path.GetFileName(f));
                }
            }
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static void Delete(GdbTable t)
        {
            lock (s_lock)
            {
                s_tables.Remove(Key(t.WorkspaceImpl, t.Name));
                s_dirty.Remove(t);
                s_metadata.Remove(t);
            }
            if (t.WorkspaceImpl.InMemory) return;
            foreach (var ext in new[] { ".shp", ".shx", ".dbf", ".prj", ".cpg", ".fields", ".meta" })
            {
                var f = Path.Combine(t.WorkspaceImpl.PathName, t.Name + ext);
                if (File.Exists(f)) File.Delete(f);
            }
        }

        public static void SaveAll()
        {
            List<GdbTable> dirty;
            lock (s_lock) dirty = s_dirty.ToList();
            foreach (var t in dirty)
            {
                try { Save(t); } catch (Exception e) { Console.Error.WriteLine("Cannot save " + t.Path + ": " + e.Message); }
            }
        }

        /// <summary>Forgets what was opened (the next open reads the files again).</summary>
        public static void Reset()
        {
            SaveAll();
            lock (s_lock)
            {
                s_tables.Clear();
                s_workspaces.Clear();
                s_metadata.Clear();
            }
        }

        private static readonly Dictionary<GdbTable, PropertySetClass> s_metadata = new Dictionary<GdbTable, PropertySetClass>();

        /// <summary>Metadata of a dataset: "name=value" lines in its .meta file.</summary>
        public static IPropertySet ReadMetadata(GdbTable t)
        {
            // Metadata is kept in this stub's own .meta file of name=value lines; ArcGIS keeps a
            // shapefile's metadata in an XML file beside it, and that file is neither read nor
            // written here.
            lock (s_lock)
            {
                PropertySetClass p;
                if (s_metadata.TryGetValue(t, out p)) return (IPropertySet)p.Clone();
                p = new PropertySetClass();
                var file = Path.Combine(t.WorkspaceImpl.PathName, t.Name + ".meta");
                if (!t.WorkspaceImpl.InMemory && File.Exists(file))
                    foreach (var line in File.ReadAllLines(file))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) p.SetProperty(line.Substring(0, i), line.Substring(i + 1));
                    }
                s_metadata[t] = p;
                return (IPropertySet)p.Clone();
            }
        }

        public static void WriteMetadata(GdbTable t, IPropertySet metadata)
        {
            var p = (PropertySetClass)((IClone)metadata).Clone();
            lock (s_lock) s_metadata[t] = p;
            if (t.WorkspaceImpl.InMemory) return;
            object names, values;
            p.GetAllProperties(out names, out values);
            var n = (object[])names;
            var v = (object[])values;
            File.WriteAllLines(Path.Combine(t.WorkspaceImpl.PathName, t.Name + ".meta"),
                Enumerable.Range(0, n.Length).Select(i => n[i] + "=" + Convert.ToString(v[i], CultureInfo.InvariantCulture)));
        }

        // ---- files ----

        private static string Sidecar(string basePath) { return basePath + ".fields"; }

        public static void Save(GdbTable t)
        {
            lock (s_lock) s_dirty.Remove(t);
            t.Dirty = false;
            if (t.WorkspaceImpl.InMemory || t.ReadOnly) return;
            var basePath = Path.Combine(t.WorkspaceImpl.PathName, t.Name);
            var attrFields = Enumerable.Range(0, t.FieldList.Count)
                .Where(i => t.FieldList[i].Type != esriFieldType.esriFieldTypeOID && t.FieldList[i].Type != esriFieldType.esriFieldTypeGeometry && t.FieldList[i].Type != esriFieldType.esriFieldTypeBlob)
                .ToList();
            var dbfNames = DbfNames(attrFields.Select(i => t.FieldList[i].Name));
            var options = new ShapefileWriterOptions(ShapeTypeOf(t.ShapeType), new DbfField[0]) { Encoding = Encoding.UTF8 };
            for (int k = 0; k < attrFields.Count; k++) AddDbfField(options, t.FieldList[attrFields[k]], dbfNames[k]);

            // The .fields file exists only in this stub: it keeps field types, lengths, aliases
            // and the geometry type that a dbf cannot hold, and NewTable reads it back when its
            // count of attribute fields matches the dbf.
            WriteSidecar(t, Sidecar(basePath));
            if (t.ShapeIndex >= 0)
            {
                var sr = t.SpatialReference as SpatialReferenceBase;
                options.Projection = sr == null || sr.CS == null ? null : sr.Wkt;
                using (var writer = Shapefile.OpenWrite(basePath + ".shp", options))
                {
                    foreach (var r in t.Rows)
                    {
                        var g = r.Values[t.ShapeIndex] as GeometryBase;
                        writer.Geometry = g == null || g.IsEmpty ? Empty(options.ShapeType) : Fit(g.ToNts(), options.ShapeType);
                        for (int k = 0; k < attrFields.Count; k++) writer.Fields[k].Value = DbfValue(r.Values[attrFields[k]]);
                        writer.Write();
                    }
                }
                // with no records the writer leaves the file length 0; the header alone is 100 bytes (50 words)
                if (t.Rows.Count == 0)
                    foreach (var file in new[] { basePath + ".shp", basePath + ".shx" })
                        using (var s = File.OpenWrite(file)) { s.Position = 24; s.Write(new byte[] { 0, 0, 0, 50 }, 0, 4); }
            }
            else
            {
                using (var writer = new DbfWriter(basePath + ".dbf", options.Fields, Encoding.UTF8))
                {
                    foreach (var r in t.Rows)
                    {
                        for (int k = 0; k < attrFields.Count; k++) writer.Fields[k].Value = DbfValue(r.Values[attrFields[k]]);
                        writer.Write();
                    }
                }
            }
        }

        private static NetTopologySuite.Geometries.Geometry Fit(NetTopologySuite.Geometries.Geometry g, ShapeType type)
        {
            var f = g.Factory;
            if (type == ShapeType.Polygon && g is NetTopologySuite.Geometries.GeometryCollection gc && !(g is NetTopologySuite.Geometries.MultiPolygon))
                return f.CreateMultiPolygon(Enumerable.Range(0, gc.NumGeometries).Select(gc.GetGeometryN).OfType<NetTopologySuite.Geometries.Polygon>().ToArray());
            if (type == ShapeType.MultiPoint && g is NetTopologySuite.Geometries.Point p)
                return f.CreateMultiPoint(new[] { p });
            return g;
        }

        /// <summary>An empty shape of the type (a row with no shape).</summary>
        private static NetTopologySuite.Geometries.Geometry Empty(ShapeType type)
        {
            var f = GeometryBase.Factory;
            if (type.IsPoint()) return f.CreatePoint();
            if (type.IsMultiPoint()) return f.CreateMultiPoint();
            if (type.IsPolyLine()) return f.CreateMultiLineString();
            return f.CreateMultiPolygon();
        }

        private static object DbfValue(object v)
        {
            if (v == null || v is DBNull) return null;
            if (v is short s) return (int)s;
            if (v is float fl) return (double)fl;
            return v;
        }

        private static ShapeType ShapeTypeOf(esriGeometryType t)
        {
            switch (t)
            {
                case esriGeometryType.esriGeometryPoint: return ShapeType.Point;
                case esriGeometryType.esriGeometryMultipoint: return ShapeType.MultiPoint;
                case esriGeometryType.esriGeometryPolyline: return ShapeType.PolyLine;
                case esriGeometryType.esriGeometryPolygon: return ShapeType.Polygon;
                default: return ShapeType.NullShape;
            }
        }

        private static esriGeometryType GeometryTypeOf(ShapeType t)
        {
            if (t.IsPoint()) return esriGeometryType.esriGeometryPoint;
            if (t.IsMultiPoint()) return esriGeometryType.esriGeometryMultipoint;
            if (t.IsPolyLine()) return esriGeometryType.esriGeometryPolyline;
            if (t.IsPolygon()) return esriGeometryType.esriGeometryPolygon;
            return esriGeometryType.esriGeometryNull;
        }

        /// <summary>dBASE names: at most 10 characters, unique.</summary>
        private static List<string> DbfNames(IEnumerable<string> names)
        {
            var result = new List<string>();
            foreach (var n in names)
            {
                var d = n.Length > 10 ? n.Substring(0, 10) : n;
                for (int i = 1; result.Contains(d, StringComparer.OrdinalIgnoreCase); i++)
                    d = (n.Length > 8 ? n.Substring(0, 8) : n) + "_" + i;
                result.Add(d);
            }
            return result;
        }

        private static void AddDbfField(ShapefileWriterOptions options, IField f, string name)
        {
            switch (f.Type)
            {
                case esriFieldType.esriFieldTypeSmallInteger:
                case esriFieldType.esriFieldTypeInteger: options.AddNumericInt32Field(name); break;
                case esriFieldType.esriFieldTypeSingle:
                case esriFieldType.esriFieldTypeDouble: options.AddNumericDoubleField(name); break;
                case esriFieldType.esriFieldTypeDate: options.AddDateField(name); break;
                default: options.AddCharacterField(name, f.Length > 0 ? Math.Min(f.Length, 254) : 254); break;
            }
        }

        /// <summary>Field name, type, length, precision, scale and alias, one line each, tab-separated.</summary>
        private static void WriteSidecar(GdbTable t, string path)
        {
            var lines = t.FieldList.Select(f => string.Join("\t", f.Name, f.Type.ToString(), f.Length.ToString(CultureInfo.InvariantCulture),
                f.Precision.ToString(CultureInfo.InvariantCulture), f.Scale.ToString(CultureInfo.InvariantCulture), f.AliasName ?? f.Name,
                f.Type == esriFieldType.esriFieldTypeGeometry ? ((int)f.GeometryDef.GeometryType).ToString(CultureInfo.InvariantCulture) : ""));
            File.WriteAllLines(path, lines);
        }

        private static List<IField> ReadSidecar(string path)
        {
            if (!File.Exists(path)) return null;
            var result = new List<IField>();
            foreach (var line in File.ReadAllLines(path))
            {
                var p = line.Split('\t');
                if (p.Length < 6) continue;
                var f = new FieldClass
                {
                    Name = p[0],
                    Type = (esriFieldType)Enum.Parse(typeof(esriFieldType), p[1]),
                    Length = int.Parse(p[2], CultureInfo.InvariantCulture),
                    Precision = int.Parse(p[3], CultureInfo.InvariantCulture),
                    Scale = int.Parse(p[4], CultureInfo.InvariantCulture),
                    AliasName = p[5],
                };
                if (f.Type == esriFieldType.esriFieldTypeGeometry)
                    f.GeometryDef = new GeometryDefClass { GeometryType = (esriGeometryType)int.Parse(p[6], CultureInfo.InvariantCulture) };
                result.Add(f);
            }
            return result;
        }

        private static GdbTable Load(GdbWorkspace ws, string baseName, string name)
        {
            var basePath = Path.Combine(ws.PathName, baseName);
            if (File.Exists(basePath + ".shp")) return LoadShapefile(ws, baseName, basePath);
            if (File.Exists(basePath + ".dbf")) return LoadDbf(ws, baseName, basePath);
            if (name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(ws.PathName, name))) return LoadCsv(ws, name);
            if (File.Exists(basePath + ".csv")) return LoadCsv(ws, baseName + ".csv");
            return null;
        }

        private static IField FieldOf(DbfField d)
        {
            var f = new FieldClass { Name = d.Name };
            switch (d.FieldType)
            {
                case DbfType.Character: f.Type = esriFieldType.esriFieldTypeString; f.Length = d.Length; break;
                case DbfType.Date: f.Type = esriFieldType.esriFieldTypeDate; break;
                case DbfType.Logical: f.Type = esriFieldType.esriFieldTypeSmallInteger; break;
                case DbfType.Numeric:
                    if (d.NumericScale == 0 && d.Length <= 9) { f.Type = esriFieldType.esriFieldTypeInteger; f.Precision = d.Length; }
                    else { f.Type = esriFieldType.esriFieldTypeDouble; f.Precision = d.Length; f.Scale = d.NumericScale; }
                    break;
                default: f.Type = esriFieldType.esriFieldTypeDouble; f.Precision = d.Length; f.Scale = d.NumericScale; break;
            }
            return f;
        }

        private static GdbTable NewTable(GdbWorkspace ws, string name, List<IField> fields, string basePath, esriGeometryType? shapeType, ISpatialReference sr)
        {
            var side = ReadSidecar(Sidecar(basePath));
            var all = new FieldsClass();
            if (side != null && side.Count(f => f.Type != esriFieldType.esriFieldTypeOID && f.Type != esriFieldType.esriFieldTypeGeometry) == fields.Count)
            {
                foreach (var f in side)
                {
                    if (f.Type == esriFieldType.esriFieldTypeGeometry)
                        ((GeometryDefClass)f.GeometryDef).SpatialReference = sr;
                    all.AddField(f);
                }
            }
            else
            {
                all.AddField(new FieldClass { Name = ws.Type == esriWorkspaceType.esriFileSystemWorkspace ? "FID" : "OBJECTID", Type = esriFieldType.esriFieldTypeOID, Editable = false, IsNullable = false });
                if (shapeType.HasValue)
                    all.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = shapeType.Value, SpatialReference = sr } });
                foreach (var f in fields) all.AddField(f);
            }
            return new GdbTable(ws, name, all, shapeType.HasValue ? "Shape" : null);
        }

        private static object FromDbf(IField f, object v)
        {
            if (v == null) return DBNull.Value;
            if (f.Type == esriFieldType.esriFieldTypeString && v is string s) return s.TrimEnd();
            try { return FieldValues.Coerce(f, v is bool b ? (b ? 1 : 0) : v); } catch { return DBNull.Value; }
        }

        private static void AddLoaded(GdbTable t, object[] attrs, IGeometry shape)
        {
            var values = new object[t.FieldList.Count];
            int k = 0;
            for (int i = 0; i < values.Length; i++)
            {
                var f = t.FieldList[i];
                if (f.Type == esriFieldType.esriFieldTypeOID) values[i] = t.NextOID;
                else if (f.Type == esriFieldType.esriFieldTypeGeometry) values[i] = (object)shape ?? DBNull.Value;
                else if (f.Type == esriFieldType.esriFieldTypeBlob) values[i] = DBNull.Value;
                else values[i] = FromDbf(f, k < attrs.Length ? attrs[k++] : null);
            }
            t.Rows.Add(new RowData { OID = t.NextOID++, Values = values });
        }

        private static GdbTable LoadShapefile(GdbWorkspace ws, string name, string basePath)
        {
            // Attributes are always read as UTF-8 here, whatever code page a .cpg file names;
            // ArcGIS reads the attributes with the code page in the .cpg file when there is one.
            using (var reader = Shapefile.OpenRead(basePath + ".shp", new NetTopologySuite.IO.Esri.Shapefiles.Readers.ShapefileReaderOptions { Encoding = Encoding.UTF8 }))
            {
                ISpatialReference sr = null;
                if (!string.IsNullOrWhiteSpace(reader.Projection))
                {
                    try { sr = SpatialReferenceBase.FromWkt(reader.Projection); } catch { sr = new UnknownCoordinateSystemClass(); }
                }
                var fields = Enumerable.Range(0, reader.Fields.Count).Select(i => FieldOf(reader.Fields[i])).ToList();
                var gtype = GeometryTypeOf(reader.ShapeType);
                var t = NewTable(ws, name, fields, basePath, gtype, sr);
                while (reader.Read())
                {
                    var attrs = Enumerable.Range(0, reader.Fields.Count).Select(i => reader.Fields[i].Value).ToArray();
                    var g = reader.Geometry == null || reader.Geometry.IsEmpty ? null : GeometryBase.FromNts(reader.Geometry, sr, gtype);
                    AddLoaded(t, attrs, g);
                }
                return t;
            }
        }

        private static GdbTable LoadDbf(GdbWorkspace ws, string name, string basePath)
        {
            using (var reader = new DbfReader(basePath + ".dbf", Encoding.UTF8))
            {
                var fields = Enumerable.Range(0, reader.Fields.Count).Select(i => FieldOf(reader.Fields[i])).ToList();
                var t = NewTable(ws, name, fields, basePath, null, null);
                while (reader.Read())
                    AddLoaded(t, Enumerable.Range(0, reader.Fields.Count).Select(i => reader.Fields[i].Value).ToArray(), null);
                return t;
            }
        }

        /// <summary>A comma-separated text file with a header line; a column of numbers becomes a numeric field.</summary>
        private static GdbTable LoadCsv(GdbWorkspace ws, string fileName)
        {
            var lines = File.ReadAllLines(Path.Combine(ws.PathName, fileName)).Where(l => l.Trim().Length > 0).ToList();
            if (lines.Count == 0) return null;
            var header = SplitCsv(lines[0]);
            var rows = lines.Skip(1).Select(SplitCsv).ToList();
            var fields = new List<IField>();
            for (int c = 0; c < header.Count; c++)
            {
                var values = rows.Select(r => c < r.Count ? r[c] : "").Where(v => v != "").ToList();
                double d;
                int n;
                var f = new FieldClass { Name = header[c].Trim() };
                if (values.Count > 0 && values.All(v => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))) f.Type = esriFieldType.esriFieldTypeInteger;
                else if (values.Count > 0 && values.All(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))) f.Type = esriFieldType.esriFieldTypeDouble;
                else { f.Type = esriFieldType.esriFieldTypeString; f.Length = 255; }
                fields.Add(f);
            }
            var t = NewTable(ws, fileName, fields, Path.Combine(ws.PathName, fileName), null, null);
            foreach (var r in rows) AddLoaded(t, r.Cast<object>().ToArray(), null);
            t.ReadOnly = true;
            return t;
        }

        private static List<string> SplitCsv(string line)
        {
            var result = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else if (c == ',' && !quoted) { result.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            result.Add(cur.ToString());
            return result;
        }
    }
}
