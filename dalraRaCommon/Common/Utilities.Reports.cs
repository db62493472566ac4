using System;
using System.IO;
using BACommonInterfacesLib;
using BAInterfaces;
using dalraRa.Common.DataAccess;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;

namespace BACommonInterfacesLib
{
    /// <summary>The projects of the output repository.</summary>
    public partial interface IBARepository
    {
        IBAProject GetProject(string name);
    }
}

namespace BAInterfaces
{
    public partial interface IBAProject
    {
        string Path { get; }
        IBATemporaryFolder TemporaryFolder { get; }
        IBAReportsFolder ReportsFolder { get; }
    }

    public partial interface IBATemporaryFolder
    {
        string Path { get; }
        /// <summary>Makes a new empty folder for temporary data and gives its path.</summary>
        string CreateTemporarySubFolder();
    }

    public partial interface IBAReportsFolder
    {
        string Path { get; }
    }
}

namespace BACommonInterfacesLib
{
    public enum esriBAWorkspaceFactoryTypes
    {
        esriBAWorkspaceFactoryTypeShapefile,
        esriBAWorkspaceFactoryTypeFileGdb,
    }

    public partial interface IBAWorkspaceFactoryProvider
    {
        IWorkspaceFactory GetWorkspaceFactory(esriBAWorkspaceFactoryTypes type);
    }

    /// <summary>The workspace factory of each kind of workspace.</summary>
    public partial class BAWorkspaceFactoryProviderClass : IBAWorkspaceFactoryProvider
    {
        public IWorkspaceFactory GetWorkspaceFactory(esriBAWorkspaceFactoryTypes type)
        {
            return type == esriBAWorkspaceFactoryTypes.esriBAWorkspaceFactoryTypeFileGdb
                ? (IWorkspaceFactory)new FileGDBWorkspaceFactoryClass()
                : new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass();
        }
    }
}

namespace dalraRa.Common.DataAccess
{
    /// <summary>A project of the repository, with its "Temp" and "Reports" folders.</summary>
    public partial class Project : IBAProject, IBATemporaryFolder, IBAReportsFolder
    {
        public IBATemporaryFolder TemporaryFolder { get { return this; } }
        public IBAReportsFolder ReportsFolder { get { return this; } }
        string IBATemporaryFolder.Path { get { return System.IO.Path.Combine(Path, "Temp"); } }
        string IBAReportsFolder.Path { get { return System.IO.Path.Combine(Path, "Reports"); } }

        string IBATemporaryFolder.CreateTemporarySubFolder()
        {
            string folder = System.IO.Path.Combine(((IBATemporaryFolder)this).Path, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>The repository's projects by name (the active one for an empty name).</summary>
    public partial class ProjectRepository : IBARepository
    {
        public IBAProject GetProject(string name)
        {
            return string.IsNullOrEmpty(name) ? Repository2.ActiveProject : new Project(Path.Combine(Repository2.RepositoryDir, name));
        }
    }
}

namespace dalraRa.Common
{
    public static partial class Utilities
    {
        /// <summary>The window of the hosting application; 0 when none hosts the tool.</summary>
        public static int GetApplicationHWHD() { return 0; }

        public static esriBA.Common.Interfaces.IBAProject GetActiveProject() { return Repository2.ActiveProject; }

        public static esriBA.Common.Interfaces.IBARepository GetRepository() { return new ProjectRepository(); }

        /// <summary>The project's name for the application object the tools hold.</summary>
        public static string GetProjectProperty(object app) { return GetProjectProperty(app as ESRI.ArcGIS.Framework.IApplication); }
    }

    public static partial class IOUtilities
    {
        /// <summary>A path in the folder, after the name, that no file (of any extension) or folder takes yet: name, name_1, name_2, ...</summary>
        public static string GetFreeFilename(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            for (int i = 1; File.Exists(path) || Directory.Exists(path) || (Directory.Exists(folder) && Directory.GetFiles(folder, Path.GetFileName(path) + ".*").Length > 0); i++)
                path = Path.Combine(folder, name + "_" + i);
            return path;
        }

        /// <summary>True for a rooted path of valid characters.</summary>
        public static bool IsValidPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            try { return Path.IsPathRooted(path) && Path.GetFullPath(path) != null; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Message numbers of the report tools' checks.</summary>
    public enum BAErrorID
    {
        cFileNotfound = 80301,
        cParamNotValidPath = 80302,
    }

    /// <summary>Help topics of the tools.</summary>
    public enum HelpContextID
    {
        ExportReports = 15040016,
    }

    public static partial class RendererUtilities
    {
        /// <summary>Areas drawn by the value of the field (the display draws them with one fill).</summary>
        public static IFeatureRenderer CreateSymbolsMarketPenetration(IFeatureClass featureClass, string field, string format)
        {
            return new SimpleRendererClass { Symbol = (ISymbol)new SimpleFillSymbolClass(), Label = field };
        }
    }
}
