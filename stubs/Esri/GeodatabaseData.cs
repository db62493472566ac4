// Stand-in for the desktop GIS host's geodatabase library: tables, feature classes, rows and cursors held in memory
// and kept on disk as shapefiles/dbf (see DataStore).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IRowBuffer
    {
        IFields Fields { get; }
        object get_Value(int index);
        void set_Value(int index, object value);
        Indexed<int, object> Value { get; }
    }

    public partial interface IRow : IRowBuffer
    {
        int OID { get; }
        bool HasOID { get; }
        ITable Table { get; }
        void Store();
        void Delete();
    }

    public partial interface IObject : IRow
    {
        IObjectClass Class { get; }
    }

    public partial interface IFeatureBuffer : IRowBuffer
    {
        IGeometry Shape { get; set; }
    }

    public partial interface IFeature : IObject
    {
        IGeometry Shape { get; set; }
        IGeometry ShapeCopy { get; }
        IEnvelope Extent { get; }
        esriFeatureType FeatureType { get; }
    }

    /// <summary>Stored values of one row.</summary>
    internal partial class RowData
    {
        public int OID;
        public object[] Values;
    }

    /// <summary>A row or feature: a copy of the stored values that Store() writes back.</summary>
    public partial class GdbRow : IFeature, IFeatureBuffer
    {
        internal readonly GdbTable Owner;
        internal int m_oid = -1;
        internal object[] m_values;

        internal GdbRow(GdbTable owner, RowData data)
        {
            Owner = owner;
            m_values = new object[owner.FieldList.Count];
            for (int i = 0; i < m_values.Length; i++) m_values[i] = DBNull.Value;
            if (data != null)
            {
                m_oid = data.OID;
                Array.Copy(data.Values, m_values, Math.Min(data.Values.Length, m_values.Length));
            }
            if (owner.OIDIndex >= 0 && m_oid >= 0) m_values[owner.OIDIndex] = m_oid;
        }

        public IFields Fields { get { return Owner.Fields; } }
        public int OID { get { return m_oid; } }
        public bool HasOID { get { return Owner.HasOID; } }
        public ITable Table { get { return Owner; } }
        public IObjectClass Class { get { return Owner; } }
        public esriFeatureType FeatureType { get { return esriFeatureType.esriFTSimple; } }

        public object get_Value(int index)
        {
            if (index < 0 || index >= m_values.Length) throw new ArgumentOutOfRangeException("index", "No field at index " + index);
            var v = m_values[index];
            if (v is IGeometry && v is IClone c) return c.Clone();
            return v;
        }

        public void set_Value(int index, object value)
        {
            if (index < 0 || index >= m_values.Length) throw new ArgumentOutOfRangeException("index", "No field at index " + index);
            var field = Owner.FieldList[index];
            if (field.Type == esriFieldType.esriFieldTypeOID) return;
            if (field.Type == esriFieldType.esriFieldTypeGeometry) { Shape = value as IGeometry; return; }
            m_values[index] = FieldValues.Coerce(field, value);
        }

        public Indexed<int, object> Value { get { return new Indexed<int, object>(get_Value, set_Value); } }

        public IGeometry Shape
        {
            get
            {
                int i = Owner.ShapeIndex;
                return i < 0 || m_values[i] is DBNull ? null : (IGeometry)m_values[i];
            }
            set
            {
                int i = Owner.ShapeIndex;
                if (i < 0) return; // a row of a table (no shape field) is no feature buffer in the host: it takes no shape
                if (value == null) { m_values[i] = DBNull.Value; return; }
                var g = (IGeometry)((IClone)value).Clone();
                if (g is IEnvelope env && Owner.ShapeType == esriGeometryType.esriGeometryPolygon)
                    g = GeometryBase.FromNts(((GeometryBase)env).ToNts(), env.SpatialReference, esriGeometryType.esriGeometryPolygon);
                if (g is PolygonClass polygon) polygon.Close();
                if (Owner.SpatialReference != null)
                {
                    if (g.SpatialReference != null) g.Project(Owner.SpatialReference);
                    else g.SpatialReference = Owner.SpatialReference;
                }
                m_values[i] = g;
            }
        }

        public IGeometry ShapeCopy { get { var s = Shape; return s == null ? null : (IGeometry)((IClone)s).Clone(); } }
        public IEnvelope Extent { get { var s = Shape; return s == null ? new EnvelopeClass() : s.Envelope; } }

        public void Store()
        {
            // A row built with no stored data has OID -1 until this first Store, which adds it and
            // takes the new OID; in the host, a row from CreateRow already has its OID before
            // Store.
            if (m_oid < 0) m_oid = Owner.AddRow(m_values);
            else Owner.UpdateRow(m_oid, m_values);
            if (Owner.OIDIndex >= 0) m_values[Owner.OIDIndex] = m_oid;
        }

        public void Delete() { Owner.DeleteRow(m_oid); }
    }

    public partial interface ICursor
    {
        IFields Fields { get; }
        int FindField(string name);
        IRow NextRow();
        void UpdateRow(IRow row);
        void DeleteRow();
        object InsertRow(IRowBuffer buffer);
        void Flush();
    }

    public partial interface IFeatureCursor
    {
        IFields Fields { get; }
        int FindField(string name);
        IFeature NextFeature();
        void UpdateFeature(IFeature feature);
        void DeleteFeature();
        object InsertFeature(IFeatureBuffer buffer);
        void Flush();
    }

    /// <summary>A search, update or insert cursor over a snapshot of the rows that fit a filter.</summary>
    public partial class GdbCursor : ICursor, IFeatureCursor, IDisposable
    {
        private readonly GdbTable m_table;
        private readonly List<RowData> m_rows;
        private readonly ISpatialReference m_outputSR;
        private int m_pos = -1;

        internal GdbCursor(GdbTable table, List<RowData> rows, ISpatialReference outputSR = null)
        {
            m_table = table;
            m_rows = rows;
            m_outputSR = outputSR;
        }

        public IFields Fields { get { return m_table.Fields; } }
        public int FindField(string name) { return m_table.FindField(name); }

        public IRow NextRow()
        {
            if (m_rows == null) return null;
            m_pos++;
            if (m_pos >= m_rows.Count) return null;
            var row = new GdbRow(m_table, m_rows[m_pos]);
            if (m_outputSR != null && m_table.ShapeIndex >= 0 && row.m_values[m_table.ShapeIndex] is IGeometry g)
            {
                var copy = (IGeometry)((IClone)g).Clone();
                copy.Project(m_outputSR);
                row.m_values[m_table.ShapeIndex] = copy;
            }
            return row;
        }

        public IFeature NextFeature() { return (IFeature)NextRow(); }
        public void UpdateRow(IRow row) { row.Store(); }
        public void UpdateFeature(IFeature feature) { feature.Store(); }
        public void DeleteRow() { if (m_pos >= 0 && m_pos < m_rows.Count) m_table.DeleteRow(m_rows[m_pos].OID); }
        public void DeleteFeature() { DeleteRow(); }

        public object InsertRow(IRowBuffer buffer)
        {
            var row = (GdbRow)buffer;
            return m_table.AddRow(row.m_values);
        }

        public object InsertFeature(IFeatureBuffer buffer) { return InsertRow(buffer); }
        public void Flush() { m_table.Save(); }
        public void Dispose() { }
    }

    public partial interface ISelectionSet
    {
        int Count { get; }
        IEnumIDs IDs { get; }
        ITable Target { get; }
        void Add(int oid);
        void AddList(int count, ref int oidList);
        void RemoveList(int count, ref int oidList);
        void Search(IQueryFilter queryFilter, bool recycling, out ICursor cursor);
        ISelectionSet Select(IQueryFilter queryFilter, esriSelectionType selType, esriSelectionOption selOption, IWorkspace selectionContainer);
        void Combine(ISelectionSet otherSet, esriSetOperation setOp, out ISelectionSet resultSet);
    }

    public partial interface ISelectionSet2 : ISelectionSet { }

    public enum esriSelectionType { esriSelectionTypeIDSet = 1, esriSelectionTypeSnapshot = 2, esriSelectionTypeHybrid = 3 }
    public enum esriSelectionOption { esriSelectionOptionNormal = 1, esriSelectionOptionOnlyOne = 2, esriSelectionOptionEmpty = 3 }
    public enum esriSetOperation { esriSetUnion = 1, esriSetIntersection = 2, esriSetDifference = 3, esriSetSymDifference = 4 }

    public partial interface IEnumIDs
    {
        int Next();
        void Reset();
    }

    /// <summary>A set of row ids of one table.</summary>
    public partial class GdbSelectionSet : ISelectionSet2, IEnumIDs
    {
        private readonly GdbTable m_table;
        internal readonly List<int> Ids;
        private int m_pos;

        internal GdbSelectionSet(GdbTable table, IEnumerable<int> ids)
        {
            m_table = table;
            Ids = ids.Distinct().ToList();
        }

        public int Count { get { return Ids.Count; } }
        /// <summary>
        /// Each read gives back this same set as the enumerator and moves its shared position to
        /// the start, so two enumerations of one set step through one position together; in the
        /// host, each read gives its own enumerator.
        /// </summary>
        public IEnumIDs IDs { get { m_pos = 0; return this; } }
        public ITable Target { get { return m_table; } }
        public int Next() { return m_pos < Ids.Count ? Ids[m_pos++] : -1; }
        public void Reset() { m_pos = 0; }
        public void Add(int oid) { if (!Ids.Contains(oid)) Ids.Add(oid); }
        public void AddList(int count, ref int oidList)
        {
            for (int i = 0; i < count; i++) Add(System.Runtime.CompilerServices.Unsafe.Add(ref oidList, i));
        }

        public void RemoveList(int count, ref int oidList)
        {
            for (int i = 0; i < count; i++) Ids.Remove(System.Runtime.CompilerServices.Unsafe.Add(ref oidList, i));
        }

        public void Search(IQueryFilter queryFilter, bool recycling, out ICursor cursor)
        {
            cursor = m_table.SearchRows(queryFilter, Ids);
        }

        public ISelectionSet Select(IQueryFilter queryFilter, esriSelectionType selType, esriSelectionOption selOption, IWorkspace selectionContainer)
        {
            return new GdbSelectionSet(m_table, m_table.Matching(queryFilter, Ids).Select(r => r.OID));
        }

        public void Combine(ISelectionSet otherSet, esriSetOperation setOp, out ISelectionSet resultSet)
        {
            var other = ((GdbSelectionSet)otherSet).Ids;
            IEnumerable<int> ids;
            switch (setOp)
            {
                case esriSetOperation.esriSetIntersection: ids = Ids.Intersect(other); break;
                case esriSetOperation.esriSetDifference: ids = Ids.Except(other); break;
                case esriSetOperation.esriSetSymDifference: ids = Ids.Except(other).Concat(other.Except(Ids)); break;
                default: ids = Ids.Union(other); break;
            }
            resultSet = new GdbSelectionSet(m_table, ids);
        }
    }

    /// <summary>Evaluates SQL where clauses and order-by clauses through System.Data expressions.</summary>
    internal static partial class WhereClause
    {
        public static Func<RowData, bool> Compile(GdbTable table, string where)
        {
            if (string.IsNullOrWhiteSpace(where)) return r => true;
            var dt = new DataTable { Locale = System.Globalization.CultureInfo.InvariantCulture, CaseSensitive = false };
            var columns = new List<int>();
            for (int i = 0; i < table.FieldList.Count; i++)
            {
                var f = table.FieldList[i];
                if (f.Type == esriFieldType.esriFieldTypeGeometry || f.Type == esriFieldType.esriFieldTypeBlob) continue;
                dt.Columns.Add(f.Name, FieldValues.ClrType(f.Type));
                columns.Add(i);
            }
            var expression = Translate(where);
            dt.Columns.Add("__match", typeof(bool), expression);
            var dataRow = dt.NewRow();
            dt.Rows.Add(dataRow);
            return r =>
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    int i = columns[c];
                    dataRow[c] = i == table.OIDIndex ? r.OID : (r.Values[i] ?? DBNull.Value);
                }
                var m = dataRow["__match"];
                return m is bool b && b;
            };
        }

        /// <summary>Quoted names become [names]; the rest of the SQL is the same in both languages.</summary>
        internal static string Translate(string where)
        {
            var s = Regex.Replace(where, "\"([^\"]+)\"", "[$1]");
            s = Regex.Replace(s, @"\bupper\s*\(([^()]*)\)", "$1", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\blower\s*\(([^()]*)\)", "$1", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bdate\s+'([^']*)'", "#$1#", RegexOptions.IgnoreCase);
            return s;
        }

        public static IEnumerable<RowData> Order(GdbTable table, IEnumerable<RowData> rows, string postfix)
        {
            if (string.IsNullOrWhiteSpace(postfix)) return rows;
            var m = Regex.Match(postfix, @"order\s+by\s+(.+)$", RegexOptions.IgnoreCase);
            if (!m.Success) return rows;
            IOrderedEnumerable<RowData> ordered = null;
            foreach (var part in m.Groups[1].Value.Split(','))
            {
                var bits = part.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int i = table.FindField(bits[0].Trim('"', '[', ']'));
                bool desc = bits.Length > 1 && bits[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
                Func<RowData, object> key = r => i == table.OIDIndex ? r.OID : (r.Values[i] is DBNull ? null : r.Values[i]);
                if (ordered == null) ordered = desc ? rows.OrderByDescending(key) : rows.OrderBy(key);
                else ordered = desc ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
            }
            return ordered ?? rows;
        }
    }
}
