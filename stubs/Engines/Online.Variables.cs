// Stand-in for the online enrichment service's variable lists: a list is also reached as a dictionary by name.
using System;
using System.Collections.Generic;

namespace dalraRa.Common.GEClient
{
    public partial class VariableCollection
    {
        public static implicit operator Dictionary<string, Variable>(VariableCollection collection)
        {
            return new Dictionary<string, Variable>(collection.m_items, StringComparer.OrdinalIgnoreCase);
        }
    }
}
