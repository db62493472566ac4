// Stand-in for the desktop GIS host's map display extent, the geoprocessing extent environment value,
// geometry domain clipping, the spatial index of a geometry bag and the feature class domain of a parameter.
using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Display
{
    public partial interface IDisplayTransformation
    {
        IEnvelope FittedBounds { get; }
    }

    public partial interface IScreenDisplay
    {
        IDisplayTransformation DisplayTransformation { get; }
    }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IActiveView
    {
        IEnvelope FullExtent { get; }
        IScreenDisplay ScreenDisplay { get; }
    }

    /// <summary>The map shows all its layers: its extent is the union of their extents.</summary>
    public partial class MapClass : IScreenDisplay, IDisplayTransformation
    {
        public IEnvelope FullExtent
        {
            get
            {
                IEnvelope extent = null;
                foreach (var layer in m_layers)
                {
                    var geo = (layer as IFeatureLayer)?.FeatureClass as IGeoDataset;
                    if (geo == null || geo.Extent == null || geo.Extent.IsEmpty) continue;
                    if (extent == null) extent = (IEnvelope)((IClone)geo.Extent).Clone();
                    else extent.Union(geo.Extent);
                }
                return extent ?? new EnvelopeClass();
            }
        }
        public IScreenDisplay ScreenDisplay { get { return this; } }
        public IDisplayTransformation DisplayTransformation { get { return this; } }
        public IEnvelope FittedBounds { get { return FullExtent; } }
    }
}

namespace ESRI.ArcGIS.Geometry
{
    public partial interface ITopologicalOperator4 : ITopologicalOperator3
    {
        void ClipToDomain();
    }

    /// <summary>The stand-in's spatial references have no bounded domain, so nothing lies outside it.</summary>
    public abstract partial class GeometryBase : ITopologicalOperator4
    {
        public void ClipToDomain() { }
    }

    public partial interface ISpatialIndex
    {
        bool AllowIndexing { get; set; }
        void Invalidate();
    }

    /// <summary>The bag is searched part by part, so its index only records that it is allowed.</summary>
    public partial class GeometryBagClass : ISpatialIndex
    {
        public bool AllowIndexing { get; set; }
        public void Invalidate() { }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public enum esriGPExtentEnum
    {
        esriGPExtent_Null = 0,
        esriGPExtent_Value = 1,
        esriGPExtent_Default = 2,
        esriGPExtent_MAXOF = 3,
        esriGPExtent_MINOF = 4,
        esriGPExtent_Display = 5,
    }

    public partial interface IGPExtent
    {
        IEnvelope GetExtent(out esriGPExtentEnum extentType);
    }

    public partial interface IGPFeatureClassDomain : IGPDomain
    {
        void AddType(esriGeometryType type);
    }

    /// <summary>The feature classes (or their layers) of the given geometry types.</summary>
    public partial class GPFeatureClassDomainClass : IGPFeatureClassDomain
    {
        private readonly List<esriGeometryType> m_types = new List<esriGeometryType>();
        public void AddType(esriGeometryType type) { m_types.Add(type); }

        public IGPMessage MemberOf(IGPValue value)
        {
            var fc = value == null || value.IsEmpty() ? null : new GPUtilitiesClass().DecodeFeatureClass(value);
            if (fc == null || m_types.Count == 0 || m_types.Contains(fc.ShapeType)) return GPMsg.Ok();
            return GPMsg.Error("The features are not of the type " + string.Join(" or ", m_types) + ".");
        }
    }
}
