using System;
using ESRI.ArcGIS.Geometry;
using System.Runtime.InteropServices;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Not visible to COM, like the other selection enums here.
    /// </summary>
    [ComVisible(false)]
    public enum PointSelectionWay
    {
        SelectPointOnTheMap,
        SelectFeatureFromTheLayer,
        EnterAddress
    }

    /// <summary>
    /// Says whether the potential site comes from a feature already selected or from one the user
    /// names.
    /// </summary>
    [ComVisible(false)]
    public enum PotentialSiteSelectionWay
    {
        UsePreselectedFeature,
        UseSpecifiedFeature
    }

    /// <summary>
    /// Declares methods for processing the data,
    /// required for creating site CSB
    /// </summary>
    [ComVisible(false)]
    public interface IPotentialSiteModel
    {
        /// <summary>
        /// Gets The potential site model as a string.
        /// </summary>
        String GetAsText();

        /// <summary>
        /// Sets The potential site model as a string.
        /// </summary>
        /// <param name="text">Text representing the potential site model.</param>
        void SetAsText(String text);

        /// <summary>
        /// The potetial site location.
        /// </summary>
        IPoint Location { get; set; }
    }


}
