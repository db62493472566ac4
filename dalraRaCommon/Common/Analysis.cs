using System;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    /// <summary>The product's global properties read as values of a type.</summary>
    public static partial class BAGlobalProperties
    {
        /// <summary>True when the global property holds "true".</summary>
        public static bool GetBooleanValue(string name)
        {
            bool value;
            return bool.TryParse(BARegistryUtilities.GetGlobalProperty(name) as string, out value) && value;
        }
    }

    public static partial class Utilities
    {
        /// <summary>Adds a field to the feature class of the layer or feature class value.</summary>
        public static void AddFieldToFeatureClass(IGPValue value, string name, esriFieldType type, int precision, int scale)
        {
            var fc = new GPUtilitiesClass().DecodeFeatureLayer(value).FeatureClass;
            fc.AddField(new FieldClass { Name = name, AliasName = name, Type = type, Precision = precision, Scale = scale, IsNullable = true });
        }
    }

    public static partial class RendererUtilities
    {
        /// <summary>Desire lines drawn by the store they lead to: one line symbol for each value of the field.</summary>
        public static IFeatureRenderer CreateSymbolDesireLines(IFeatureLayer layer, string field)
        {
            var renderer = new UniqueValueRendererClass();
            renderer.set_Field(0, field);
            renderer.UseDefaultSymbol = true;
            renderer.DefaultSymbol = (ISymbol)new SimpleLineSymbolClass { Width = 1 };
            var fc = layer.FeatureClass;
            int index = fc == null ? -1 : fc.FindField(field);
            if (index >= 0)
            {
                var cursor = fc.Search(null, false);
                var values = new System.Collections.Generic.HashSet<string>();
                for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                {
                    var v = Convert.ToString(f.get_Value(index));
                    if (values.Add(v))
                        renderer.AddValue(v, field, (ISymbol)new SimpleLineSymbolClass { Width = 1, Color = new RgbColorClass { RGB = v.GetHashCode() & 0xFFFFFF } });
                }
            }
            var geoLayer = layer as IGeoFeatureLayer;
            if (geoLayer != null) geoLayer.Renderer = (IFeatureRenderer)renderer;
            return (IFeatureRenderer)renderer;
        }
    }

    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            /// <summary>
            /// The units the distances of a calculation method can have: "Minutes" for drive times, the linear units
            /// otherwise; a value of the other kind becomes bad.
            /// </summary>
            public void CreateDriveTimeDomain(string methodParamName, string unitsParamName)
            {
                bool time = GetStringValue(methodParamName) == "DRIVE_TIME";
                IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                if (time) domain.AddStringCode("Minutes", "Minutes");
                else foreach (var u in s_units) domain.AddStringCode(u.Key, u.Key);
                SetDomain(unitsParamName, (IGPDomain)domain);
                var value = UnpackGPValue(unitsParamName);
                if (value != null && !value.IsEmpty() && domain.MemberOf(value).IsError()) BadDomainMember(unitsParamName);
            }
        }
    }
}

namespace dalraRa.Common
{
    public static partial class DataCollectionHelper
    {
        /// <summary>Whether the name (quoted or not) is a variable of the data set's data collection.</summary>
        public static bool IsDataCollectionVariable(string name)
        {
            return GetVariablesDict().ContainsKey(name.Trim('\''));
        }
    }

    public static partial class GlobalProperties
    {
        /// <summary>The style reports are made in (the global property "DefaultReportStyle").</summary>
        public static string DefaultReportStyle { get { return BARegistryUtilities.GetGlobalProperty("DefaultReportStyle") as string ?? ""; } }
    }

    public static partial class RendererUtilities
    {
        /// <summary>Points drawn with one marker symbol, labelled with the symbol's name.</summary>
        public static IFeatureRenderer CreateSimplePointRenderer(string symbolName)
        {
            return (IFeatureRenderer)new SimpleRendererClass { Symbol = (ISymbol)new SimpleMarkerSymbolClass { Size = 8 }, Label = symbolName };
        }
    }

    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            public void TestInputDataElementParameter(ESRI.ArcGIS.Geometry.esriGeometryType type, string name, ref bool badParameters, bool checkDerived)
            {
                TestInputDataElementParameter(new[] { type }, name, ref badParameters, checkDerived);
            }

            /// <summary>Sets a drive time measure unit parameter: "Minutes" for no linear unit, else the unit's name.</summary>
            public void SetDriveTimeMeasureUnitValue(string name, ESRI.ArcGIS.esriSystem.esriUnits units)
            {
                SetValueAsText(name, units == ESRI.ArcGIS.esriSystem.esriUnits.esriUnknownUnits ? "Minutes" : units.ToString().Replace("esri", ""));
            }
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    public static partial class ReportFrameworkUtilities
    {
        /// <summary>Writes the report in the default formats.</summary>
        public static void CreateReport(dalraRa.BAInterfaces.IReportMetadata reportMeta, global::BAInterfaces.IReportTemplateMetadata templateMeta, out System.Collections.Generic.List<object> outputItems)
        {
            CreateReport(reportMeta, templateMeta, out outputItems, null);
        }

        /// <summary>Writes the report in the formats given; the style is the report engine's concern.</summary>
        public static void CreateReport(dalraRa.BAInterfaces.IReportMetadata reportMeta, global::BAInterfaces.IReportTemplateMetadata templateMeta, bool overwrite, out System.Collections.Generic.List<object> outputItems, string style, System.Collections.IEnumerable reportFormats)
        {
            CreateReport(reportMeta, templateMeta, out outputItems, reportFormats);
        }
    }
}

namespace dalraRa.BACommon.Utilities
{
    /// <summary>The count, sum, least, greatest, mean and standard deviation of values.</summary>
    public partial class StatisticsResults
    {
        public int Count { get; internal set; }
        public double Sum { get; internal set; }
        public double Minimum { get; internal set; }
        public double Maximum { get; internal set; }
        public double Mean { get; internal set; }
        /// <summary>The sample standard deviation (0 for fewer than two values).</summary>
        public double StandardDeviation { get; internal set; }
    }

    /// <summary>Gathers values one at a time and gives their statistics.</summary>
    public partial class StatisticsCalculator
    {
        private int m_count;
        private double m_sum, m_sum2, m_min = double.MaxValue, m_max = double.MinValue;

        public void Add(double value)
        {
            m_count++;
            m_sum += value;
            m_sum2 += value * value;
            m_min = System.Math.Min(m_min, value);
            m_max = System.Math.Max(m_max, value);
        }

        public StatisticsResults Result
        {
            get
            {
                double mean = m_count == 0 ? 0 : m_sum / m_count;
                double variance = m_count < 2 ? 0 : (m_sum2 - m_count * mean * mean) / (m_count - 1);
                return new StatisticsResults
                {
                    Count = m_count,
                    Sum = m_sum,
                    Minimum = m_count == 0 ? 0 : m_min,
                    Maximum = m_count == 0 ? 0 : m_max,
                    Mean = mean,
                    StandardDeviation = System.Math.Sqrt(System.Math.Max(0, variance)),
                };
            }
        }
    }
}
