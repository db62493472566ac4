// Stand-in for the product's report rendering engine: writes a report file (.rpt, the XML of a
// report's title, variables and table rows) as plain text, an HTML page or an XLSX workbook.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace dalraRa.ReportingRuntime
{
    public partial class FusionReportBuilder : IReportRenderer
    {
        public FusionReportBuilder() { }

        public void Render(string reportFile, string outputFile, string format)
        {
            XElement report = XDocument.Load(reportFile).Root;
            switch (format.ToUpperInvariant())
            {
                case "HTML": File.WriteAllText(outputFile, Html(report)); break;
                case "XLSX": Xlsx(report, outputFile); break;
                default: File.WriteAllText(outputFile, Text(report)); break;
            }
        }

        private static string[] Columns(XElement table) { return table.Elements("Column").Select(c => (string)c.Attribute("Name")).ToArray(); }
        private static string[][] Rows(XElement table) { return table.Elements("Row").Select(r => r.Elements("Value").Select(v => v.Value).ToArray()).ToArray(); }

        private static string Text(XElement report)
        {
            var sb = new StringBuilder();
            sb.AppendLine((string)report.Attribute("Title"));
            if (!string.IsNullOrEmpty((string)report.Attribute("Subtitle"))) sb.AppendLine((string)report.Attribute("Subtitle"));
            foreach (var v in report.Elements("Variable").Where(v => !string.IsNullOrEmpty((string)v.Attribute("Text"))))
                sb.AppendLine((string)v.Attribute("Name") + ": " + (string)v.Attribute("Text"));
            foreach (var image in report.Elements("Image"))
                sb.AppendLine("Image: " + (string)image.Attribute("FileName"));
            foreach (var table in report.Elements("Table"))
            {
                sb.AppendLine().AppendLine("[" + (string)table.Attribute("Name") + "]");
                sb.AppendLine(string.Join("\t", Columns(table)));
                foreach (var row in Rows(table)) sb.AppendLine(string.Join("\t", row));
            }
            return sb.ToString();
        }

        private static string Html(XElement report)
        {
            Func<string, string> e = WebUtility.HtmlEncode;
            var sb = new StringBuilder("<html><head><meta charset=\"utf-8\"><title>" + e((string)report.Attribute("Title")) + "</title></head><body>\n");
            sb.Append("<h1>" + e((string)report.Attribute("Title")) + "</h1>\n");
            if (!string.IsNullOrEmpty((string)report.Attribute("Subtitle"))) sb.Append("<h2>" + e((string)report.Attribute("Subtitle")) + "</h2>\n");
            foreach (var v in report.Elements("Variable").Where(v => !string.IsNullOrEmpty((string)v.Attribute("Text"))))
                sb.Append("<p>" + e((string)v.Attribute("Name")) + ": " + e((string)v.Attribute("Text")) + "</p>\n");
            foreach (var image in report.Elements("Image"))
                sb.Append("<p><img src=\"" + e((string)image.Attribute("FileName")) + "\" alt=\"" + e((string)image.Attribute("SuppressCondition")) + "\"/></p>\n");
            foreach (var table in report.Elements("Table"))
            {
                sb.Append("<table border=\"1\" id=\"" + e((string)table.Attribute("Name")) + "\">\n<tr>" + string.Concat(Columns(table).Select(c => "<th>" + e(c) + "</th>")) + "</tr>\n");
                foreach (var row in Rows(table)) sb.Append("<tr>" + string.Concat(row.Select(c => "<td>" + e(c) + "</td>")) + "</tr>\n");
                sb.Append("</table>\n");
            }
            return sb.Append("</body></html>\n").ToString();
        }

        private static void Xlsx(XElement report, string outputFile)
        {
            using (var doc = SpreadsheetDocument.Create(outputFile, SpreadsheetDocumentType.Workbook))
            {
                var wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook();
                var sheets = wb.Workbook.AppendChild(new Sheets());
                uint id = 1;
                var tables = report.Elements("Table").ToList();
                var variables = report.Elements("Variable").Select(v => new[] { (string)v.Attribute("Name"), (string)v.Attribute("Text") }).ToArray();
                AddSheet(wb, sheets, id++, "Report", new[] { "Title", (string)report.Attribute("Title") }, variables);
                foreach (var table in tables)
                    AddSheet(wb, sheets, id++, (string)table.Attribute("Name"), Columns(table), Rows(table));
                wb.Workbook.Save();
            }
        }

        private static void AddSheet(WorkbookPart wb, Sheets sheets, uint id, string name, string[] header, string[][] rows)
        {
            var part = wb.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            foreach (var values in new[] { header }.Concat(rows))
            {
                var row = new Row();
                foreach (var v in values)
                    row.Append(double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)
                        ? new Cell { DataType = CellValues.Number, CellValue = new CellValue(d) }
                        : new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v ?? "")) });
                data.Append(row);
            }
            part.Worksheet = new Worksheet(data);
            sheets.Append(new Sheet { Id = wb.GetIdOfPart(part), SheetId = id, Name = name.Length > 31 ? name.Substring(0, 31) : name });
        }
    }
}
