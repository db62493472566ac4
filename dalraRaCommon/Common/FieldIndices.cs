using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>Field indexes by field name, as a tool looks them up once and uses them for each row.</summary>
    public partial class FieldIndices : Dictionary<string, int>
    {
        public FieldIndices() : base(StringComparer.OrdinalIgnoreCase) { }
    }

    /// <summary>The position of each field of a fields collection, by name.</summary>
    public partial class FieldsIndexes : FieldIndices
    {
        public FieldsIndexes(IFields fields)
        {
            for (int i = 0; i < fields.FieldCount; i++) this[fields.get_Field(i).Name] = i;
        }
    }
}
