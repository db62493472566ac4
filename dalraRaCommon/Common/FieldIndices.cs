using System;
using System.Collections.Generic;

namespace dalraRa.Common
{
    /// <summary>The index of each field in a table by the field's name (names compared ignoring case).</summary>
    public partial class FieldIndices : Dictionary<string, int>
    {
        public FieldIndices() : base(StringComparer.OrdinalIgnoreCase) { }
    }
}

namespace dalraRa.Common
{
    /// <summary>The position of each field of a fields collection, by name; -1 for a name it does not hold (as FindField).</summary>
    public partial class FieldsIndexes : FieldIndices
    {
        public FieldsIndexes(ESRI.ArcGIS.Geodatabase.IFields fields)
        {
            for (int i = 0; i < fields.FieldCount; i++) this[fields.get_Field(i).Name] = i;
        }

        public new int this[string name]
        {
            get { int i; return name != null && TryGetValue(name, out i) ? i : -1; }
            set { base[name] = value; }
        }
    }
}
