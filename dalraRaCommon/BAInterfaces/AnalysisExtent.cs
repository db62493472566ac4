namespace BAInterfaces
{
    public partial interface IBAExtension
    {
        /// <summary>The analysis extent of the current map, null when none is set.</summary>
        ESRI.ArcGIS.Geometry.IGeometry AnalysisExtent { get; }
    }
}
