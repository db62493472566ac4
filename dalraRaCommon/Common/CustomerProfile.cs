using System;
using System.IO;
using System.Linq;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Carto;

namespace BAInterfaces
{
    public partial interface IImageInfo2
    {
        /// <summary>The size the template gives the image, in twips (1440 an inch); 0 where it gives none.</summary>
        double Width { get; }
        double Height { get; }
        /// <summary>The file the image is written to: the template's FileName, else its name with ".bmp".</summary>
        string FileName { get; }
    }

    /// <summary>The segmentation profiles folder of a project.</summary>
    public partial interface IBASegmentationProfilesFolder : IBAFolder { }

    public partial interface IBASegmentationProfileItem : dalraRa.BAInterfaces.IBASegmentationProfileItem { }

    public partial interface IBAPersistentItem
    {
        /// <summary>Reads the item again from where Save writes it.</summary>
        void Load();
    }

    public partial interface IBAProject
    {
        new IBASegmentationProfilesFolder SegmentationProfilesFolder { get; }
    }
}

namespace BACommonInterfacesLib
{
    public partial interface IBARepository
    {
        /// <summary>The project reports and analyses go to when none is named: the active one.</summary>
        global::BAInterfaces.IBAProject GetDefaultProject();
    }

    public partial interface IPartialProgressor
    {
        /// <summary>The text put before each message of the phase.</summary>
        string PhasePrefix { get; set; }
    }
}

namespace BABusinessObjectsLib
{
    public partial class PartialProgressorClass
    {
        public string PhasePrefix { get; set; }
    }
}

namespace dalraRa.Common.DataAccess
{
    public partial class Project
    {
        global::BAInterfaces.IBASegmentationProfilesFolder global::BAInterfaces.IBAProject.SegmentationProfilesFolder
        {
            get { return (global::BAInterfaces.IBASegmentationProfilesFolder)SegmentationProfilesFolder; }
        }
    }

    public partial class ProjectRepository
    {
        public global::BAInterfaces.IBAProject GetDefaultProject() { return GetProject(null); }
    }
}

namespace dalraRa.TradeArea
{
    public partial class TradeAreaItem
    {
        public void Load()
        {
            foreach (var line in File.ReadAllLines(Path.Combine(Folder.Path, Name + ".item")))
            {
                int eq = line.IndexOf('=');
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (key == "category") ItemTypeCategory = value;
                else if (key == "type") ItemTypeName = value;
                else if (key == "comments") Comments = value;
            }
        }
    }
}

namespace dalraRa.Common
{
    public partial class ReportTemplateMetadata
    {
        public partial class StaticImageInfo
        {
            public double Width { get; set; }
            public double Height { get; set; }
            private string m_fileName;
            public string FileName { get { return string.IsNullOrEmpty(m_fileName) ? Name + ".bmp" : m_fileName; } set { m_fileName = value; } }
        }
    }

    public static partial class DatasetUtilities
    {
        /// <summary>The data set of that ID (null for none given).</summary>
        public static IDSDataset GetDataset(string datasetID)
        {
            if (string.IsNullOrEmpty(datasetID)) return null;
            return new Dataset { ID = datasetID, Caption = BARegistryUtilities.GetDatasetProperty(datasetID, "Caption") as string ?? datasetID };
        }
    }

    public partial class ImageCreator
    {
        public ImageCreator(IActiveView view, double resolution) : this(view, (int)Math.Round(resolution)) { }
    }
}
