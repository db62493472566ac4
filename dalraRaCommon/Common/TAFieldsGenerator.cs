using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    /// <summary>
    /// The fields of a trade area feature class: the polygon, AREA_ID, the store's ID field (under its
    /// own name), RING and RING_DEFN for rings, AREA_DESC, TA_DESC and, when store attributes are
    /// attached, the other fields of the store layer.
    /// </summary>
    public partial class TAFieldsGenerator
    {
        private static readonly string[] s_tradeAreaFields = { "AREA_ID", "RING", "RING_DEFN", "AREA_DESC", "TA_DESC" };

        private readonly bool m_storeIDField;
        private readonly bool m_ringFields;
        private IFields m_storeFields;

        public TAFieldsGenerator(bool storeIDField, bool ringFields)
        {
            m_storeIDField = storeIDField;
            m_ringFields = ringFields;
            AttachStoreAttributes = WizardUtilities.AttachStoreAttributes();
        }

        /// <summary>Whether the other store fields are added (the global property "AttachStoreAttributesToTradeAreas").</summary>
        public bool AttachStoreAttributes { get; set; }

        public IDETable StoreDETable { set { m_storeFields = value == null ? null : value.Fields; } }

        /// <summary>The fields of the store layer.</summary>
        public IFields StoreFields { set { m_storeFields = value; } }

        public string StoreIDFieldNameInStoreLayer { get; set; }
        public ISpatialReference OutSpatialReference { get; set; }

        /// <summary>True for the names of the fields a trade area tool writes itself.</summary>
        public static bool IsTradeAreaField(string name)
        {
            return s_tradeAreaFields.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        public IFields GenerateFields()
        {
            IFieldsEdit fields = new FieldsClass();
            if (OutSpatialReference == null) OutSpatialReference = SRUtilities.CreateDefaultSR();
            DBUtilities.AddGeometryField(fields, OutSpatialReference, esriGeometryType.esriGeometryPolygon);
            fields.AddField(Field("AREA_ID", esriFieldType.esriFieldTypeString, 20));
            var added = new HashSet<string>(s_tradeAreaFields, StringComparer.OrdinalIgnoreCase) { "Shape" };
            if (m_storeIDField && m_storeFields != null && !string.IsNullOrEmpty(StoreIDFieldNameInStoreLayer))
            {
                int i = m_storeFields.FindField(StoreIDFieldNameInStoreLayer);
                if (i >= 0 && added.Add(m_storeFields.get_Field(i).Name)) fields.AddField(Copy(m_storeFields.get_Field(i)));
            }
            if (m_ringFields)
            {
                fields.AddField(Field("RING", esriFieldType.esriFieldTypeInteger, 0));
                fields.AddField(Field("RING_DEFN", esriFieldType.esriFieldTypeDouble, 0));
            }
            fields.AddField(Field("AREA_DESC", esriFieldType.esriFieldTypeString, 100));
            fields.AddField(Field("TA_DESC", esriFieldType.esriFieldTypeString, 255));
            if (AttachStoreAttributes && m_storeFields != null)
            {
                for (int i = 0; i < m_storeFields.FieldCount; i++)
                {
                    var f = m_storeFields.get_Field(i);
                    if (f.Type == esriFieldType.esriFieldTypeOID || f.Type == esriFieldType.esriFieldTypeGeometry || f.Type == esriFieldType.esriFieldTypeBlob) continue;
                    if (added.Add(f.Name)) fields.AddField(Copy(f));
                }
            }
            return fields;
        }

        /// <summary>A new field of that name (also its alias), type and, when above 0, length.</summary>
        internal static IField Field(string name, esriFieldType type, int length)
        {
            IFieldEdit f = new FieldClass();
            f.Name = name;
            f.AliasName = name;
            f.Type = type;
            if (length > 0) f.Length = length;
            return f;
        }

        private static IField Copy(IField field)
        {
            var f = (IFieldEdit)((IClone)field).Clone();
            f.Editable = true;
            f.Required = false;
            return f;
        }
    }
}
