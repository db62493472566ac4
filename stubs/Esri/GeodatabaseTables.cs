// Stand-in for the desktop GIS host's geodatabase library: tables and feature classes.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IClass
    {
        IFields Fields { get; }
        int FindField(string name);
        string OIDFieldName { get; }
        bool HasOID { get; }
        UID CLSID { get; }
        void AddField(IField field);
        void DeleteField(IField field);
        IIndexes Indexes { get; }
        void AddIndex(IIndex index);
    }

    public partial interface IIndex { string Name { get; } IFields Fields { get; } }
    public partial interface IIndexes { int IndexCount { get; } IIndex get_Index(int i); }
    public partial interface IIndexEdit { string Name { get; set; } IFields Fields { get; set; } }

    public partial class IndexClass : IIndex, IIndexEdit
    {
        public string Name { get; set; }
        public IFields Fields { get; set; }
    }

    internal partial class IndexList : IIndexes
    {
        internal readonly List<IIndex> Items = new List<IIndex>();
        public int IndexCount { get { return Items.Count; } }
        public IIndex get_Index(int i) { return Items[i]; }
    }

    public partial interface IObjectClass : IClass
    {
        string AliasName { get; }
        int ObjectClassID { get; }
    }

    public partial interface ITable : IClass
    {
        IRow CreateRow();
        IRow GetRow(int oid);
        ICursor GetRows(object oids, bool recycling);
        ICursor Search(IQueryFilter queryFilter, bool recycling);
        ICursor Update(IQueryFilter queryFilter, bool recycling);
        ICursor Insert(bool useBuffering);
        IRowBuffer CreateRowBuffer();
        int RowCount(IQueryFilter queryFilter);
        void DeleteSearchedRows(IQueryFilter queryFilter);
        void UpdateSearchedRows(IQueryFilter queryFilter, IRowBuffer buffer);
        ISelectionSet Select(IQueryFilter queryFilter, esriSelectionType selType, esriSelectionOption selOption, IWorkspace selectionContainer);
    }

    public partial interface IFeatureClass : IObjectClass
    {
        esriGeometryType ShapeType { get; }
        string ShapeFieldName { get; }
        esriFeatureType FeatureType { get; }
        int FeatureClassID { get; }
        IFeatureDataset FeatureDataset { get; }
        IField AreaField { get; }
        IField LengthField { get; }
        int FeatureCount(IQueryFilter queryFilter);
        IFeatureCursor Search(IQueryFilter filter, bool recycling);
        IFeatureCursor Update(IQueryFilter filter, bool recycling);
        IFeatureCursor Insert(bool useBuffering);
        IFeature CreateFeature();
        IFeature GetFeature(int oid);
        IFeatureCursor GetFeatures(object fids, bool recycling);
        IFeatureBuffer CreateFeatureBuffer();
        ISelectionSet Select(IQueryFilter queryFilter, esriSelectionType selType, esriSelectionOption selOption, IWorkspace selectionContainer);
    }

    public partial interface IFeatureDataset : IDataset { }

    public partial interface IDataset
    {
        string Name { get; }
        string BrowseName { get; set; }
        IWorkspace Workspace { get; }
        IName FullName { get; }
        string Category { get; }
        esriDatasetType Type { get; }
        IPropertySet PropertySet { get; }
        bool CanCopy();
        bool CanDelete();
        bool CanRename();
        IDataset Copy(string copyName, IWorkspace copyWorkspace);
        void Delete();
        void Rename(string name);
    }

    public partial interface IGeoDataset
    {
        ISpatialReference SpatialReference { get; }
        IEnvelope Extent { get; }
    }

    public partial interface IGeoDatasetSchemaEdit
    {
        bool CanAlterSpatialReference { get; }
        void AlterSpatialReference(ISpatialReference spatialReference);
    }

    public enum esriSchemaLock { esriSharedSchemaLock = 1, esriExclusiveSchemaLock = 2 }
    public partial interface ISchemaLock { void ChangeSchemaLock(esriSchemaLock schemaLock); }

    /// <summary>
    /// A table or feature class: its fields and rows in memory, kept on disk by DataStore.
    /// </summary>
    public partial class GdbTable : ITable, IFeatureClass, IDataset, IGeoDataset, IGeoDatasetSchemaEdit, ISchemaLock, IMetadata
    {
        /// <summary>The dataset's metadata: named values kept in a "name.meta" file beside it.</summary>
        public IPropertySet Metadata
        {
            get { return DataStore.ReadMetadata(this); }
            set { DataStore.WriteMetadata(this, value); }
        }

        internal readonly List<IField> FieldList = new List<IField>();
        internal readonly List<RowData> Rows = new List<RowData>();
        private readonly FieldsClass m_fields = new FieldsClass();
        private readonly IndexList m_indexes = new IndexList();
        internal int NextOID;
        internal bool ReadOnly;
        internal bool Dirty;

        internal GdbTable(GdbWorkspace workspace, string name, IFields fields, string shapeFieldName)
        {
            WorkspaceImpl = workspace;
            Name = name;
            m_fields.List = FieldList;
            bool gdb = workspace.Type != esriWorkspaceType.esriFileSystemWorkspace;
            NextOID = gdb ? 1 : 0;
            if (fields != null)
            {
                for (int i = 0; i < fields.FieldCount; i++) FieldList.Add((IField)((IClone)fields.get_Field(i)).Clone());
                if (!FieldList.Any(f => f.Type == esriFieldType.esriFieldTypeOID))
                    FieldList.Insert(0, new FieldClass { Name = gdb ? "OBJECTID" : "FID", Type = esriFieldType.esriFieldTypeOID, Editable = false, IsNullable = false, Required = true });
            }
            if (!string.IsNullOrEmpty(shapeFieldName) && FindField(shapeFieldName) >= 0 && FieldList[FindField(shapeFieldName)].Type == esriFieldType.esriFieldTypeGeometry)
                ShapeFieldName = FieldList[FindField(shapeFieldName)].Name;
            else
                ShapeFieldName = FieldList.Where(f => f.Type == esriFieldType.esriFieldTypeGeometry).Select(f => f.Name).FirstOrDefault();
        }

        internal GdbWorkspace WorkspaceImpl;
        public string Name { get; internal set; }
        /// <summary>
        /// The setter ignores its value in this stub, so BrowseName always equals Name. In
        /// ArcObjects, setting BrowseName changes the name the dataset is shown under.
        /// </summary>
        public string BrowseName { get { return Name; } set { } }
        public string AliasName { get { return Name; } }
        public IWorkspace Workspace { get { return WorkspaceImpl; } }
        public string Path { get { return System.IO.Path.Combine(WorkspaceImpl.PathName, Name); } }
        public IFields Fields { get { return m_fields; } }
        public string ShapeFieldName { get; private set; }
        public int OIDIndex { get { return FieldList.FindIndex(f => f.Type == esriFieldType.esriFieldTypeOID); } }
        public int ShapeIndex { get { return ShapeFieldName == null ? -1 : FindField(ShapeFieldName); } }
        public string OIDFieldName { get { int i = OIDIndex; return i < 0 ? "" : FieldList[i].Name; } }
        public bool HasOID { get { return OIDIndex >= 0; } }
        public UID CLSID { get { return new UIDClass { Value = ShapeFieldName == null ? "esriGeoDatabase.Object" : "esriGeoDatabase.Feature" }; } }
        public int ObjectClassID { get { return -1; } }
        public int FeatureClassID { get { return -1; } }
        public esriFeatureType FeatureType { get { return esriFeatureType.esriFTSimple; } }
        public IFeatureDataset FeatureDataset { get { return null; } }
        public IField AreaField { get { return null; } }
        public IField LengthField { get { return null; } }
        public IIndexes Indexes { get { return m_indexes; } }
        public void AddIndex(IIndex index) { m_indexes.Items.Add(index); }
        public string Category { get { return ShapeFieldName == null ? "Table" : "Feature Class"; } }
        public esriDatasetType Type { get { return ShapeFieldName == null ? esriDatasetType.esriDTTable : esriDatasetType.esriDTFeatureClass; } }
        public IPropertySet PropertySet { get { return new PropertySetClass(); } }

        public IGeometryDef GeometryDef { get { int i = ShapeIndex; return i < 0 ? null : FieldList[i].GeometryDef; } }
        public esriGeometryType ShapeType { get { var d = GeometryDef; return d == null ? esriGeometryType.esriGeometryNull : d.GeometryType; } }
        public ISpatialReference SpatialReference { get { var d = GeometryDef; return d == null ? null : d.SpatialReference; } }

        public IEnvelope Extent
        {
            get
            {
                var env = new EnvelopeClass { SpatialReference = SpatialReference };
                int i = ShapeIndex;
                if (i >= 0) foreach (var r in Rows) if (r.Values[i] is IGeometry g && !g.IsEmpty) env.Union(g.Envelope);
                return env;
            }
        }

        public bool CanAlterSpatialReference { get { return true; } }
        public void AlterSpatialReference(ISpatialReference spatialReference)
        {
            var d = GeometryDef as IGeometryDefEdit;
            if (d != null) d.SpatialReference = spatialReference;
            int i = ShapeIndex;
            foreach (var r in Rows) if (r.Values[i] is IGeometry g) g.SpatialReference = spatialReference;
            MarkDirty();
        }

        /// <summary>
        /// ChangeSchemaLock has an empty body in this stub, so it never fails. In ArcObjects,
        /// asking for an exclusive schema lock while another holder has a shared lock throws.
        /// </summary>
        public void ChangeSchemaLock(esriSchemaLock schemaLock) { }

        public IName FullName
        {
            get
            {
                var n = ShapeFieldName == null ? (DatasetNameBase)new TableNameClass() : new FeatureClassNameClass();
                n.Name = Name;
                n.WorkspaceName = (IWorkspaceName)WorkspaceImpl.FullName;
                return n;
            }
        }

        public int FindField(string name) { return m_fields.FindField(name); }

        public void AddField(IField field)
        {
            if (FindField(field.Name) >= 0) throw new ArgumentException("Field " + field.Name + " already exists.");
            FieldList.Add((IField)((IClone)field).Clone());
            foreach (var r in Rows)
            {
                var v = r.Values.ToList();
                v.Add(DBNull.Value);
                r.Values = v.ToArray();
            }
            MarkDirty();
        }

        public void DeleteField(IField field)
        {
            int i = FindField(field.Name);
            if (i < 0) return;
            FieldList.RemoveAt(i);
            foreach (var r in Rows)
            {
                var v = r.Values.ToList();
                v.RemoveAt(i);
                r.Values = v.ToArray();
            }
            MarkDirty();
        }

        internal void MarkDirty()
        {
            Dirty = true;
            DataStore.Touch(this);
        }

        internal int AddRow(object[] values)
        {
            if (ReadOnly) throw new InvalidOperationException(Name + " is read-only.");
            int oid = NextOID++;
            var copy = (object[])values.Clone();
            if (OIDIndex >= 0) copy[OIDIndex] = oid;
            Rows.Add(new RowData { OID = oid, Values = copy });
            MarkDirty();
            return oid;
        }

        internal void UpdateRow(int oid, object[] values)
        {
            if (ReadOnly) throw new InvalidOperationException(Name + " is read-only.");
            var r = Rows.FirstOrDefault(x => x.OID == oid);
            if (r == null) { Rows.Add(new RowData { OID = oid, Values = (object[])values.Clone() }); NextOID = Math.Max(NextOID, oid + 1); }
            else r.Values = (object[])values.Clone();
            MarkDirty();
        }

        internal void DeleteRow(int oid)
        {
            if (ReadOnly) throw new InvalidOperationException(Name + " is read-only.");
            Rows.RemoveAll(x => x.OID == oid);
            MarkDirty();
        }

        /// <summary>Rows that fit the filter's where clause and spatial relation.</summary>
        internal IEnumerable<RowData> Matching(IQueryFilter filter, IEnumerable<int> onlyIds = null)
        {
            IEnumerable<RowData> rows = Rows.ToList();
            if (onlyIds != null)
            {
                var set = new HashSet<int>(onlyIds);
                rows = rows.Where(r => set.Contains(r.OID));
            }
            if (filter == null) return rows;
            var where = WhereClause.Compile(this, filter.WhereClause);
            rows = rows.Where(where);
            if (filter is ISpatialFilter sf && sf.Geometry != null && ShapeIndex >= 0)
            {
                var test = Spatial(sf);
                int si = ShapeIndex;
                rows = rows.Where(r => r.Values[si] is IGeometry g && !g.IsEmpty && test(g));
            }
            if (filter is IQueryFilterDefinition def)
                rows = WhereClause.Order(this, rows, def.PostfixClause);
            return rows;
        }

        private Func<IGeometry, bool> Spatial(ISpatialFilter sf)
        {
            var query = (IGeometry)((IClone)sf.Geometry).Clone();
            if (SpatialReference != null && query.SpatialReference != null) query.Project(SpatialReference);
            var q = ((GeometryBase)query).ToNts();
            var prepared = NetTopologySuite.Geometries.Prepared.PreparedGeometryFactory.Prepare(q);
            switch (sf.SpatialRel)
            {
                case esriSpatialRelEnum.esriSpatialRelEnvelopeIntersects:
                case esriSpatialRelEnum.esriSpatialRelIndexIntersects:
                    return g => q.EnvelopeInternal.Intersects(((GeometryBase)g).ToNts().EnvelopeInternal);
                case esriSpatialRelEnum.esriSpatialRelTouches: return g => prepared.Touches(((GeometryBase)g).ToNts());
                case esriSpatialRelEnum.esriSpatialRelOverlaps: return g => prepared.Overlaps(((GeometryBase)g).ToNts());
                case esriSpatialRelEnum.esriSpatialRelCrosses: return g => prepared.Crosses(((GeometryBase)g).ToNts());
                // the query geometry lies within the feature
                case esriSpatialRelEnum.esriSpatialRelWithin: return g => prepared.CoveredBy(((GeometryBase)g).ToNts());
                // the query geometry contains the feature
                case esriSpatialRelEnum.esriSpatialRelContains: return g => prepared.Covers(((GeometryBase)g).ToNts());
                case esriSpatialRelEnum.esriSpatialRelRelation:
                    return g => ((GeometryBase)g).ToNts().Relate(q, (sf.SpatialRelDescription ?? "").Trim('R', 'E', 'L', 'A', 'T', '(', ')', '\'', ' '));
                default: return g => prepared.Intersects(((GeometryBase)g).ToNts());
            }
        }

        internal GdbCursor SearchRows(IQueryFilter filter, IEnumerable<int> onlyIds = null)
        {
            var sr = filter == null || ShapeFieldName == null ? null : filter.get_OutputSpatialReference(ShapeFieldName);
            return new GdbCursor(this, Matching(filter, onlyIds).ToList(), sr);
        }

        private static IEnumerable<int> Ids(object oids)
        {
            if (oids is IEnumerable<int> e) return e;
            if (oids is System.Collections.IEnumerable any) return any.Cast<object>().Select(Convert.ToInt32);
            return new int[0];
        }

        public IRow CreateRow() { var r = new GdbRow(this, null); r.Store(); return r; }
        public IRow GetRow(int oid)
        {
            var data = Rows.FirstOrDefault(r => r.OID == oid);
            if (data == null) throw new System.Runtime.InteropServices.COMException("A row with this OID was not found: " + oid);
            return new GdbRow(this, data);
        }
        public ICursor GetRows(object oids, bool recycling) { return SearchRows(null, Ids(oids)); }
        /// <summary>
        /// The recycling argument is ignored here, as it is in the other Search, Update and GetRows
        /// overloads. In ArcObjects a recycling cursor reuses one row object for every fetch, so
        /// callers there must not keep a row after asking for the next.
        /// </summary>
        ICursor ITable.Search(IQueryFilter queryFilter, bool recycling) { return SearchRows(queryFilter); }
        ICursor ITable.Update(IQueryFilter queryFilter, bool recycling) { return SearchRows(queryFilter); }
        ICursor ITable.Insert(bool useBuffering) { return new GdbCursor(this, null); }
        public IRowBuffer CreateRowBuffer() { return new GdbRow(this, null); }
        public int RowCount(IQueryFilter queryFilter) { return Matching(queryFilter).Count(); }
        public void DeleteSearchedRows(IQueryFilter queryFilter) { foreach (var r in Matching(queryFilter).ToList()) DeleteRow(r.OID); }

        public void UpdateSearchedRows(IQueryFilter queryFilter, IRowBuffer buffer)
        {
            var b = (GdbRow)buffer;
            foreach (var r in Matching(queryFilter).ToList())
                for (int i = 0; i < FieldList.Count; i++)
                    if (i != OIDIndex && !(b.m_values[i] is DBNull)) r.Values[i] = b.m_values[i];
            MarkDirty();
        }

        public ISelectionSet Select(IQueryFilter queryFilter, esriSelectionType selType, esriSelectionOption selOption, IWorkspace selectionContainer)
        {
            if (selOption == esriSelectionOption.esriSelectionOptionEmpty) return new GdbSelectionSet(this, new int[0]);
            var ids = Matching(queryFilter).Select(r => r.OID);
            if (selOption == esriSelectionOption.esriSelectionOptionOnlyOne) ids = ids.Take(1);
            return new GdbSelectionSet(this, ids);
        }

        public int FeatureCount(IQueryFilter queryFilter) { return RowCount(queryFilter); }
        IFeatureCursor IFeatureClass.Search(IQueryFilter filter, bool recycling) { return SearchRows(filter); }
        IFeatureCursor IFeatureClass.Update(IQueryFilter filter, bool recycling) { return SearchRows(filter); }
        IFeatureCursor IFeatureClass.Insert(bool useBuffering) { return new GdbCursor(this, null); }
        public IFeature CreateFeature() { var r = new GdbRow(this, null); r.Store(); return r; }
        public IFeature GetFeature(int oid) { return (IFeature)GetRow(oid); }
        public IFeatureCursor GetFeatures(object fids, bool recycling) { return SearchRows(null, Ids(fids)); }
        public IFeatureBuffer CreateFeatureBuffer() { return new GdbRow(this, null); }

        public bool CanCopy() { return true; }
        public bool CanDelete() { return true; }
        public bool CanRename() { return true; }

        public IDataset Copy(string copyName, IWorkspace copyWorkspace)
        {
            var ws = (GdbWorkspace)copyWorkspace;
            var copy = ws.CreateTableImpl(copyName, m_fields, ShapeFieldName);
            foreach (var r in Rows) copy.AddRow(r.Values);
            copy.Save();
            return copy;
        }

        public void Delete() { DataStore.Delete(this); }

        public void Rename(string name)
        {
            DataStore.Delete(this);
            Name = name;
            DataStore.Register(this);
            MarkDirty();
            Save();
        }

        /// <summary>Writes the table to its files now.</summary>
        public void Save() { DataStore.Save(this); }

        public override string ToString() { return Path; }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IMetadata
    {
        IPropertySet Metadata { get; set; }
    }
}
