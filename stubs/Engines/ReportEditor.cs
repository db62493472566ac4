// Stand-in for the online portal's standard report templates: those of a country are the template folders (each with
// the report editor's "template.xml", dalraRaCommon/ReportTemplates/ReportEditor.cs) of the data engine folder's
// "ReportTemplates"; a template with a Hierarchy attribute is one of that hierarchy only.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using dalraRa.Common.GEClient;
using dalraRa.Reports.ReportTemplates.PortalReports;

namespace dalraRa.ReportTemplates.PortalReports
{
    public partial class TemplateHeader
    {
        public string Id { get; set; }
        public string Alias { get; set; }
    }

    /// <summary>The portal's standard report templates.</summary>
    public partial class PortalTemplatesConnection
    {
        /// <summary>The standard templates of the country: those of the hierarchy, and those made for no hierarchy.</summary>
        public Task<IEnumerable<TemplateHeader>> GetStandardReportTemplatesAsync(CountryInfo country, GEHierarchy hierarchy)
        {
            var dataFolder = BDSLib.BDSData.Folder;
            return Task.Run(() =>
            {
                var folder = RepositoryService.StandardTemplatesFolder(dataFolder);
                var templates = Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0];
                return (IEnumerable<TemplateHeader>)templates.Where(d => File.Exists(Path.Combine(d, ReportTemplateEx.FileName)))
                    .Select(d => new { d, root = XDocument.Load(Path.Combine(d, ReportTemplateEx.FileName)).Root })
                    .Where(t => string.IsNullOrEmpty((string)t.root.Attribute("Hierarchy")) || hierarchy != null && (string)t.root.Attribute("Hierarchy") == hierarchy.id)
                    .Select(t => new TemplateHeader { Id = Path.GetFileName(t.d), Alias = (string)t.root.Attribute("Title") ?? Path.GetFileName(t.d) })
                    .OrderBy(h => h.Id, System.StringComparer.Ordinal).ToList();
            });
        }
    }
}
