using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BACommonInterfacesLib;
using BDSLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public static partial class Logger
    {
        /// <summary>The trace switch of a category (its level from the application's configuration; off by default).</summary>
        public static TraceSwitch GetTraceSwitch(string category)
        {
            return new TraceSwitch(category, category, "Off");
        }
    }

    public static partial class FieldExtensions
    {
        /// <summary>A copy of the field.</summary>
        public static IField Clone(this IField field)
        {
            return (IField)((IClone)field).Clone();
        }
    }

    public abstract partial class BaseGPFunction
    {
        /// <summary>The cancel tracker of a run that the geoprocessing host did not hand in.</summary>
        protected ITrackCancel GetTrackCancelFromGPEnvironment()
        {
            return new TrackCancelClass();
        }

        /// <summary>The error messages of a run, one a line; "" when there is none.</summary>
        protected static string CheckErrorMessages(IGPMessages messages)
        {
            var errors = new List<string>();
            for (int i = 0; i < messages.Count; i++)
            {
                var message = messages.GetMessage(i);
                if (message.IsError()) errors.Add(message.Description);
            }
            return string.Join(Environment.NewLine, errors.ToArray());
        }
    }

    public partial class FeatureWrap
    {
        private FeatureLayerWrap m_layerWrap;

        /// <summary>The layer of the feature's class.</summary>
        public FeatureLayerWrap LayerWrap
        {
            get { return m_layerWrap ?? (m_layerWrap = new FeatureLayerWrap(new FeatureLayerClass { FeatureClass = (IFeatureClass)Feature.Class })); }
        }
    }

    /// <summary>The workspace factories of the product's own data sources.</summary>
    public static partial class WorkspaceFactories
    {
        /// <summary>The demographic data engine's workspaces (folders of its layers).</summary>
        public static IWorkspaceFactory BDS { get { return new BDSWorkspaceFactoryClass(); } }
    }

    public static partial class DatasetUtilities
    {
        /// <summary>Whether the tools take their data from the online service (the "PreferOnlineData" global property).</summary>
        public static bool UseOnlineData { get { return GlobalProperties.PreferOnlineData; } }

        /// <summary>
        /// A data set's default hierarchy is its "DefaultHierarchy" property; its layers are the polygon layers of
        /// its demographic data folder, whose fields are the variables the layer holds (each its own base type).
        /// </summary>
        private partial class Dataset : IDSLayers
        {
            public string DefaultHierarchy { get { return BARegistryUtilities.GetDatasetProperty("DefaultHierarchy") as string ?? ""; } }
            public IDSLayers Layers { get { return this; } }

            public IDSLayer FindLayerByID(string id)
            {
                var fc = GetBADataQuery().get_FeatureClass(id, ID);
                return fc == null ? null : new Layer { ID = id, Fields = new FieldsInfo(BDSData.Variables.Where(v => fc.FindField(v.FieldName) >= 0).ToList()) };
            }
        }

        private class Layer : IDSLayer
        {
            public string ID { get; set; }
            public IDSFieldsInfo Fields { get; set; }
        }

        private class FieldsInfo : IDSFieldsInfo
        {
            private readonly IList<BDSSummarizationClass> m_variables;
            public FieldsInfo(IList<BDSSummarizationClass> variables) { m_variables = variables; }
            public int Count { get { return m_variables.Count; } }
            public string get_Name(int index) { return m_variables[index].FieldName; }
            public string get_BaseType(int index) { return m_variables[index].Name; }
        }
    }
}
