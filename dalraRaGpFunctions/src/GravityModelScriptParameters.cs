using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Display;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using dalraRa.BABackgroundGP;


namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Pairs a point with its weight for the gravity model.
    /// </summary>
    public class GravityPoint
    {
        public IPoint Geometry;
        public double Weight;
        public GravityPoint(IPoint point, double weight)
        {
            this.Geometry = point;
            this.Weight = weight;
        }
    }

    public class GravityModelScriptParameters : IToolParams
    {
        public bool in_use_online { get; set; }

        private string in_sales_potential_level_id { get; set; }

        /// <summary>
        /// Specifies a real or virtual layer for Sales potantial layer
        /// </summary>
        /// <param name="layerID">Sales Potential layer URI or a LevelId for a virtual layer</param>
        /// <param name="isRealLayer"></param>
        public void SetSalesPotentialLayer(string layerID, bool isRealLayer)
        {
            // The two targets are exclusive per call; a second call with the other flag leaves the
            // earlier value in place, so both can end up set.
            if (isRealLayer)
                this.in_sales_potential_layer = GetLayerPathFromUri (layerID);
            else
                this.in_sales_potential_level_id = layerID;
        }

        /// <summary>
        /// Sales Potential Layer
        /// </summary>
        private string in_sales_potential_layer { get; set; }

        /// <summary>
        /// Sales Potential Layer attribute to be used as a model parameter
        /// </summary>
        public string in_sales_potential_field { get; set; }

        /// <summary>
        /// Competitive Stores Layer
        /// </summary>
        public string in_competitive_stores { get; set; }

        /// <summary>
        /// Competitive Store Attractiveness Field
        /// </summary>
        public string in_competitive_stores_attractiveness_field { get; set; }

        /// <summary>
        /// How to define store location (Select on Map, enter coordinates, or by reference to a layer feature)
        /// </summary>
        private string in_way_to_define_store_location { get; set; }

        /// <summary>
        /// Longitude
        /// </summary>
        private double? in_store_location_longitude { get; set; }
        /// <summary>
        /// Latitude
        /// </summary>
        private double? in_store_location_latitude { get; set; }
        /// <summary>
        /// Store location layer
        /// </summary>
        private string in_store_location_layer { get; set; }
        /// <summary>
        /// Store location feature OID
        /// </summary>
        private int? in_store_location_oid { get; set; }

        /// <summary>
        /// With allowNull false, a null or empty URI throws instead of returning null.
        /// </summary>
        private static string GetLayerPathFromUri(string uri, bool allowNull = false)
        {
            if (string.IsNullOrEmpty(uri))
            {
                if (allowNull) return null;
                else throw new ArgumentException("Uri is null or empty", "uri");
            }

            var lr = new LayerReference { Uri = uri };
            // Resolves the URI to the dataset's file path, the form the script expects instead of
            // a layer URI.
            return DBUtilities.GetDatasetFilePath(lr.FeatureLayer.FeatureClass as IDataset);
        }

        /// <summary>
        /// Sets the prospective store location as a point on the map
        /// </summary>
        /// <param name="longitude">Longitude, in the current map's coordinate system</param>
        /// <param name="latitude">Latitude, in the current map's coordinate system</param>
        /// <param name="attractiveness">Attractiveness value for this location</param>
        public void SetStoreLocationByCoordinates(double longitude, double latitude, double attractiveness)
        {
            this.in_way_to_define_store_location = "BY_COORDINATES";
            this.in_store_location_longitude = longitude;
            this.in_store_location_latitude = latitude;
            this.in_potential_store_attractiveness = attractiveness;
        }

        /// <summary>
        /// Sets the prospective store location as a feature in a layer
        /// </summary>
        /// <param name="layer">The layer containing the prospective layer</param>
        /// <param name="oid">The feature OID in this layer</param>
        /// <param name="attrFieldName">Attractiveness attribute name</param>
        public void SetStoreLocationByLayer(IFeatureLayer layer, int oid, string attrFieldName)
        {
            // These strings are compared literally in MakeExtentGeometry and sent to the script,
            // so the spelling must match both places.
            this.in_way_to_define_store_location = "FROM_LAYER";
            // Stored as a URI and turned into a path only when parameters are packed.
            this.in_store_location_layer = new LayerReference {FeatureLayer = layer}.Uri;
            this.in_store_location_oid = oid;

            IFeature feature = layer.FeatureClass.GetFeature(oid);

            object val = feature.get_Value(layer.FeatureClass.FindField(attrFieldName));
            this.in_potential_store_attractiveness = Convert.ToDouble(val);

            // Kept because MakeExtentGeometry needs the point in FROM_LAYER mode; a shape that is
            // not a point makes this cast throw. ShapeCopy keeps later edits to the returned point
            // off the feature.
            _storeLocationCentroid = (IPoint)feature.ShapeCopy;
        }

        /// <summary>
        /// Extension or Search Distance radius
        /// </summary>
        public double in_model_extent_radius { get; set; }

        /// <summary>
        /// Search Distance Units of Measure
        /// </summary>
        public esriUnits in_model_measure_units { get; set; }

        /// <summary>
        /// Distance Coefficient - Exponent d
        /// </summary>
        public double in_model_distance_coefficient { get; set; }

        /// <summary>
        /// Attractiveness value of the prospective store
        /// </summary>
        private double in_potential_store_attractiveness { get; set; }

        /// <summary>
        /// Output Feature Class
        /// </summary>
        public string out_feature_class { get; set; }

        /// <summary>
        /// A feature class of a single feature being used to extents the model area
        /// </summary>
        public string in_extent_featureclass { get; set; }
        #region IToolParams Members

        /// <summary>
        /// The script tool name for the actual model algorithm
        /// </summary>
        public string ScriptToolName
        {
            // Must name the script tool whose parameter order GetScriptParameters follows.
            get { return "HuffModelOriginalEx"; }
        }

        /// <summary>
        /// Packing script parameters for the model algorithm
        /// </summary>
        public object[] GetScriptParameters()
        {
            // Order is positional and must match the parameter order of the script tool; inserting
            // or swapping an entry shifts every later argument. Only one of level id or sales
            // potential layer is set, so the other goes as null.
            return new object[]
            {
                this.in_use_online,
                this.in_sales_potential_level_id,           //in_sales_potential_voilayer_id
                this.in_extent_featureclass,                //in_extent_featureclass
                this.in_sales_potential_layer,              //in_sales_potential_layer
                this.in_sales_potential_field,              //in_sales_potential_field
                GetLayerPathFromUri(this.in_competitive_stores),                      //in_competitive_stores
                this.in_competitive_stores_attractiveness_field,          //in_competitive_stores_attractiveness_field
                this.in_way_to_define_store_location,       //in_way_to_define_store_location
                this.in_model_extent_radius,                //in_model_extent_radius
                Common.Utilities.GetMeasureUnitsId(in_model_measure_units),     //in_model_measure_units
                this.in_model_distance_coefficient,         //in_model_distance_coefficient
                this.in_potential_store_attractiveness,     //in_potential_store_attractiveness
                this.out_feature_class,                     //out_feature_class
                this.in_store_location_longitude,           //in_store_location_longitude
                this.in_store_location_latitude,            //in_store_location_latitude
                GetLayerPathFromUri(this.in_store_location_layer, true),                //in_store_location_layer
                this.in_store_location_oid                  //in_store_location_oid
            };
        }
        #endregion

        /// <summary>
        /// Creates a polygon geometry that will be used to filter the model's source data
        /// </summary>
        /// <param name="mapReference">Map's reference system</param>
        /// <returns>Extents polygon</returns>
        public IGeometry MakeExtentGeometry (ISpatialReference mapReference)
        {
            ISpatialReference storeSpRef;
            IPoint storeLocation;

            // Any other mode, including never setting a location, throws below.
            if (this.in_way_to_define_store_location == "BY_COORDINATES")
            {
                // Coordinates in the current map's spatial reference
                storeSpRef = mapReference;
                // Value throws if coordinates were never set; only SetStoreLocationByCoordinates
                // sets this mode and both values together.
                storeLocation = new PointClass
                {
                    X = this.in_store_location_longitude.Value,
                    Y = this.in_store_location_latitude.Value,
                    SpatialReference = mapReference
                };
            }
            else if (this.in_way_to_define_store_location == "FROM_LAYER")
            {
                // Only SetStoreLocationByLayer sets this field, so FROM_LAYER mode here depends on
                // that call having been made in this instance.
                storeLocation = _storeLocationCentroid;
                // The circle is built in the layer's own spatial reference, not the map's, so its
                // radius is measured in that system.
                storeSpRef = _storeLocationCentroid.SpatialReference;
            }
            else
                throw new Exception("Unsupported way to define store location");

            return GPGravityModel.GetCirclePolygon (storeLocation, this.in_model_extent_radius, in_model_measure_units, storeSpRef);
        }

        /// <summary>
        /// Used internally to hold the store location when received from a layer
        /// </summary>
        private IPoint _storeLocationCentroid;
    }
}
