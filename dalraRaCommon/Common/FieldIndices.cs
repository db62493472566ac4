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
