/*
 * Reads and writes statistical data collection files as XML, plus small helpers for ArcObjects
 * field types, sequences and the supporting toolbox path. CreateStatisticalDataCollection writes a
 * DataCollection root holding a Metadata element and a FeatureService Calculator with Field and
 * ScriptField children. Deserialize reads such a file back in two passes. The directory-and-name
 * overload supplies title, subtitle and parameters. The file is then loaded again for the metadata
 * and one FeatureServiceMeta per Calculator element, each holding a single field group built by
 * ReadField.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dalraRa.ReportTemplates;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.ReportTemplates
{
    public partial class FieldMeta
    {
        public string BaseType { get; set; }
        public string SummaryType { get; set; }
        public string WeightField { get; set; }
        /// <summary>What the values count: COUNT, PCT or CURRENCY.</summary>
        public string ValueType { get; set; }
    }

    /// <summary>A field of a data collection calculated by a script from the other fields.</summary>
    public partial class ScriptField : FieldMeta
    {
        public string Script { get; set; }
        public string ScriptLanguage { get; set; }
    }

    /// <summary>What a data collection tells of itself.</summary>
    public partial class DataCollectionMetadata
    {
        public string ShortDescription { get; set; }
        public string Author { get; set; }
        public string Keywords { get; set; }
    }

    public partial class FusionReportMeta
    {
        public DataCollectionMetadata Metadata { get; set; } = new DataCollectionMetadata();

        /// <summary>
        /// A data collection file: its title, metadata and calculators (a statistical data collection has one
        /// feature service calculator, its fields in one group).
        /// </summary>
        public static FusionReportMeta Deserialize(string path)
        {
            // The overload loads the same document but reads only Title, Subtitle and Parameter
            // elements, so the file is parsed a second time for the parts it skips.
            var meta = Deserialize(Path.GetDirectoryName(path), Path.GetFileName(path), null);
            var root = XDocument.Load(path).Root;
            var md = root.Element("Metadata");
            // Without a Metadata element the empty instance from the property initializer stays;
            // missing attributes read as null through the string casts.
            if (md != null)
                meta.Metadata = new DataCollectionMetadata { ShortDescription = (string)md.Attribute("ShortDescription"), Author = (string)md.Attribute("Author"), Keywords = (string)md.Attribute("Keywords") };
            foreach (var c in root.Elements("Calculator"))
            {
                var calc = new FeatureServiceMeta();
                // Every child element of a Calculator becomes one field whatever its name, and
                // each calculator gets exactly one field group.
                calc.FieldGroups.Add(c.Elements().Select(e => ReadField(e)).ToList());
                meta.Calculators.Add(calc);
            }
            return meta;
        }

        private static FieldMeta ReadField(XElement e)
        {
            // Only an element named ScriptField yields a ScriptField with Script and
            // ScriptLanguage; any other name gives a plain FieldMeta.
            var f = e.Name == "ScriptField" ? new ScriptField { Script = (string)e.Attribute("Script"), ScriptLanguage = (string)e.Attribute("ScriptLanguage") } : new FieldMeta();
            f.Name = (string)e.Attribute("Name");
            f.Alias = (string)e.Attribute("Alias");
            f.SummaryType = (string)e.Attribute("SummaryType");
            f.BaseType = (string)e.Attribute("BaseType");
            f.WeightField = (string)e.Attribute("WeightField");
            f.MapTo = (string)e.Attribute("MapTo");
            f.ValueType = (string)e.Attribute("ValueType");
            dalraRa.ReportingCoreBase.DataType type;
            // Type is set only when the attribute parses as a DataType name; a missing or unknown
            // value leaves Type untouched.
            if (Enum.TryParse((string)e.Attribute("Type"), out type)) f.Type = type;
            return f;
        }
    }

    public partial class FeatureServiceMeta
    {
        public string Url { get; set; }
    }
}

namespace dalraRa.Common
{
    public static partial class DataCollectionHelper
    {
        /// <summary>
        /// Writes a statistical data collection: the fields of the feature service layer at the URL, summarized as
        /// the fields say, and the fields calculated by scripts.
        /// </summary>
        public static void CreateStatisticalDataCollection(string path, string name, IEnumerable<FieldMeta> fields, IEnumerable<ScriptField> scriptFields, string url)
        {
            // Null attributes are written as "", except that WeightField is left out when null and
            // the two script attributes appear only on a ScriptField (XElement drops null
            // content). A field with a null Type is written as Type="", which ReadField cannot
            // parse, so on reading it back Type is left unset.
            Func<FieldMeta, XElement> write = f => new XElement(f is ScriptField ? "ScriptField" : "Field",
                new XAttribute("Name", f.Name ?? ""), new XAttribute("Alias", f.Alias ?? ""),
                new XAttribute("SummaryType", f.SummaryType ?? ""), new XAttribute("BaseType", f.BaseType ?? ""),
                f.WeightField == null ? null : new XAttribute("WeightField", f.WeightField),
                new XAttribute("MapTo", f.MapTo ?? ""), new XAttribute("Type", f.Type == null ? "" : f.Type.ToString()),
                new XAttribute("ValueType", f.ValueType ?? ""),
                f is ScriptField ? new XAttribute("Script", ((ScriptField)f).Script ?? "") : null,
                f is ScriptField ? new XAttribute("ScriptLanguage", ((ScriptField)f).ScriptLanguage ?? "") : null);
            // Title and ShortDescription both take the name, Author is the logged-on user's name
            // and Keywords is empty. Plain fields come before script fields inside the single
            // Calculator, and a null url is written as "".
            new XDocument(new XElement("DataCollection", new XAttribute("Title", name), new XAttribute("Type", "Statistical Data Collection"),
                new XElement("Metadata", new XAttribute("ShortDescription", name), new XAttribute("Author", Environment.UserName), new XAttribute("Keywords", "")),
                new XElement("Calculator", new XAttribute("Type", "FeatureService"), new XAttribute("Url", url ?? ""),
                    fields.Select(write), scriptFields.Select(write)))).Save(path);
        }
    }

    public static partial class Utilities
    {
        /// <summary>The name of the product's supporting toolbox and its file.</summary>
        public const string BASupportingToolboxName = "BASupportingTools";
        public static string BASupportingToolboxPath
        {
            // Resolved against the application domain's base directory, giving
            // "<base>\Toolboxes\BASupportingTools.tbx".
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Toolboxes", BASupportingToolboxName + ".tbx"); }
        }

        public static bool FieldTypeIsNumeric(esriFieldType type)
        {
            // Only double, single, integer and small integer count as numeric; every other type,
            // such as string, date or OID, gives false.
            return type == esriFieldType.esriFieldTypeDouble || type == esriFieldType.esriFieldTypeSingle
                || type == esriFieldType.esriFieldTypeInteger || type == esriFieldType.esriFieldTypeSmallInteger;
        }

        /// <summary>The same for a field type by name, as services give it ("esriFieldTypeDouble").</summary>
        public static bool FieldTypeIsNumeric(string type)
        {
            esriFieldType t;
            // The name match is case-sensitive, and a null or unknown name gives false instead of
            // throwing.
            return Enum.TryParse(type, out t) && FieldTypeIsNumeric(t);
        }

        public static IEnumerable<T> Concat<T>(IEnumerable<IEnumerable<T>> sequences)
        {
            // Flattens lazily, keeping the order of the sequences and of the items within each.
            return sequences.SelectMany(s => s);
        }

        /// <summary>The hierarchy of a business data layer's data source.</summary>
        public static BDSLib.IBDSHierarchy GetDefaultBDSHierarchy(IDataset dataset)
        {
            // A feature layer contributes its feature class; any other dataset must itself be a
            // feature class, or the cast throws InvalidCastException. The reader returned must
            // implement IBDSReader2 for the hierarchy to be read.
            return ((BDSLib.IBDSReader2)GetBDSReader((dataset as ESRI.ArcGIS.Carto.IFeatureLayer)?.FeatureClass ?? (IFeatureClass)dataset)).Hierarchy;
        }
    }

    public static partial class FieldsExtensions
    {
        public static IEnumerable<IField> AsEnumerable(this IFields fields)
        {
            // Yields the fields lazily in index order, reading FieldCount again on each step.
            for (int i = 0; i < fields.FieldCount; i++) yield return fields.get_Field(i);
        }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGeoProcessorResult
    {
        ESRI.ArcGIS.esriSystem.esriJobStatus Status { get; }
        IGPValue GetOutput(int index);
    }
}
