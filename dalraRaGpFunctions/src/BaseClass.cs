/*
 * Helpers for ArcGIS feature layers: opening a feature cursor over a layer's selection or its
 * displayed features, recording a link field name in layer and feature-class metadata, and
 * removing a dotted prefix from a name. The methods share no state and can be called in any order.
 */
using System;
using System.Resources;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesFile;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    [System.Runtime.InteropServices.ComVisible(false)]
    internal sealed class BaseClass
    {
        /// <summary>
        /// Returns a recycling cursor limited to the given subfields. It reads the layer's
        /// selection only when selectedOnly is true and at least one feature is selected; in every
        /// other case it searches the layer's displayed features.
        /// </summary>
        public static IFeatureCursor GetFeatureCursor(IFeatureLayer featLayer, bool selectedOnly, string subfields)
        {
            IFeatureCursor feCur;
            var geoLayer = featLayer as IGeoFeatureLayer;
            var lyrSelect = featLayer as IFeatureSelection;

            IQueryFilter queryFilter = new QueryFilterClass();
            queryFilter.SubFields = subfields;

            var numsel = 0;
            // A layer that cannot report a selection throws here, so numsel stays 0 and the
            // display-feature search is used instead.
            try { numsel = lyrSelect.SelectionSet.Count; }
            catch { }
            if (!selectedOnly)
                feCur = geoLayer.SearchDisplayFeatures(queryFilter, true);
            else
            {
                if (numsel > 0)
                {
                    var selSet = lyrSelect.SelectionSet;
                    ICursor cursorSelVal;
                    // The selection set returns a plain ICursor, so it is cast back to
                    // IFeatureCursor.
                    selSet.Search(queryFilter, true, out cursorSelVal);
                    feCur = cursorSelVal as IFeatureCursor;
                }
                else
                    feCur = geoLayer.SearchDisplayFeatures(queryFilter, true);
            }
            return feCur;
        }
        /// <summary>
        /// Same as the three-argument overload, requesting every field.
        /// </summary>
        public static IFeatureCursor GetFeatureCursor(IFeatureLayer featLayer, bool selectedOnly)
        {
            return GetFeatureCursor(featLayer, selectedOnly, "*");
        }

        /// <summary>
        /// Stores the field name through MetadataValues first, then also writes it under a fixed
        /// key in the feature class's metadata property set. Any failure in the second step is
        /// swallowed.
        /// </summary>
        public static void SaveToMetadata(IFeatureLayer featL, string fieldName)
        {
            var metaVal = new MetadataValues(featL) { LinkField = fieldName };
            metaVal.Serialize();
            try
            {
                var featmeta = featL.FeatureClass as IMetadata;
                if (featmeta == null)
                    return;
                IPropertySet propertySet = featmeta.Metadata;
                propertySet.SetProperty(@"Esri/BusinessAnalyst/LinkField", fieldName);
                // Assigning the property set back is what stores the changed metadata on the
                // feature class.
                featmeta.Metadata = propertySet;
                featmeta = null;
                propertySet = null;
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Returns the text after the first dot, for example "owner.table" gives "table"; with no
        /// dot IndexOf gives -1, so Substring(0) returns the whole input.
        /// </summary>
        public static string RemovePrefix(string input_val)
        {
            var dotPos = input_val.IndexOf(@".");
            if (dotPos != 0)
            {
                return input_val.Substring(dotPos + 1);
            }
            else return input_val;
        }
    }
}
