using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BABusinessObjectsLib;
using BACommonInterfacesLib;
using dalraRa.Common;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            /// <summary>The value a value of a value table stands for (a variable's value, say).</summary>
            public IGPValue UnpackGPValue(IGPValue value, out bool isBad)
            {
                isBad = false;
                return m_gpUtilities.UnpackGPValue(value);
            }

            public void AddParameter(string category, IGPParameterEdit param, string dependency1, string dependency2, string dependency3, string dependency4)
            {
                param.Category = category;
                AddParameter(param, new[] { dependency1, dependency2, dependency3, dependency4 });
            }

            /// <summary>The dataset must hold one of the geometry types; true in badParameters when not.</summary>
            public void TestGeometryType(IDETable table, string name, esriGeometryType[] types, ref bool badParameters)
            {
                var fc = table as IDEFeatureClass;
                if (fc != null && types.Contains(fc.ShapeType)) return;
                SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_WRONG_GEOMETRY_TYPE", typeof(GPParametersSupport)),
                    table == null ? "" : table.Name, fc == null ? "" : fc.ShapeType.ToString(), string.Join(", ", types)));
                badParameters = true;
            }
        }
    }

    public static partial class Utilities
    {
        /// <summary>Limits the filter to the analysis extent of the desktop application, when one is set.</summary>
        public static void ApplySAGeometryFilter(ISpatialFilter filter, IFeatureClass featureClass)
        {
            var extent = GetAnalysisExtentFromBAExtension(true);
            if (extent == null) return;
            filter.Geometry = extent;
            filter.GeometryField = featureClass.ShapeFieldName;
            filter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
        }

        /// <summary>The data set's layer of standard geography units of that ID; the data here has none.</summary>
        public static IFeatureClass GetStandardBdsOrCompatible(IDataQuery dataQuery, string layerID, string datasetID, ArrayList fields)
        {
            return null;
        }
    }

    public partial class ReportMetadata
    {
        /// <summary>A file made beside the report (an Excel workbook, a table) and its kind.</summary>
        public partial class SupportedTypeInfo
        {
            public SupportedTypeInfo(string path, global::BAInterfaces.esriBAExtType type)
            {
                Path = path;
                Type = type;
            }

            public string Path { get; private set; }
            public global::BAInterfaces.esriBAExtType Type { get; private set; }
        }

        public List<SupportedTypeInfo> SubItemInfos { get; } = new List<SupportedTypeInfo>();

        /// <summary>Writes the report's description: its title, report file, template and the files made beside it.</summary>
        public void SerializeToFile(string path)
        {
            var root = new XElement("ReportMetadata",
                new XAttribute("Title", Report.Title ?? ""),
                new XAttribute("FileName", Report.FileName ?? ""),
                new XAttribute("TemplateName", Report.TemplateName ?? ""));
            foreach (var item in SubItemInfos)
                root.Add(new XElement("SubItem", new XAttribute("Path", item.Path), new XAttribute("Type", item.Type)));
            root.Save(path);
        }
    }

    public partial class ReportTemplateMetadata
    {
        public NamedCollection<TextObjectInfo> TextObjectInfos { get { return TextObjects; } }
    }
}

namespace BAInterfaces
{
    /// <summary>The kind of a file made beside a report.</summary>
    public enum esriBAExtType
    {
        esriBAExtTypeExcel,
        esriBAExtTypeMdb,
        esriBAExtTypeDbf,
    }

    public partial interface IReportMetadata
    {
        List<dalraRa.Common.ReportMetadata.SupportedTypeInfo> SubItemInfos { get; }
    }
}

namespace dalraRa.BAInterfaces
{
    public partial interface IReportMetadata
    {
        void SerializeToFile(string path);
    }

    public partial interface IReportTemplateMetadata
    {
        ReportTemplateMetadata.NamedCollection<ReportTemplateMetadata.TextObjectInfo> TextObjectInfos { get; }
    }
}

namespace dalraRa.ReportingRuntime
{
    public static partial class ReportFrameworkUtilities
    {
        /// <summary>The standard geography metadata of a layer; the layers here carry none.</summary>
        public static MetadataValues.StdGeoLevelsMd GetStdGeoMetadata(IFeatureClass featureClass)
        {
            return Utilities.GetStdGeoMetadata(featureClass);
        }

        /// <summary>Whether the layer is a level of the data set's standard geography; the data here has none.</summary>
        public static bool FeatureClassIsStandardBDS(IFeatureClass featureClass)
        {
            return false;
        }

        /// <summary>Fields of those names (names only).</summary>
        public static IFields FieldNames2Fields(ArrayList fieldNames)
        {
            IFieldsEdit fields = new FieldsClass();
            foreach (string name in fieldNames)
            {
                IFieldEdit field = new FieldClass();
                field.Name_2 = name;
                fields.AddField(field);
            }
            return fields;
        }
    }
}

namespace BABusinessObjectsLib
{
    /// <summary>The data source of a demographic calculation (its class's interface).</summary>
    public partial interface BADemoCalcDataSource : IBADemoCalcDataSource { }

    public partial class BADemoCalcDataSourceClass : BADemoCalcDataSource { }

    public partial interface IBADemoCalcMethodSelector
    {
        void Init(BADemoCalcDataSource dataSource, object settings);
        IBADemoCalcMethod GetMethod(esriBADemoCalcMethods method, bool create);
    }

    public partial class BADemoCalcMethodSelectorClass
    {
        /// <summary>The calculation over the data source's layer and the variables of its fields.</summary>
        public void Init(BADemoCalcDataSource dataSource, object settings)
        {
            var ds = (BADemoCalcDataSourceClass)dataSource;
            var all = DBUtilities.GetBDSSummarizations(ds.FeatureClass);
            var sums = new List<BDSLib.IBDSSummarization>();
            for (int i = 0; ds.Fields != null && i < ds.Fields.FieldCount; i++)
            {
                int idx = all.FindSummarization(ds.Fields.get_Field(i).Name);
                if (idx >= 0) sums.Add(all.GetSum(idx));
            }
            Init(ds.FeatureClass, sums);
        }

        /// <summary>The one calculation the data here has: block apportionment.</summary>
        public IBADemoCalcMethod GetMethod(esriBADemoCalcMethods method, bool create)
        {
            return m_method;
        }
    }
}
