using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public partial class BAException
    {
        /// <summary>The code of the error's text: a tool error's code, a user-info error's ID, else 0.</summary>
        public int ID
        {
            get
            {
                var gp = this as BAGPException;
                if (gp != null) return gp.ErrorCode;
                var info = this as BAUserInfoException;
                return info != null ? info.ID : 0;
            }
        }
    }

    public static partial class IOUtilities
    {
        public static string GetFileName(string path)
        {
            return Path.GetFileName((path ?? "").TrimEnd('/', '\\'));
        }
    }

    public static partial class Utilities
    {
        public static IActiveView GetDocumentActiveView(object mxDocument)
        {
            var doc = mxDocument as ESRI.ArcGIS.ArcMapUI.IMxDocument;
            return doc == null ? null : doc.ActiveView;
        }

        /// <summary>The map of the default map document: none is installed.</summary>
        public static IMap GetMapFromDefaultMXD()
        {
            return null;
        }
    }

    public partial class MetadataValues
    {
        public enum LayerTypes
        {
            None = 0,
            Group_Polygon,
            ToolOutput,
        }

        public LayerTypes LayerType { get; set; }
    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>Parses the output as the form with ref values does (envMgr: the environment manager).</summary>
        public static void ParseOutputDEFeatureClass(IGPValue value, object envMgr,
            out DBUtilities.WorkspaceType wsType, out string workspacePath, out string fcName, out string layerPath)
        {
            wsType = DBUtilities.WorkspaceType.NONE;
            workspacePath = fcName = layerPath = "";
            ParseOutputDEFeatureClass(value, envMgr as IGPEnvironmentManager, ref wsType, ref workspacePath, ref fcName, ref layerPath);
        }
    }

    public abstract partial class BaseGPFunction
    {
        /// <summary>The field map under the name the tools reach through the base class.</summary>
        public partial class FieldMapUtils : dalraRa.Common.FieldMapUtils { }

    }

    /// <summary>The checks of the parameters in the form that reports a bad value through an out value.</summary>
    public static partial class GPParametersSupportOutChecks
    {
        public static void TestGeometryType(this BaseGPFunction.GPParametersSupport support, string name, esriGeometryType[] types, out bool badParameters)
        {
            badParameters = false;
            support.TestGeometryType(name, types, ref badParameters);
        }

        public static void TestUseSelectedOnlyParameter(this BaseGPFunction.GPParametersSupport support, string name, bool updateValues, out bool badParameters)
        {
            badParameters = false;
            support.TestUseSelectedOnlyParameter(name, updateValues, ref badParameters);
        }
    }

    /// <summary>
    /// Writes a picture of a map view: the map is drawn by the desktop application, so with none (no screen
    /// display) the picture is a blank one of the pixel size asked.
    /// </summary>
    public partial class ImageCreator
    {
        private readonly IActiveView m_view;
        private readonly int m_resolution;

        public ImageCreator(IActiveView view) : this(view, 96) { }

        public ImageCreator(IActiveView view, int resolution)
        {
            m_view = view;
            m_resolution = resolution;
        }

        public void CreateImage(string path, IEnvelope extent, tagRECT pixelBounds)
        {
            int width = Math.Max(1, pixelBounds.right - pixelBounds.left), height = Math.Max(1, pixelBounds.bottom - pixelBounds.top);
            using (var bitmap = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
                bitmap.Save(path, ImageFormat.Jpeg);
            }
        }
    }
}
