using System.Collections;
using System.Drawing;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;

namespace dalraRa.Common
{
    public static partial class Utilities
    {
        /// <summary>The page layout of a map document.</summary>
        public static IPageLayout GetDocumentPageLayout(object mxDocument)
        {
            return ((IMxDocument)mxDocument).PageLayout;
        }
    }

    public static partial class Win32
    {
        /// <summary>The screen's resolution (dots per inch).</summary>
        public static double ScreenResolution
        {
            get { using (var bitmap = new Bitmap(1, 1)) using (var g = Graphics.FromImage(bitmap)) return g.DpiX; }
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    public static partial class ReportFrameworkUtilities
    {
        /// <summary>
        /// Sets the resampling of the view's raster layers and gives what they had. The maps of the
        /// stand-in hold feature layers only, which do not resample: nothing is kept.
        /// </summary>
        public static Hashtable SetResampleRatio(IActiveView activeView, int ratio)
        {
            return new Hashtable();
        }

        /// <summary>Puts back the resampling kept by SetResampleRatio.</summary>
        public static void SetResampleRatio(Hashtable state)
        {
        }
    }
}
