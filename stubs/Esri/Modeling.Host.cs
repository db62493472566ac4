// Stand-in for the desktop GIS host: the names and members the modeling tools reach (spatial filter, unit converter, field domain, multiple values, layers as values).
using ESRI.ArcGIS.Geodatabase;
namespace ESRI.ArcGIS.Geodatabase
{
    public partial class SpatialFilter : SpatialFilterClass { }
}

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface UnitConverter : IUnitConverter { }
    public partial class UnitConverterClass : UnitConverter { }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPUtilities
    {
        ESRI.ArcGIS.DataSourcesFile.IGPLayer MakeGPLayerFromLayer(ESRI.ArcGIS.Carto.ILayer layer);
    }

    public partial class GPUtilitiesClass
    {
        /// <summary>The layer as a tool value.</summary>
        public ESRI.ArcGIS.DataSourcesFile.IGPLayer MakeGPLayerFromLayer(ESRI.ArcGIS.Carto.ILayer layer)
        {
            return (ESRI.ArcGIS.DataSourcesFile.IGPLayer)MakeGPValueFromObject(layer);
        }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    /// <summary>The coclass name of the field domain: "new GPFieldDomain()" makes a GPFieldDomainClass, which is one.</summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("1E2F6A8B-2F0D-4C1A-9B33-5A7C3D2E9F11"),
     System.Runtime.InteropServices.CoClass(typeof(GPFieldDomainClass))]
    public partial interface GPFieldDomain : IGPFieldDomain { }

    public partial class GPFieldDomainClass : GPFieldDomain { }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    /// <summary>The values of a multiple value, one by one.</summary>
    public partial interface IEnumGPValue
    {
        void Reset();
        IGPValue Next();
    }

    public partial interface IGPMultiValue
    {
        IEnumGPValue Values { get; }
    }

    public partial class GPMultiValueClass
    {
        public IEnumGPValue Values { get { return new EnumGPValue(m_values); } }

        private sealed class EnumGPValue : IEnumGPValue
        {
            private readonly System.Collections.Generic.List<IGPValue> m_list;
            private int m_pos;
            public EnumGPValue(System.Collections.Generic.List<IGPValue> list) { m_list = new System.Collections.Generic.List<IGPValue>(list); }
            public void Reset() { m_pos = 0; }
            public IGPValue Next() { return m_pos < m_list.Count ? m_list[m_pos++] : null; }
        }
    }
}

namespace ESRI.ArcGIS.DataSourcesFile
{
    public partial class DEFileType : DEFileTypeClass { }
}
