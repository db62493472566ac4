/*
 * Holds the settings for one variable to collect (name, alias, summary type, base type, weight
 * variable, data type and units) and renders them as one space-separated line. Both the field and
 * the summarization constructors chain to the string constructor, which fills in defaults, and
 * then set Type, which that constructor leaves null.
 */
using System;
using System.Linq;
using dalraRa.ReportingRuntime;
using dalraRa.ReportingCoreBase;
using ESRI.ArcGIS.Geodatabase;
using dalraRa.Common;
using BACommonInterfacesLib;

namespace dalraRa.GpFunctions
{
    public class DataCollectionVariableInfo
    {
        /// <summary>
        /// IsValidBaseType accepts only these values; any other base type is replaced by a
        /// generated default.
        /// </summary>
        public static string[] BaseTypes = { Utilities.BARE_NONE_STRING_UPPERCASED, "POP", "GEOM" };

        public bool Include { get; set; }
        public string VariableName { get; set; }
        public string Alias { get; set; }
        public string SummaryType { get; set; }
        public string BaseType { get; set; }
        public string WeightVariable { get; set; }
        public DataType? Type { get; set; }
        public string Units { get; set; }
        public string SummarizationScript { get; set; }
        public BACommonInterfacesLib.esriBAScriptLanguage ScriptLanguage { get; set; }

        public DataCollectionVariableInfo(IField field, bool include = true)
            : this(field.Name, field.AliasName, string.Empty, string.Empty, string.Empty, include)
        {
            // Type is set after the chained call, so it overrides the null left by the string
            // constructor.
            this.Type = DesktopReportDataSource.GetDataTypeFromEsriFieldType(field.Type);
        }

        public DataCollectionVariableInfo(BDSLib.IBDSSummarization7 summ, bool include = true)
            : this(summ.Name, summ.Alias, summ.SummaryType, summ.BaseType, summ.WeightField, include)
        {
            // Summarization variables get Short whatever their source type.
            this.Type = DataType.Short;

            if (summ.SummaryType == "CALC")
            {
                this.SummarizationScript = summ.SummarizationScript;
                this.ScriptLanguage = summ.ScriptLanguage;
            }
        }

        public DataCollectionVariableInfo(string name, string alias, string summaryType, string baseType, string weightVariable, bool include = true)
        {
            this.Include = include;
            this.VariableName = name;
            this.Alias = alias;
            // SummaryType must be assigned before the next line, because GenerateBaseType reads
            // it: an empty summary type with base type "X" gives "SUM" and then "POP".
            this.SummaryType = string.IsNullOrEmpty(summaryType) ? "SUM" : summaryType;
            this.BaseType = IsValidBaseType(baseType) ? baseType : GenerateBaseType();
            this.WeightVariable = string.IsNullOrEmpty(weightVariable) ? Utilities.BARE_NONE_STRING_UPPERCASED : weightVariable;
            this.Units = "COUNT";
        }

        private string GenerateBaseType()
        {
            // Only a SUM summary defaults to POP; every other summary type falls back to the none
            // string.
            if (this.SummaryType == "SUM")
                return "POP";

            return Utilities.BARE_NONE_STRING_UPPERCASED;
        }

        private bool IsValidBaseType(string baseType)
        {
            return !string.IsNullOrEmpty(baseType) && BaseTypes.Contains(baseType);
        }

        public override string ToString()
        {
            // Values containing a space are single-quoted so they stay one token in the joined
            // line; Alias and WeightVariable must be non-null here.
            string alias = this.Alias.Contains(" ") ? string.Format("'{0}'", this.Alias) : this.Alias;
            string weight = this.WeightVariable.Contains(" ") ? string.Format("'{0}'", this.WeightVariable) : this.WeightVariable;

            // A null Type prints as an empty token.
            return string.Join(" ", this.VariableName, alias, this.SummaryType, this.BaseType, weight, this.Type, this.Units);
        }
    }
}
