// Stand-in for the desktop GIS host's COM type library: the indexed-property form ("x.Field[i]") that COM interop gives.
using System;

namespace ESRI.ArcGIS.esriSystem
{
    /// <summary>An indexed COM property seen from C#: x.Name[i] reads, x.Name[i] = v writes.</summary>
    public sealed partial class Indexed<TKey, TValue>
    {
        private readonly Func<TKey, TValue> m_get;
        private readonly Action<TKey, TValue> m_set;

        public Indexed(Func<TKey, TValue> get, Action<TKey, TValue> set = null)
        {
            m_get = get;
            m_set = set;
        }

        public TValue this[TKey key]
        {
            get { return m_get(key); }
            set
            {
                if (m_set == null) throw new NotSupportedException("read-only property");
                m_set(key, value);
            }
        }
    }
}
