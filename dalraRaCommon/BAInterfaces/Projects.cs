namespace BAInterfaces
{
    /// <summary>A project of the product's repository.</summary>
    public partial interface IBAProject
    {
        string Name { get; }
        IBATemporaryFolder TemporaryFolder { get; }
    }

    /// <summary>The folder of a project's temporary data.</summary>
    public partial interface IBATemporaryFolder
    {
        /// <summary>Makes a new, empty folder inside the temporary folder and gives its path.</summary>
        string CreateTemporarySubFolder();
    }

    public partial interface IBAExtension
    {
        /// <summary>The analysis extent of the current map, null when none is set.</summary>
        ESRI.ArcGIS.Geometry.IGeometry AnalysisExtent { get; }
    }
}
