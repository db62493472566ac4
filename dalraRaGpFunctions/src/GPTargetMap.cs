using System;
using System.Linq;
using System.Runtime.InteropServices;
using dalraRa.BACommon;
using dalraRa.ReportingRuntime;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Display;
using dalraRa.Common;
using dalraRa.BABusinessObjects;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Creates a feature layer marking the features that match a target group as "In" or "Out".
    /// </summary>
    [System.Runtime.InteropServices.ProgId("dalraRa.BA9Segmentation.GPTargetMap")]
    [Guid("56FC7037-6831-47b8-BC01-786B705A6764")]
    public class GPTargetMap : BaseSegTargetMapGPFunction
    {
        /// <summary>
        /// This empty string means not yet read; see GetTemplateSourceFromDataset.
        /// </summary>
        private static string m_templateSourceFromDataset = "";

        /// <summary>
        /// These localized strings are resolved once, during type initialization, so a later
        /// culture change does not affect them.
        /// </summary>
        private static string GP_DISPLAYNAME = RMW.GetStr("IDS_TARGETMAP_GPDISPLAYNAME"/*"Target Map"*/, typeof(GPTargetMap));
        private static string GP_DESCRIPTION = RMW.GetStr("IDS_TARGETMAP_GPDESCRIPTION"/*"Creates a new feature layer highlighting features in a segmentation that match a user-defined target market."*/, typeof(GPTargetMap));

        private const string GPNAME = "TargetMap";
        private const string GP_METADATA_FILE = "TargetMap_ba.xml";
        private const int GP_HELP_CONTEXT = 15050010;

        /// <summary>
        /// Constructor.
        /// </summary>
        public GPTargetMap()
            : base(GPNAME, GP_DISPLAYNAME, GP_DESCRIPTION, GP_METADATA_FILE, GPTargetMap.GetTemplateSourceFromDataset, GP_HELP_CONTEXT)
        {
        }

        public static string GetTemplateSourceFromDataset
        {
            get
            {
                if (string.IsNullOrEmpty(m_templateSourceFromDataset))
                {
                    m_templateSourceFromDataset = SSUtilities.GetTemplateSourceFromDataset(GPNAME);
                }
                return m_templateSourceFromDataset;
            }
        }

        /// <summary>
        /// Executes one step of calculations (on each step the searched function will be
        /// called on one feature).
        /// </summary>
        /// <param name="feature">The current feature to calculate values for.</param>
        /// <param name="outFeatBuff">The buffer where outFeatureClass buffer must be directed.</param>
        /// <param name="outFeatCursor">The cursor where outFeatureClass cursor must be directed.</param>
        ///
        protected override void ExecuteFunction_Calculate(IFeature feature, IFeatureBuffer outFeatBuff, IFeatureCursor outFeatCursor)
        {
            int segFieldIndex = 0;
            int maxValue = 0;
            // Each segment field value is copied to its output field, and a missing field
            // (negative index) writes 0. The field with the strictly largest positive value wins,
            // and on a tie the earlier field is kept.
            for (int i = 0; i < m_segFieldIndices.Length; ++i)
            {
                int value = 0;
                if (m_segFieldIndices[i] >= 0)
                {
                    value = Convert.ToInt32(feature.get_Value(m_segFieldIndices[i])); ;
                    if (value > maxValue)
                    {
                        maxValue = value;
                        segFieldIndex = m_segFieldIndices[i];
                    }
                }
                outFeatBuff.set_Value(m_outFieldIndices[i], value);
            }
            long value2 = 0;
            // If every value is 0 or less, segFieldIndex stays 0, so field 0 is tested against the
            // search clusters.
            if (m_searchClustersIndices.Contains(segFieldIndex))
            {
                value2 = Convert.ToInt32(feature.get_Value(segFieldIndex));
            }
            // "In" only when the winning segment field is one of the searched clusters and its
            // value is positive. For example, values 3, 7, 2 with the second field searched give
            // "In".
            outFeatBuff.set_Value(m_outResultFieldIndex, value2 > 0 ? "In" : "Out");
            outFeatCursor.InsertFeature(outFeatBuff);
            // The input feature's COM object is released here, so the caller must not use it after
            // this call.
            if (System.Runtime.InteropServices.Marshal.IsComObject(feature)) System.Runtime.InteropServices.Marshal.ReleaseComObject(feature);
            feature = null;
        }

        protected override void ExecuteFunction_CreateSymbols(IFeatureLayer outFL, string resultFieldName, bool isTransparent)
        {
            // The "Out" and "In" values must match the strings written by
            // ExecuteFunction_Calculate.
            RendererUtilities.CreateSymbolsTargetMap(outFL as IGeoFeatureLayer, resultFieldName, "Out", "In", isTransparent);
        }
        protected override IFieldEdit CreateResultField(out string resultFieldName)
        {
            resultFieldName = "Result";
            IFieldEdit resultField = (IFieldEdit)new Field();
            resultField.Name = resultFieldName;
            resultField.Type = esriFieldType.esriFieldTypeString;
            return resultField;
        }
    }
}
