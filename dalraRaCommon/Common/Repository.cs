using System.IO;
using System.Linq;
using dalraRa.Common;

namespace dalraRa.Repository
{
    /// <summary>The output repository: the folder the "RepositoryFolder" global property names and the projects in it.</summary>
    public partial class BARepository
    {
        private static BARepository s_default;

        public static BARepository Default
        {
            get { return s_default ?? (s_default = new BARepository()); }
        }

        /// <summary>Makes the default repository anew, from the settings as they are now.</summary>
        public static void ReloadDefaultRepository()
        {
            s_default = new BARepository();
            s_default.ReloadRepository();
        }

        public string Folder { get; private set; }
        public string[] Projects { get; private set; } = new string[0];

        /// <summary>Reads the folder from the settings.</summary>
        public void ReloadRepository()
        {
            Folder = BARegistryUtilities.GetGlobalProperty("RepositoryFolder") as string;
            Refresh();
        }

        /// <summary>Lists the projects: the folders in the repository.</summary>
        public void Refresh()
        {
            Projects = string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder)
                ? new string[0]
                : Directory.GetDirectories(Folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    public static partial class ReportFrameworkUtilities
    {
        /// <summary>
        /// The report templates for the data: the template folders (holding "template.xml") in the "Report Templates"
        /// folder beside the data file and in the user's template folder, by name.
        /// </summary>
        public static string[] GetReportTemplates(string bdsPath)
        {
            var folders = new[] { Path.Combine(Path.GetDirectoryName(bdsPath), "Report Templates"), Utilities.GetReportTemplatesFolderPath() };
            return folders.Where(Directory.Exists)
                .SelectMany(Directory.GetDirectories)
                .Where(d => File.Exists(Path.Combine(d, dalraRa.ReportTemplates.FusionReportMetaHeader.TemplateFileName)))
                .Select(Path.GetFileName).Distinct().OrderBy(n => n).ToArray();
        }
    }
}
