/*
 * Stores a made layer's descriptive settings as text in its feature class metadata, one key per
 * property under a fixed prefix. The layer and feature class constructors load the values at once.
 * Serialize writes them back to FeatureClass, or to the layer's class when FeatureClass is not
 * set. Both directions walk the same reflected list of string properties, so a string property
 * added in any part of the class is read and written with no further code.
 */
using System;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>
    /// What the product records about a layer it made (its ID, name and link fields, ...), kept in
    /// the feature class metadata under "Esri/BusinessAnalyst/".
    /// </summary>
    public partial class MetadataValues
    {
        private const string Prefix = "Esri/BusinessAnalyst/";

        public MetadataValues() { }

        public MetadataValues(IFeatureLayer layer)
        {
            FeatureLayer = layer;
            Read(layer == null ? null : layer.FeatureClass);
        }

        public MetadataValues(IFeatureClass featureClass)
        {
            FeatureClass = featureClass;
            Read(featureClass);
        }

        public IFeatureLayer FeatureLayer { get; set; }
        public IFeatureClass FeatureClass { get; set; }
        public string LayerName { get; set; }
        public string IDField { get; set; }
        public string NameField { get; set; }
        public string LinkField { get; set; }
        public string LongDescriptionFieldName { get; set; }

        /// <summary>
        /// Built once for the type. FeatureLayer and FeatureClass are not strings, so they never
        /// become keys; a key looks like "Esri/BusinessAnalyst/IDField".
        /// </summary>
        private static readonly string[] s_names = typeof(MetadataValues).GetProperties().Where(p => p.PropertyType == typeof(string)).Select(p => p.Name).ToArray();

        private IFeatureClass Target { get { return FeatureClass ?? (FeatureLayer == null ? null : FeatureLayer.FeatureClass); } }

        private void Read(IFeatureClass featureClass)
        {
            var md = featureClass as IMetadata;
            if (md == null) return;
            var props = md.Metadata;
            foreach (var name in s_names)
            {
                object v = null;
                // A key missing from the metadata throws a COMException here; it is swallowed and
                // the property stays null.
                try { v = props.GetProperty(Prefix + name); }
                catch (System.Runtime.InteropServices.COMException) { }
                if (v != null) GetType().GetProperty(name).SetValue(this, Convert.ToString(v), null);
            }
        }

        /// <summary>Writes the values that are set into the metadata of the layer's feature class.</summary>
        public void Serialize()
        {
            var md = Target as IMetadata;
            if (md == null) return;
            if (LayerName == null && FeatureLayer != null) LayerName = FeatureLayer.Name;
            IPropertySet props = md.Metadata;
            foreach (var name in s_names)
            {
                var v = (string)GetType().GetProperty(name).GetValue(this, null);
                // Only set values are written, so a null property leaves any earlier stored value
                // in place.
                if (v != null) props.SetProperty(Prefix + name, v);
            }
            md.Metadata = props;
        }
    }
}
