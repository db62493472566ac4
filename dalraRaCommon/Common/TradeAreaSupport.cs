using System;
using System.Collections.Generic;
using BAInterfaces;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    public static partial class WizardUtilities
    {
        /// <summary>Store attributes go with the trade areas unless the global property "AttachStoreAttributesToTradeAreas" is "false".</summary>
        public static bool AttachStoreAttributes()
        {
            return (BARegistryUtilities.GetGlobalProperty("AttachStoreAttributesToTradeAreas") as string) != "false";
        }
    }

    /// <summary>The wait cursor of the desktop application while a block runs (no cursor without one).</summary>
    public sealed partial class WaitCursor : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>Loads features into a feature class in one go; the stand-in geodatabase writes them when saved.</summary>
    public sealed partial class FeatureClassLoadMode : IDisposable
    {
        private readonly IFeatureClass m_featureClass;
        public FeatureClassLoadMode(IFeatureClass featureClass) { m_featureClass = featureClass; }
        public void Dispose() { }
    }

    public static partial class GeomUtilities
    {
        /// <summary>The envelope as a polygon.</summary>
        public static IGeometry BuildPolygon(IEnvelope envelope)
        {
            var pc = (IPointCollection)new PolygonClass();
            pc.AddPoint(envelope.LowerLeft);
            pc.AddPoint(envelope.UpperLeft);
            pc.AddPoint(envelope.UpperRight);
            pc.AddPoint(envelope.LowerRight);
            pc.AddPoint(envelope.LowerLeft);
            var g = (IGeometry)pc;
            g.SpatialReference = envelope.SpatialReference;
            return g;
        }
    }

    /// <summary>The second (detailed) street network.</summary>
    public partial class NWDataset2
    {
        private static readonly NWDataset2 s_instance = new NWDataset2();
        public static NWDataset2 Instance() { return s_instance; }
        public INetworkDataset NetworkDataset { get { return NWDataset.Instance().NetworkDataset; } }
    }
}
