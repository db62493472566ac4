using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using dalraRa.Common;
using dalraRa.ReportingCoreBase;

namespace dalraRa.ReportingCoreBase
{
    public enum SectionType
    {
        Body = 0,
        ReportHeader,
        ReportFooter,
        PageHeader,
        PageFooter,
        GroupSection,
        DetailsArea,
    }

    /// <summary>What a table cell shows.</summary>
    public abstract partial class ReportObject { }

    public partial class TextObject : ReportObject
    {
        public string Text { get; set; }
    }

    /// <summary>A cell showing a field of a calculator (such as "demographics").</summary>
    public partial class FieldObject : ReportObject
    {
        public FieldObject(dalraRa.ReportTemplates.FieldReference field) { Field = field; }
        public dalraRa.ReportTemplates.FieldReference Field { get; private set; }
    }

    /// <summary>A cell of a section's table: its id, the id of the header cell of its column, and its content (null when empty).</summary>
    public partial class TableCell
    {
        public string Id { get; set; }
        public string ColumnHeader { get; set; }
        public ReportObject Content { get; set; }
    }

    /// <summary>A table of a section: its cells, header cells first.</summary>
    public partial class Table : IEnumerable<TableCell>
    {
        public string Name { get; set; }
        public List<TableCell> Cells { get; } = new List<TableCell>();
        public IEnumerator<TableCell> GetEnumerator() { return Cells.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Cells.GetEnumerator(); }
    }

    public partial class Section
    {
        public SectionType Type { get; set; }
        public Table Table { get; set; }
    }
}

namespace dalraRa.ReportTemplates
{
    /// <summary>A field of a template's calculator, by calculator and field name.</summary>
    public partial class FieldReference
    {
        public FieldReference(string calculator, string field)
        {
            Calculator = calculator;
            Field = field;
        }

        public string Calculator { get; private set; }
        public string Field { get; private set; }
    }

    /// <summary>The report editor's link to the data of the template being edited.</summary>
    [Guid("4611A350-3EA8-4B99-ADBF-6D5BBB93FCB2")]
    public partial class ReportEditorConnection { }

    /// <summary>The settings of an edited template: its title, type and calculators (by name).</summary>
    public partial class ReportTemplateExMeta
    {
        public string Title { get; set; }
        public string TemplateType { get; set; }
        public CalculatorCollection Calculators { get; } = new CalculatorCollection();
    }

    /// <summary>
    /// A report template being edited: made from a pattern (a folder with "pattern.xml":
    /// &lt;ReportPattern Title=""&gt;&lt;Section Type="Body"&gt;&lt;Table Name=""&gt;&lt;Cell Id="" ColumnHeader="" Text="" Field=""/&gt;...),
    /// whose "demographics" calculator holds the fields of a business data layer. Saved, it is a report
    /// template folder (metadata.xml): a table of the section's table name with AREA_ID, AREA_DESC and one
    /// field for each field cell, named after the layer's field and with its header's text as alias.
    /// </summary>
    public partial class ReportTemplateEx
    {
        public const string DemographicsCalculator = "demographics";

        public ReportTemplateExMeta Meta { get; } = new ReportTemplateExMeta();
        public List<Section> Sections { get; } = new List<Section>();

        public void LoadPattern(string patternPath, string bdsPath)
        {
            XElement root = XDocument.Load(Path.Combine(patternPath, "pattern.xml")).Root;
            Meta.Title = (string)root.Attribute("Title") ?? Path.GetFileName(patternPath);
            var demographics = new DemographicMeta();
            var featureClass = (ESRI.ArcGIS.Geodatabase.IFeatureClass)ESRI.ArcGIS.Geodatabase.DataStore.OpenPath(bdsPath);
            var reader = Utilities.GetBDSReader(featureClass);
            for (int i = 0; reader != null && i < reader.Summarizations.Count; i++)
            {
                string name = reader.Summarizations.GetSum(i).Name;
                demographics.Fields.Add(new FieldMeta { Name = name, MapTo = name });
            }
            Meta.Calculators[DemographicsCalculator] = demographics;
            foreach (XElement s in root.Elements("Section"))
            {
                var section = new Section { Type = (SectionType)Enum.Parse(typeof(SectionType), (string)s.Attribute("Type") ?? "Body") };
                XElement t = s.Element("Table");
                if (t != null)
                {
                    section.Table = new Table { Name = (string)t.Attribute("Name") };
                    foreach (XElement c in t.Elements("Cell"))
                    {
                        var cell = new TableCell { Id = (string)c.Attribute("Id"), ColumnHeader = (string)c.Attribute("ColumnHeader") };
                        if (c.Attribute("Text") != null) cell.Content = new TextObject { Text = (string)c.Attribute("Text") };
                        if (c.Attribute("Field") != null) cell.Content = new FieldObject(new FieldReference("", (string)c.Attribute("Field")));
                        section.Table.Cells.Add(cell);
                    }
                }
                Sections.Add(section);
            }
        }

        public FieldObject CreateFieldObject(FieldReference field, ReportEditorConnection connection)
        {
            return new FieldObject(field);
        }

        public TableCell FindCell(string id)
        {
            return Sections.Where(s => s.Table != null).SelectMany(s => s.Table).FirstOrDefault(c => c.Id == id);
        }

        public void Save(string folder)
        {
            Directory.CreateDirectory(folder);
            var root = new XElement("ReportTemplate",
                new XAttribute("Name", Path.GetFileName(folder.TrimEnd('/', '\\'))),
                new XAttribute("Title", Meta.Title ?? ""),
                new XAttribute("TemplateType", Meta.TemplateType ?? ""),
                new XAttribute("FileName", "report.rpt"));
            foreach (Section section in Sections.Where(s => s.Type == SectionType.Body && s.Table != null))
            {
                var table = new XElement("Table", new XAttribute("ProgName", section.Table.Name), new XAttribute("Name", section.Table.Name),
                    new XElement("Field", new XAttribute("ProgName", "AREA_ID"), new XAttribute("Type", "String"), new XAttribute("Length", "50")),
                    new XElement("Field", new XAttribute("ProgName", "AREA_DESC"), new XAttribute("Type", "String"), new XAttribute("Length", "80")));
                foreach (TableCell cell in section.Table.Where(c => c.Content is FieldObject))
                {
                    string field = ((FieldObject)cell.Content).Field.Field;
                    if (field == "AREA_ID" || field == "AREA_DESC") continue;
                    TableCell header = FindCell(cell.ColumnHeader);
                    string alias = header != null && header.Content is TextObject text && !string.IsNullOrEmpty(text.Text) ? text.Text : field;
                    table.Add(new XElement("Field", new XAttribute("ProgName", field), new XAttribute("Type", "Double"), new XAttribute("Alias", alias)));
                }
                root.Add(table);
            }
            root.Save(Path.Combine(folder, ReportTemplateMetadata.MetadataFileName));
        }
    }
}
