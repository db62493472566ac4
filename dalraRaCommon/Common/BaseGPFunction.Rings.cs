using System;
using System.Collections.Generic;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        /// <summary>The business object that does a tool's work.</summary>
        protected IBABusinessObject m_baboFunction;

        /// <summary>Whether the store attributes are copied to the trade areas.</summary>
        protected bool m_attachStoreAttributes = true;

        /// <summary>The geometry types the tool's input layer may hold.</summary>
        protected esriGeometryType[] ValidInputParameterType = { esriGeometryType.esriGeometryPoint };

        protected readonly List<object> m_outputItems = new List<object>();
        private readonly List<Action> m_cleanupHandlers = new List<Action>();

        /// <summary>The outputs the run made (business objects and layers), for the host to show.</summary>
        public IList<object> OutputItems { get { return m_outputItems; } }

        protected void AddOutputItem(object item)
        {
            if (item != null && !m_outputItems.Contains(item)) m_outputItems.Add(item);
        }

        /// <summary>Work done when the run is cleaned up, whatever its outcome.</summary>
        protected void AddCleanupHandler(Action handler)
        {
            m_cleanupHandlers.Add(handler);
        }

        private void RunCleanupHandlers()
        {
            foreach (var h in m_cleanupHandlers)
            {
                try { h(); }
                catch (Exception ex) { Logger.Trace("Cleanup: " + ex.Message, "dalraRa", System.Diagnostics.TraceLevel.Warning); }
            }
            m_cleanupHandlers.Clear();
            m_outputItems.Clear();
        }

        /// <summary>Deletes the dataset the output data element names, when it exists.</summary>
        protected void DeleteOutput(IDataElement output)
        {
            if (output == null || string.IsNullOrEmpty(output.CatalogPath)) return;
            var value = output as IGPValue;
            if (value != null && m_ipGPUtilities.Exists(value)) m_ipGPUtilities.Delete(value);
        }

        /// <summary>
        /// The output feature class of an input one: the tool's fields (GetOutputFields) and, when the
        /// input's attributes are attached, the input's other fields.
        /// </summary>
        protected virtual IFeatureClass CreateOutputFeatureClass(IFeatureClass inFeatureClass)
        {
            var fields = (IFieldsEdit)GetOutputFields();
            if (m_attachStoreAttributes && inFeatureClass != null)
            {
                for (int i = 0; i < inFeatureClass.Fields.FieldCount; i++)
                {
                    var f = inFeatureClass.Fields.get_Field(i);
                    if (f.Type != esriFieldType.esriFieldTypeOID && f.Type != esriFieldType.esriFieldTypeGeometry && fields.FindField(f.Name) < 0)
                        fields.AddField((IField)((ESRI.ArcGIS.esriSystem.IClone)f).Clone());
                }
            }
            return CreateOutputFeatureClass((IFields)fields);
        }

        /// <summary>Copies the values of the input feature into the output fields of the same (mapped) name.</summary>
        protected void TransferFeatureAttributes(IFeature feature, IRowBuffer buffer)
        {
            var fields = feature.Fields;
            for (int i = 0; i < fields.FieldCount; i++)
            {
                var field = fields.get_Field(i);
                if (field.Type == esriFieldType.esriFieldTypeOID || field.Type == esriFieldType.esriFieldTypeGeometry
                    || field.Type == esriFieldType.esriFieldTypeBlob)
                    continue;
                int target = m_fieldMap.OrigName2FixedIndex(field.Name);
                if (target >= 0) buffer.set_Value(target, feature.get_Value(i));
            }
        }
    }
}
