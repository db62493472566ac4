// Stand-in for the desktop GIS host's geodatabase library: fields, geometry definitions, filters, rows and cursors.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriFieldType
    {
        esriFieldTypeSmallInteger = 0,
        esriFieldTypeInteger = 1,
        esriFieldTypeSingle = 2,
        esriFieldTypeDouble = 3,
        esriFieldTypeString = 4,
        esriFieldTypeDate = 5,
        esriFieldTypeOID = 6,
        esriFieldTypeGeometry = 7,
        esriFieldTypeBlob = 8,
        esriFieldTypeRaster = 9,
        esriFieldTypeGUID = 10,
        esriFieldTypeGlobalID = 11,
        esriFieldTypeXML = 12,
    }

    public enum esriDatasetType
    {
        esriDTAny = 1,
        esriDTContainer = 2,
        esriDTGeo = 3,
        esriDTFeatureDataset = 4,
        esriDTFeatureClass = 5,
        esriDTTable = 10,
        esriDTText = 20,
    }

    public enum esriFeatureType
    {
        esriFTSimple = 1,
        esriFTAnnotation = 11,
    }

    public enum esriSpatialRelEnum
    {
        esriSpatialRelUndefined = 0,
        esriSpatialRelIntersects = 1,
        esriSpatialRelEnvelopeIntersects = 2,
        esriSpatialRelIndexIntersects = 3,
        esriSpatialRelTouches = 4,
        esriSpatialRelOverlaps = 5,
        esriSpatialRelCrosses = 6,
        esriSpatialRelWithin = 7,
        esriSpatialRelContains = 8,
        esriSpatialRelRelation = 9,
    }

    public enum esriSearchOrder
    {
        esriSearchOrderSpatial = 0,
        esriSearchOrderAttribute = 1,
    }

    public enum esriWorkspaceType
    {
        esriFileSystemWorkspace = 0,
        esriLocalDatabaseWorkspace = 1,
        esriRemoteDatabaseWorkspace = 2,
    }

    public partial interface IField
    {
        string Name { get; }
        string AliasName { get; }
        esriFieldType Type { get; }
        int Length { get; }
        int Precision { get; }
        int Scale { get; }
        bool IsNullable { get; }
        bool Editable { get; }
        bool Required { get; }
        bool DomainFixed { get; }
        object DefaultValue { get; }
        IGeometryDef GeometryDef { get; }
        IDomain Domain { get; }
        int VarType { get; }
        bool CheckValue(object value);
    }

    public partial interface IFieldEdit : IField
    {
        new string Name { get; set; }
        new string AliasName { get; set; }
        new esriFieldType Type { get; set; }
        new int Length { get; set; }
        new int Precision { get; set; }
        new int Scale { get; set; }
        new bool IsNullable { get; set; }
        new bool Editable { get; set; }
        new bool Required { get; set; }
        new bool DomainFixed { get; set; }
        new object DefaultValue { get; set; }
        new IGeometryDef GeometryDef { get; set; }
        new IDomain Domain { get; set; }
        string Name_2 { get; set; }
        string AliasName_2 { get; set; }
        esriFieldType Type_2 { get; set; }
        int Length_2 { get; set; }
        int Precision_2 { get; set; }
        int Scale_2 { get; set; }
        bool IsNullable_2 { get; set; }
        bool Editable_2 { get; set; }
        bool Required_2 { get; set; }
        bool DomainFixed_2 { get; set; }
        object DefaultValue_2 { get; set; }
        IGeometryDef GeometryDef_2 { get; set; }
        IDomain Domain_2 { get; set; }
    }

    public partial interface IFieldEdit2 : IFieldEdit { }

    public partial interface IDomain
    {
        string Name { get; set; }
    }

    /// <summary>One column of a table; as a tool value its text is its name.</summary>
    public partial class FieldClass : IFieldEdit2, IGPValue, IClone
    {
        private string m_alias;
        public string Name { get; set; }
        public string AliasName { get { return string.IsNullOrEmpty(m_alias) ? Name : m_alias; } set { m_alias = value; } }
        public esriFieldType Type { get; set; } = esriFieldType.esriFieldTypeString;
        public int Length { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }
        public bool IsNullable { get; set; } = true;
        public bool Editable { get; set; } = true;
        public bool Required { get; set; }
        public bool DomainFixed { get; set; }
        public object DefaultValue { get; set; }
        public IGeometryDef GeometryDef { get; set; }
        public IDomain Domain { get; set; }
        public int VarType
        {
            get
            {
                switch (Type)
                {
                    case esriFieldType.esriFieldTypeSmallInteger: return 2;
                    case esriFieldType.esriFieldTypeInteger: case esriFieldType.esriFieldTypeOID: return 3;
                    case esriFieldType.esriFieldTypeSingle: return 4;
                    case esriFieldType.esriFieldTypeDouble: return 5;
                    case esriFieldType.esriFieldTypeDate: return 7;
                    case esriFieldType.esriFieldTypeString: return 8;
                    default: return 13;
                }
            }
        }
        public string Name_2 { get { return Name; } set { Name = value; } }
        public string AliasName_2 { get { return AliasName; } set { AliasName = value; } }
        public esriFieldType Type_2 { get { return Type; } set { Type = value; } }
        public int Length_2 { get { return Length; } set { Length = value; } }
        public int Precision_2 { get { return Precision; } set { Precision = value; } }
        public int Scale_2 { get { return Scale; } set { Scale = value; } }
        public bool IsNullable_2 { get { return IsNullable; } set { IsNullable = value; } }
        public bool Editable_2 { get { return Editable; } set { Editable = value; } }
        public bool Required_2 { get { return Required; } set { Required = value; } }
        public bool DomainFixed_2 { get { return DomainFixed; } set { DomainFixed = value; } }
        public object DefaultValue_2 { get { return DefaultValue; } set { DefaultValue = value; } }
        public IGeometryDef GeometryDef_2 { get { return GeometryDef; } set { GeometryDef = value; } }
        public IDomain Domain_2 { get { return Domain; } set { Domain = value; } }

        public bool CheckValue(object value)
        {
            try { FieldValues.Coerce(this, value); return true; } catch { return false; }
        }

        // as a tool value
        public IGPDataType DataType { get { return new FieldTypeClass(); } }
        public bool IsEmpty() { return string.IsNullOrEmpty(Name); }
        public void Empty() { Name = null; }
        public string GetAsText() { return Name ?? ""; }
        public IGPMessage SetAsText(string text) { Name = text; return new GPMessageClass(); }

        public bool IsEqual(IClone other) { return other is IField f && f.Name == Name && f.Type == Type && f.Length == Length; }
        public IClone Clone() { return (FieldClass)MemberwiseClone(); }
        public override string ToString() { return Name; }
    }

    public partial class FieldTypeClass : GPDataTypeBase<FieldClass> { public override string Name { get { return "Field"; } } }

    public partial interface IFields
    {
        int FieldCount { get; }
        IField get_Field(int index);
        Indexed<int, IField> Field { get; }
        int FindField(string name);
        int FindFieldByAliasName(string name);
    }

    public partial interface IFieldsEdit : IFields
    {
        void AddField(IField field);
        void DeleteField(IField field);
        void DeleteAllFields();
        void set_Field(int index, IField field);
        int FieldCount_2 { set; }
    }

    public partial class FieldsClass : IFieldsEdit, IClone
    {
        internal List<IField> List = new List<IField>();
        public int FieldCount { get { return List.Count; } }
        public IField get_Field(int index) { return List[index]; }
        public Indexed<int, IField> Field { get { return new Indexed<int, IField>(get_Field, set_Field); } }

        /// <summary>Finds a field by name, without case; a "table.field" name matches its field part.</summary>
        public int FindField(string name)
        {
            if (name == null) return -1;
            int i = List.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0 && name.Contains("."))
                i = List.FindIndex(f => string.Equals(f.Name, name.Substring(name.LastIndexOf('.') + 1), StringComparison.OrdinalIgnoreCase));
            return i;
        }

        public int FindFieldByAliasName(string name) { return List.FindIndex(f => string.Equals(f.AliasName, name, StringComparison.OrdinalIgnoreCase)); }
        public void AddField(IField field) { List.Add(field); }
        public void DeleteField(IField field) { List.Remove(field); }
        public void DeleteAllFields() { List.Clear(); }
        public void set_Field(int index, IField field)
        {
            while (List.Count <= index) List.Add(null);
            List[index] = field;
        }
        public int FieldCount_2 { set { while (List.Count < value) List.Add(null); } }
        public bool IsEqual(IClone other) { return other is IFields f && f.FieldCount == FieldCount && Enumerable.Range(0, FieldCount).All(i => ((IClone)List[i]).IsEqual((IClone)f.get_Field(i))); }
        public IClone Clone() { return new FieldsClass { List = List.Select(f => (IField)((IClone)f).Clone()).ToList() }; }
    }

    public partial interface IGeometryDef
    {
        esriGeometryType GeometryType { get; }
        ISpatialReference SpatialReference { get; }
        bool HasZ { get; }
        bool HasM { get; }
        int GridCount { get; }
        int AvgNumPoints { get; }
        double get_GridSize(int index);
    }

    public partial interface IGeometryDefEdit : IGeometryDef
    {
        new esriGeometryType GeometryType { get; set; }
        new ISpatialReference SpatialReference { get; set; }
        new bool HasZ { get; set; }
        new bool HasM { get; set; }
        new int GridCount { get; set; }
        new int AvgNumPoints { get; set; }
        esriGeometryType GeometryType_2 { get; set; }
        ISpatialReference SpatialReference_2 { get; set; }
        bool HasZ_2 { get; set; }
        bool HasM_2 { get; set; }
        int GridCount_2 { get; set; }
        int AvgNumPoints_2 { get; set; }
        void set_GridSize(int index, double size);
    }

    public partial class GeometryDefClass : IGeometryDefEdit, IClone
    {
        public esriGeometryType GeometryType { get; set; }
        public ISpatialReference SpatialReference { get; set; }
        public bool HasZ { get; set; }
        public bool HasM { get; set; }
        public int GridCount { get; set; }
        public int AvgNumPoints { get; set; }
        public esriGeometryType GeometryType_2 { get { return GeometryType; } set { GeometryType = value; } }
        public ISpatialReference SpatialReference_2 { get { return SpatialReference; } set { SpatialReference = value; } }
        public bool HasZ_2 { get { return HasZ; } set { HasZ = value; } }
        public bool HasM_2 { get { return HasM; } set { HasM = value; } }
        public int GridCount_2 { get { return GridCount; } set { GridCount = value; } }
        public int AvgNumPoints_2 { get { return AvgNumPoints; } set { AvgNumPoints = value; } }
        /// <summary>
        /// In this stub get_GridSize always gives 0 and set_GridSize drops its arguments. The
        /// ArcObjects GeometryDefClass keeps the grid sizes set through set_GridSize and returns
        /// them.
        /// </summary>
        public double get_GridSize(int index) { return 0; }
        public void set_GridSize(int index, double size) { }
        public bool IsEqual(IClone other) { return other is IGeometryDef d && d.GeometryType == GeometryType; }
        public IClone Clone() { return (GeometryDefClass)MemberwiseClone(); }
    }

    /// <summary>Turns a value into what a field of that type holds.</summary>
    public static partial class FieldValues
    {
        public static object Coerce(IField field, object value)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            if (value is string s && field.Type != esriFieldType.esriFieldTypeString && field.Type != esriFieldType.esriFieldTypeGUID && s.Trim() == "")
                return DBNull.Value;
            switch (field.Type)
            {
                case esriFieldType.esriFieldTypeSmallInteger: return Convert.ToInt16(value, ci);
                case esriFieldType.esriFieldTypeInteger:
                case esriFieldType.esriFieldTypeOID: return Convert.ToInt32(value, ci);
                case esriFieldType.esriFieldTypeSingle: return Convert.ToSingle(value, ci);
                case esriFieldType.esriFieldTypeDouble: return Convert.ToDouble(value, ci);
                case esriFieldType.esriFieldTypeDate: return Convert.ToDateTime(value, ci);
                case esriFieldType.esriFieldTypeString:
                case esriFieldType.esriFieldTypeGUID:
                case esriFieldType.esriFieldTypeGlobalID:
                    var text = Convert.ToString(value, ci);
                    return field.Length > 0 && text.Length > field.Length ? throw new ArgumentException("Value is longer than field " + field.Name + " allows.") : text;
                default: return value;
            }
        }

        public static Type ClrType(esriFieldType t)
        {
            switch (t)
            {
                case esriFieldType.esriFieldTypeSmallInteger: return typeof(short);
                case esriFieldType.esriFieldTypeInteger:
                case esriFieldType.esriFieldTypeOID: return typeof(int);
                case esriFieldType.esriFieldTypeSingle: return typeof(float);
                case esriFieldType.esriFieldTypeDouble: return typeof(double);
                case esriFieldType.esriFieldTypeDate: return typeof(DateTime);
                case esriFieldType.esriFieldTypeString:
                case esriFieldType.esriFieldTypeGUID:
                case esriFieldType.esriFieldTypeGlobalID: return typeof(string);
                default: return typeof(object);
            }
        }
    }

    public partial interface IQueryFilter
    {
        string WhereClause { get; set; }
        string SubFields { get; set; }
        void AddField(string subField);
        ISpatialReference get_OutputSpatialReference(string fieldName);
        void set_OutputSpatialReference(string fieldName, ISpatialReference sr);
    }

    public partial interface IQueryFilter2 : IQueryFilter { }

    public partial interface IQueryFilterDefinition
    {
        string PostfixClause { get; set; }
    }

    public partial interface ISpatialFilter : IQueryFilter
    {
        IGeometry Geometry { get; set; }
        esriSpatialRelEnum SpatialRel { get; set; }
        string GeometryField { get; set; }
        string SpatialRelDescription { get; set; }
        esriSearchOrder SearchOrder { get; set; }
    }

    public partial class QueryFilterClass : IQueryFilter2, IQueryFilterDefinition, IClone
    {
        internal Dictionary<string, ISpatialReference> OutputSR = new Dictionary<string, ISpatialReference>(StringComparer.OrdinalIgnoreCase);
        public string WhereClause { get; set; } = "";
        public string SubFields { get; set; } = "*";
        public string PostfixClause { get; set; } = "";
        public void AddField(string subField)
        {
            if (string.IsNullOrEmpty(SubFields) || SubFields == "*") SubFields = subField;
            else SubFields += "," + subField;
        }
        public ISpatialReference get_OutputSpatialReference(string fieldName) { ISpatialReference sr; return OutputSR.TryGetValue(fieldName ?? "", out sr) ? sr : null; }
        public void set_OutputSpatialReference(string fieldName, ISpatialReference sr) { OutputSR[fieldName ?? ""] = sr; }
        public bool IsEqual(IClone other) { return other is IQueryFilter f && f.WhereClause == WhereClause && f.SubFields == SubFields; }
        public virtual IClone Clone()
        {
            var copy = (QueryFilterClass)MemberwiseClone();
            copy.OutputSR = new Dictionary<string, ISpatialReference>(OutputSR, StringComparer.OrdinalIgnoreCase);
            return copy;
        }
    }

    public partial class SpatialFilterClass : QueryFilterClass, ISpatialFilter
    {
        public IGeometry Geometry { get; set; }
        public esriSpatialRelEnum SpatialRel { get; set; } = esriSpatialRelEnum.esriSpatialRelIntersects;
        public string GeometryField { get; set; }
        public string SpatialRelDescription { get; set; }
        public esriSearchOrder SearchOrder { get; set; }
    }
}
