using System;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        /// <summary>The kinds of data a tool takes and writes (data element types and ProgIDs), as it declares them.</summary>
        protected string[] m_ValidInputDataElementTypes;
        protected string[] m_ValidInputProgIds;
        protected esriFeatureType[] m_ExcludedInputFeatureTypes;
        protected string[] m_ValidOutputDataElementTypes;
        protected string[] m_ValidOutputProgIds;
        protected bool m_CheckDistributedDataset = true;

        public partial class GPParametersSupport
        {
            /// <summary>The parameter's list of values becomes the names of the layer's fields of the types (all but shape and ID when none given).</summary>
            public void SetDomainOfStringParamForField(string name, FeatureLayerWrap layer, esriFieldType[] types)
            {
                IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                GPFunctionUtilities.FillCodedValueDomainByFieldNames(domain, layer, types);
                SetDomain(name, (IGPDomain)domain);
            }

            public void SetLongValue(string name, int value)
            {
                SetValueAsText(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    public static partial class GPFunctionUtilities
    {
        public const string DE_FEATURE_LAYER = "GPFeatureLayer";
        public const string DE_FEATURE_CLASS = "DEFeatureClass";
        public const string PROG_ID_FEATURECLASS = "esriGeodatabase.FeatureClass";

        /// <summary>Adds the names of the layer's fields of the types (all but shape and ID when none given) to the domain.</summary>
        public static void FillCodedValueDomainByFieldNames(IGPCodedValueDomain domain, FeatureLayerWrap layer, esriFieldType[] types)
        {
            IFields fields = layer.FeatureClass_.Fields;
            for (int i = 0; i < fields.FieldCount; i++)
            {
                IField f = fields.get_Field(i);
                bool fits = types == null
                    ? f.Type != esriFieldType.esriFieldTypeGeometry && f.Type != esriFieldType.esriFieldTypeOID
                    : types.Contains(f.Type);
                if (fits) domain.AddStringCode(f.Name, f.Name);
            }
        }
    }

    public static partial class Utilities
    {
        /// <summary>A filter of the feature class's features inside the extent (all when none), reading the fields.</summary>
        public static IQueryFilter CreateSAGeometryFilter(IFeatureClass featureClass, string[] subFields, IGeometry extent)
        {
            IQueryFilter filter;
            if (extent == null)
                filter = new QueryFilterClass();
            else
                filter = new SpatialFilterClass { Geometry = extent, GeometryField = featureClass.ShapeFieldName, SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects };
            filter.SubFields = string.Join(",", subFields);
            return filter;
        }
    }

    public partial class FeatureLayerWrap
    {
        public FeatureCursorWrap SearchDisplayFC(IQueryFilter filter) { return SearchDisplayFC(filter, null); }
    }

    public partial interface IDesktopUtilities
    {
        ITrackCancel CreateStepProgressor(object application, string title, int minRange, int maxRange);
    }
}
