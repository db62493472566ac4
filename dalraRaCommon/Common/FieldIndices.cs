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
    /// <summary>The position of each field of a fields collection, by name.</summary>
    public partial class FieldsIndexes : FieldIndices
    {
        public FieldsIndexes(ESRI.ArcGIS.Geodatabase.IFields fields)
        {
            for (int i = 0; i < fields.FieldCount; i++) this[fields.get_Field(i).Name] = i;
        }
    }
}
