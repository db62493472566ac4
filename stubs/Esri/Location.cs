// Stand-in for the desktop GIS host's geocoding library: an address locator that matches addresses against a
// small reference table of addresses with coordinates. A locator is a ".loc" text file:
//   reference=<table of addresses with coordinates: a .csv or .dbf file, relative to the .loc file>
//   fields=<the address fields, comma-separated: columns of the reference table and the locator's inputs>
//   x=<column of the x coordinate>   y=<column of the y coordinate>   (WGS 1984)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Location
{
    public partial interface ILocator
    {
        string Name { get; }
        string Description { get; set; }
    }

    public partial interface IAddressInputs
    {
        IFields AddressFields { get; }
        object get_DefaultInputFieldNames(string addressField);
    }

    public partial interface IAddressGeocoding
    {
        IFields MatchFields { get; }
        void Validate();
        IPropertySet MatchAddress(IPropertySet address);
        void MatchTable(ITable addressTable, string addressFieldNames, string whereClause, IFeatureClass outputFeatureClass,
            string outputFieldNames, IPropertySet fieldsToCopy, ITrackCancel cancelTracker);
    }

    public partial interface IGeocodingProperties
    {
        bool UseRelativePaths { get; set; }
    }

    public partial interface ILocatorWorkspace
    {
        string PathName { get; }
        ILocator GetLocator(string name);
    }

    public partial interface ILocatorDataset
    {
        ILocatorWorkspace LocatorWorkspace { get; }
    }

    public partial interface ILocatorAttach2
    {
        void AttachLocator(ILocator locator, ITable table, string inputFieldNames, string outputFieldNames);
    }

    /// <summary>A folder of .loc files.</summary>
    public partial class LocatorWorkspaceClass : ILocatorWorkspace, ILocatorAttach2
    {
        public string PathName { get; set; }

        public ILocator GetLocator(string name)
        {
            var file = Path.Combine(PathName, name.EndsWith(".loc", StringComparison.OrdinalIgnoreCase) ? name : name + ".loc");
            if (!File.Exists(file)) throw new System.Runtime.InteropServices.COMException("Locator not found: " + file);
            return new ReferenceLocator(file, this);
        }

        /// <summary>Records beside the table which locator made it and from which fields.</summary>
        public void AttachLocator(ILocator locator, ITable table, string inputFieldNames, string outputFieldNames)
        {
            var md = table as IMetadata;
            if (md == null) return;
            var props = md.Metadata;
            props.SetProperty("Locator", ((ReferenceLocator)locator).FileName);
            props.SetProperty("LocatorInputFields", inputFieldNames);
            props.SetProperty("LocatorOutputFields", outputFieldNames);
            md.Metadata = props;
        }
    }

    public partial interface ILocatorManager
    {
        ILocatorWorkspace GetLocatorWorkspaceFromPath(string path);
    }

    public partial class LocatorManagerClass : ILocatorManager
    {
        public ILocatorWorkspace GetLocatorWorkspaceFromPath(string path)
        {
            return new LocatorWorkspaceClass { PathName = path.Replace('\\', '/') };
        }
    }

    /// <summary>
    /// Matches an address when each address value given equals (ignoring case, punctuation and extra
    /// spaces) the reference row's value of that field; the first such row gives the point.
    /// </summary>
    public partial class ReferenceLocator : ILocator, IAddressInputs, IAddressGeocoding, IGeocodingProperties, ILocatorDataset
    {
        private readonly Dictionary<string, string> m_props;
        private readonly string[] m_fields;
        private readonly LocatorWorkspaceClass m_workspace;

        public ReferenceLocator(string file, LocatorWorkspaceClass workspace)
        {
            FileName = file;
            m_workspace = workspace;
            m_props = File.ReadAllLines(file).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
            m_fields = Prop("fields").Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).ToArray();
        }

        public string FileName { get; private set; }
        public string Name { get { return Path.GetFileNameWithoutExtension(FileName); } }
        public string Description { get; set; }
        /// <summary>
        /// Only stored: a relative reference path is resolved against the folder of the .loc file
        /// whatever this holds.
        /// </summary>
        public bool UseRelativePaths { get; set; }
        public ILocatorWorkspace LocatorWorkspace { get { return m_workspace; } }

        private string Prop(string name)
        {
            string v;
            return m_props.TryGetValue(name, out v) ? v : "";
        }

        public IFields AddressFields
        {
            get
            {
                var fields = new FieldsClass();
                for (int i = 0; i < m_fields.Length; i++)
                    fields.AddField(new FieldClass { Name = m_fields[i], Type = esriFieldType.esriFieldTypeString, Length = 100, Required = i == 0 });
                return fields;
            }
        }

        public object get_DefaultInputFieldNames(string addressField)
        {
            // Offers just the field name as given, in upper case and in lower case, for example
            // City, CITY and city. The library's locators offer the alternative input names their
            // style lists.
            return new[] { addressField, addressField.ToUpperInvariant(), addressField.ToLowerInvariant() };
        }

        public IFields MatchFields
        {
            get
            {
                var fields = new FieldsClass();
                fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPoint, SpatialReference = WGS84 } });
                fields.AddField(new FieldClass { Name = "Status", Type = esriFieldType.esriFieldTypeString, Length = 1 });
                fields.AddField(new FieldClass { Name = "Score", Type = esriFieldType.esriFieldTypeDouble });
                fields.AddField(new FieldClass { Name = "Match_addr", Type = esriFieldType.esriFieldTypeString, Length = 120 });
                return fields;
            }
        }

        private static ISpatialReference WGS84 { get { return new SpatialReferenceEnvironmentClass().CreateGeographicCoordinateSystem(4326); } }

        private string ReferencePath
        {
            get
            {
                var r = Prop("reference").Replace('\\', '/');
                return Path.IsPathRooted(r) ? r : Path.Combine(Path.GetDirectoryName(FileName), r);
            }
        }

        public void Validate()
        {
            if (m_fields.Length == 0 || Reference() == null)
                throw new System.Runtime.InteropServices.COMException("The locator's reference data is not available: " + ReferencePath);
        }

        private GdbTable Reference() { return DataStore.OpenPath(ReferencePath); }

        private static string Norm(object v)
        {
            var s = v == null || v is DBNull ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            return Regex.Replace(Regex.Replace(s.ToUpperInvariant(), @"[^\w\s]", " "), @"\s+", " ").Trim();
        }

        /// <summary>Finds the reference row for the address values of the locator's fields (null or "" = not given).</summary>
        private IPropertySet Match(string[] values)
        {
            var table = Reference();
            var result = new PropertySetClass();
            int[] cols = m_fields.Select(f => table.FindField(f)).ToArray();
            int x = table.FindField(Prop("x")), y = table.FindField(Prop("y"));
            var given = Enumerable.Range(0, m_fields.Length).Where(i => i < values.Length && Norm(values[i]) != "").ToList();
            // A row matches only when the normalized values are exactly equal, with no tolerance
            // for spelling, so each address is either fully matched or not matched at all. The
            // library also scores near matches.
            var hit = given.Count == 0 ? null : table.Rows.FirstOrDefault(r => given.All(i => cols[i] >= 0 && Norm(r.Values[cols[i]]) == Norm(values[i])));
            if (hit == null)
            {
                result.SetProperty("Shape", null);
                result.SetProperty("Status", "U");
                result.SetProperty("Score", 0.0);
                result.SetProperty("Match_addr", "");
                return result;
            }
            var point = new PointClass { X = Convert.ToDouble(hit.Values[x]), Y = Convert.ToDouble(hit.Values[y]), SpatialReference = WGS84 };
            result.SetProperty("Shape", point);
            // Status is only M or U here, and Score is only 100 or 0. The library also reports T
            // for tied candidates and gives scores in between.
            result.SetProperty("Status", "M");
            result.SetProperty("Score", 100.0);
            // Joins the matched row's non-empty address values in their stored form, not
            // normalized. For example, a row holding "12 Main St" and "Springfield" gives "12 Main
            // St, Springfield". The library writes the address as its locator style formats it.
            result.SetProperty("Match_addr", string.Join(", ", cols.Where(c => c >= 0).Select(c => Convert.ToString(hit.Values[c])).Where(s => s.Length > 0)));
            return result;
        }

        public IPropertySet MatchAddress(IPropertySet address)
        {
            var values = m_fields.Select(f => { try { return Convert.ToString(address.GetProperty(f)); } catch (System.Runtime.InteropServices.COMException) { return ""; } }).ToArray();
            return Match(values);
        }

        /// <summary>
        /// Writes one feature per row of the table: the match fields (unmatched rows get status "U" and
        /// no shape) and the table's fields named in fieldsToCopy (output name = input name).
        /// addressFieldNames lists the table field for each address field, in order (" " = none).
        /// </summary>
        public void MatchTable(ITable addressTable, string addressFieldNames, string whereClause, IFeatureClass outputFeatureClass,
            string outputFieldNames, IPropertySet fieldsToCopy, ITrackCancel cancelTracker)
        {
            var inputs = addressFieldNames.Split(',').Select(n => addressTable.FindField(n.Trim())).ToArray();
            object names, targets;
            fieldsToCopy.GetAllProperties(out names, out targets);
            var copy = ((object[])names).Select((n, i) => new { To = outputFeatureClass.FindField((string)n), From = addressTable.FindField((string)((object[])targets)[i]) })
                .Where(c => c.To >= 0 && c.From >= 0).ToList();
            var match = MatchFields;
            var insert = outputFeatureClass.Insert(true);
            var buffer = outputFeatureClass.CreateFeatureBuffer();
            var cursor = addressTable.Search(string.IsNullOrEmpty(whereClause) ? null : new QueryFilterClass { WhereClause = whereClause }, false);
            for (var row = cursor.NextRow(); row != null; row = cursor.NextRow())
            {
                if (cancelTracker != null && !cancelTracker.Continue()) break;
                var values = inputs.Select(i => i >= 0 ? Convert.ToString(row.get_Value(i)) : "").ToArray();
                var found = Match(values);
                for (int i = 0; i < buffer.Fields.FieldCount; i++)
                    if (buffer.Fields.get_Field(i).Type != esriFieldType.esriFieldTypeOID) buffer.set_Value(i, DBNull.Value);
                buffer.Shape = found.GetProperty("Shape") as IGeometry;
                for (int i = 0; i < match.FieldCount; i++)
                {
                    var name = match.get_Field(i).Name;
                    int to = outputFeatureClass.FindField(name);
                    if (to >= 0 && name != "Shape") buffer.set_Value(to, found.GetProperty(name));
                }
                foreach (var c in copy) buffer.set_Value(c.To, row.get_Value(c.From));
                insert.InsertFeature(buffer);
            }
            insert.Flush();
        }
    }
}
