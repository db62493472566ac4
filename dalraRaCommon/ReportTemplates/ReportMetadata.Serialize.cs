/*
 * Saves a report's metadata into its folder as metadata.xml and reads it back, keeping only the
 * title, report file name, template name and the list of exported report files; tables and images
 * are not written. Small helpers open an XML file and find a file name not yet taken in a folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace dalraRa.Common
{
    /// <summary>
    /// A report's metadata kept in its folder as "metadata.xml":
    /// &lt;ReportMetadata Title="" FileName="" TemplateName=""&gt;&lt;ExportedReport FileName=""/&gt;...
    /// </summary>
    public partial class ReportMetadata
    {
        public const string FileNameInFolder = "metadata.xml";

        public partial struct ExportedReport
        {
            public string FileName { get; set; }
        }

        public List<ExportedReport> ExportedReports { get; } = new List<ExportedReport>();

        public void Serialize(string folder)
        {
            Directory.CreateDirectory(folder);
            // Null values are written as empty strings, so a null Title comes back as "" after
            // Deserialize.
            new XElement("ReportMetadata",
                new XAttribute("Title", Report.Title ?? ""),
                new XAttribute("FileName", Report.FileName ?? ""),
                new XAttribute("TemplateName", Report.TemplateName ?? ""),
                ExportedReports.Select(r => new XElement("ExportedReport", new XAttribute("FileName", r.FileName ?? ""))))
                .Save(Path.Combine(folder, FileNameInFolder));
        }

        public static ReportMetadata Deserialize(string folder)
        {
            XElement root = XDocument.Load(Path.Combine(folder, FileNameInFolder)).Root;
            // FolderPath is the folder read from, so ReportPath resolves inside it.
            var meta = new ReportMetadata { FolderPath = folder };
            // The explicit string cast gives null for a missing attribute instead of throwing.
            meta.Report.Title = (string)root.Attribute("Title");
            meta.Report.FileName = (string)root.Attribute("FileName");
            meta.Report.TemplateName = (string)root.Attribute("TemplateName");
            foreach (XElement r in root.Elements("ExportedReport"))
                meta.ExportedReports.Add(new ExportedReport { FileName = (string)r.Attribute("FileName") });
            return meta;
        }
    }

    public static partial class XMLUtilities
    {
        public static XmlDocument OpenXMLFile(string path)
        {
            var document = new XmlDocument();
            // Load throws when the file is missing or the XML is malformed.
            document.Load(path);
            return document;
        }
    }

    public static partial class IOUtilities
    {
        /// <summary>A name in the folder, after the given one, that no file or folder takes yet: name, name_1, ... (the separator given).</summary>
        public static string GetFreeFilenameWithoutPath(string folder, string name, string separator = "_")
        {
            string free = name;
            // The suffix goes after the whole name, extension included. Example: with "Report" and
            // "Report_1" present, the loop tries "Report_1", then stops at "Report_2".
            for (int i = 1; File.Exists(Path.Combine(folder, free)) || Directory.Exists(Path.Combine(folder, free)); i++)
                free = name + separator + i;
            return free;
        }
    }
}
