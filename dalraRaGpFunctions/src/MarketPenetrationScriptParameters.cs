/*
 * Gathers the inputs for the "MarketPenetrationScript" geoprocessing tool and turns them into the
 * argument array that tool receives. Callers set the public properties, then call
 * GetScriptParameters. The study-area feature layer is not stored. It is worked out from
 * in_layer_id_string at the moment the array is built, and only when standard geography is off.
 */
using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessor;
using dalraRa.Common;
using dalraRa.Routines;
using ESRI.ArcGIS.Carto;

namespace dalraRa.GpFunctions {

    /// <summary>
    /// The defintion of the custom script parameter class.
    /// </summary>
    public class MarketPenetrationScriptParameters : IToolParams {

        /// <summary>
        /// The script tool name.
        /// </summary>
        public string ScriptToolName { get { return "MarketPenetrationScript"; } }

        /// <summary>
        /// Provides the set of actual parameters to be passed to the script.
        /// </summary>
        /// <returns>Compatible parameters for GP tool script.</returns>
        public object[] GetScriptParameters() {
            return new object[] {
                in_use_std_geo,
                in_layer_id_string,
                in_features,
                in_id_field,
                string.IsNullOrEmpty(in_name_field) ? "<none>" : in_name_field,
                in_store_id_field,
                in_use_demo_data_bool,
                in_market_counts_field,
                in_customer_layer,
                in_use_selected_areas,
                use_selected_customers,
                in_customer_weight_field,
                in_customer_store_id_field,
                in_report_title,
                out_report_folder,
                out_features,
                in_analysis_extent
            };
        }

        public bool in_use_std_geo { get; set; }
        public string in_layer_id_string { get; set; }
        /// <summary>
        /// This is read once per GetScriptParameters call. When in_use_std_geo is true it yields
        /// null, so that slot holds no layer.
        /// </summary>
        private IFeatureLayer in_features { 
            get {
                if (!in_use_std_geo) {
                    // A new LayerReference is built on every read, with in_layer_id_string as its
                    // Uri. That string must therefore be set before GetScriptParameters runs
                    // whenever in_use_std_geo is false.
                    LayerReference l = new LayerReference { Uri = in_layer_id_string };
                    return l.FeatureLayer;
                } else return null;
            }
        }
        public string in_id_field { get; set; }
        public string in_name_field { get; set; }
        public string in_store_id_field { get; set; }
        public bool in_use_demo_data_bool { get; set; }
        public string in_market_counts_field { get; set; }
        public IFeatureLayer in_customer_layer { get; set; }
        public bool in_use_selected_areas { get; set; }
        public bool use_selected_customers { get; set; }
        public string in_customer_weight_field { get; set; }
        public string in_customer_store_id_field { get; set; }
        public string in_report_title { get; set; }
        public string out_report_folder { get; set; }
        public string out_features { get; set; }
        public string in_analysis_extent { get; set; }
    }
}
