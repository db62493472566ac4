using System;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    public static class TypeConverterUtils
    {
        /// <summary>The value as a number; false (and 0) for null, DBNull or text that is no number.</summary>
        public static bool TryConvertTo(object value, out double result)
        {
            result = 0;
            if (value == null || value is DBNull) return false;
            if (value is IConvertible && !(value is string))
            {
                result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }
    }

    public static partial class Utilities
    {
        /// <summary>The fields of a business data layer that can be read.</summary>
        public static IFields GetAvailableFields(IFeatureClass featureClass)
        {
            return featureClass.Fields;
        }
    }

    public partial class ReportTemplateMetadata
    {
        /// <summary>The layer fields that the data tables' fields take their values from (their "MapTo"), each once.</summary>
        public string[] FieldsMapTo
        {
            get
            {
                return DataTableInfos.SelectMany(t => t.Fields).Select(f => f.MapTo).Where(m => !string.IsNullOrEmpty(m))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        public partial class ReportFieldInfo
        {
            /// <summary>The layer field the value comes from.</summary>
            public string MapTo { get; set; }
        }
    }
}
