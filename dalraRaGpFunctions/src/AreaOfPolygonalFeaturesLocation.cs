/*
 * Builds one search geometry from the polygon features of a layer, using either the layer's
 * selection or all the features it displays. GetQueryGeometry copies each feature's shape into a
 * geometry bag and unions the bag into a single polygon. It then projects the polygon if a spatial
 * reference is given and simplifies a clone of it. Along the way it records in m_ExtractData
 * whether a polygon or envelope layer was actually processed. ToString and FeatureLayerName give
 * display text and put an empty string in place of the name when the layer is null.
 */
using System;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Is used for representing an area as a location. 
    /// The area can be the area of the selected (or all the) feature(s) in a feature layer.
    /// </summary>
    public class AreaOfPolygonalFeaturesLocation : LocationToSearch
    {
        /// <summary>
        /// May be null; every member checks it before touching the layer.
        /// </summary>
        private IFeatureLayer m_featureLayer;
        public bool UseSelectedFeaturesOnly { get; set; }

        public AreaOfPolygonalFeaturesLocation(IFeatureLayer featureLayer, bool useSelectedFeaturesOnly)
        {
            m_featureLayer = featureLayer;
            UseSelectedFeaturesOnly = useSelectedFeaturesOnly;
        }
        
        #region Properties

        public string FeatureLayerName
        {
            // Gives an empty string rather than failing when no layer was supplied.
            get { if (m_featureLayer == null) return ""; return m_featureLayer.Name; }
        }

        #endregion

        public override string ToString()
        {
            // With selection on and a layer named Roads, the result is "Selected features of
            // <Roads> layer"; with selection off it starts with "Features".
            string strResult = "{0} of <{1}> layer";

            return string.Format(strResult,
                UseSelectedFeaturesOnly ? "Selected features" : "Features",
                m_featureLayer != null ? m_featureLayer.Name : ""
                );
        }

        /// <summary>
        /// Returns null, and leaves m_ExtractData false, when the layer is null or its shape type
        /// is neither polygon nor envelope. A null spatialReference keeps the result in the layer's
        /// own spatial reference.
        /// </summary>
        public IGeometry GetQueryGeometry(ISpatialReference spatialReference)
        {
            IGeometry geom = null;
            if (m_featureLayer != null)
            {
                if (m_featureLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolygon ||
                    m_featureLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryEnvelope)
                {
                    // The bag gets the layer's spatial reference so every input to the union
                    // shares one reference.
                    IGeometryCollection gc = new GeometryBagClass();
                    ((IGeometry)gc).SpatialReference = ((IGeoDataset)(m_featureLayer.FeatureClass)).SpatialReference;

                    IFeatureCursor fc = null;
                    // Both cursors are recycling (true), so the same feature object is reused on
                    // each NextFeature; that is why ShapeCopy, not Shape, is added to the bag.
                    if (UseSelectedFeaturesOnly)
                    {
                        ICursor tmpC = null;
                        ((IDisplayTable)m_featureLayer).DisplaySelectionSet.Search(new QueryFilterClass(), true, out tmpC);
                        fc = (IFeatureCursor)tmpC;
                    }
                    else
                        fc = ((IGeoFeatureLayer)m_featureLayer).SearchDisplayFeatures(new QueryFilterClass(), true);
                    
                    // Passed as the optional positional arguments of AddGeometry; the position of
                    // each shape in the bag does not matter to the union that follows.
                    object missing = 0;
                    object _missing = Type.Missing;
                    IFeature feature;
                    while ((feature = fc.NextFeature()) != null)
                    {
                        gc.AddGeometry(feature.ShapeCopy, ref missing, ref _missing);
                    }
                    // The union is built into a new polygon that carries the layer's spatial
                    // reference, so the result is one polygon, possibly multipart.
                    ITopologicalOperator t = new ESRI.ArcGIS.Geometry.PolygonClass();
                    ((IGeometry)t).SpatialReference = ((IGeoDataset)m_featureLayer.FeatureClass).SpatialReference;
                    t.ConstructUnion((IEnumGeometry)gc);
                    geom = t as IGeometry;

                    m_ExtractData = true;
                }
                else 
                    m_ExtractData = false;
            }
            else
                m_ExtractData = false;
            
            // The geometry is projected in place first, then cloned, and Simplify runs on the
            // clone. If Simplify throws, a fresh unsimplified clone replaces it, so a
            // half-simplified geometry is never returned.
            if (geom != null)
            {
                if (spatialReference != null)
                    geom.Project(spatialReference);

                IClone tmpClone = geom as IClone;
                geom = (IGeometry)tmpClone.Clone();
                try
                {
                    ((ITopologicalOperator)geom).Simplify();
                }
                catch { geom = (IGeometry)tmpClone.Clone(); }
            }

            return geom;
        }
    }
}
