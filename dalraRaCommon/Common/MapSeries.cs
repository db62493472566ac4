using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            public void AddParameter(IGPParameterEdit param, string dependency1, string dependency2, string dependency3)
            {
                AddParameter(param, new[] { dependency1, dependency2, dependency3 });
            }

            /// <summary>Marks the parameter at the index bad with the message of the code.</summary>
            public void SetBadParameter(int messageCode, int index, IGPMessages messages)
            {
                if (index >= 0 && index < messages.Count) messages.ReplaceError(index, messageCode, MessageManager.GetMessage(messageCode));
            }

            /// <summary>A double parameter must hold a number.</summary>
            public void TestDoubleParameter(string name, ref bool badParameters)
            {
                var v = UnpackGPValue(name);
                double d;
                if (v == null || !(v is IGPDouble) && !double.TryParse(v.GetAsText(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    BadDomainMember(name);
                    badParameters = true;
                }
            }

            /// <summary>The layer the parameter depends on (its first dependency) and the fields its next dependencies name.</summary>
            public void EvaluateDependencies(IGPParameter param, out IFeatureClass featureClass, out IFeatureLayer featureLayer, out IField field, out IField otherField)
            {
                featureClass = null; featureLayer = null; field = null; otherField = null;
                var deps = param == null ? null : param.Dependencies;
                if (deps == null || deps.Count == 0) return;
                var layerValue = UnpackGPValue(deps.get_Element(0) as string);
                featureLayer = layerValue == null || layerValue.IsEmpty() ? null : new ESRI.ArcGIS.Geoprocessing.GPUtilitiesClass().DecodeFeatureLayer(layerValue);
                IFeatureClass fc = featureLayer == null ? null : featureLayer.FeatureClass;
                featureClass = fc;
                if (fc == null) return;
                Func<int, IField> fieldOf = i =>
                {
                    if (deps.Count <= i) return null;
                    var v = UnpackGPValue(deps.get_Element(i) as string);
                    int index = v == null || v.IsEmpty() ? -1 : fc.FindField(v.GetAsText());
                    return index < 0 ? null : fc.Fields.get_Field(index);
                };
                field = fieldOf(1);
                otherField = fieldOf(2);
            }
        }
    }

    public static partial class Utilities
    {
        /// <summary>Makes the view the document's active view. The host's document (a stand-in) shows one view, its focus map, which stays active.</summary>
        public static void SetDocumentActiveView(object mxDocument, IActiveView activeView)
        {
        }

        public static IMap GetDocumentFocusMap(object mxDocument)
        {
            var doc = mxDocument as ESRI.ArcGIS.ArcMapUI.IMxDocument;
            return doc == null ? null : doc.FocusMap;
        }
    }

    public static partial class IOUtilities
    {
        /// <summary>The name with each character a file name cannot hold replaced.</summary>
        public static string FixFileName(string name, char replacement)
        {
            var bad = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string((name ?? "").Select(c => bad.Contains(c) ? replacement : c).ToArray());
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    public static partial class ReportFrameworkUtilities
    {
        /// <summary>The resolution (dpi) last used for exporting pictures in the format; 96 at first.</summary>
        public static double GetFormatResolution(string format)
        {
            double value;
            object stored = dalraRa.Common.BARegistryUtilities.GetGlobalProperty("ExportResolution" + format);
            return stored != null && double.TryParse(stored.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0 ? value : 96;
        }

        /// <summary>Keeps the resolution (dpi) used for exporting pictures in the format.</summary>
        public static void SetFormatResolution(string format, double resolution)
        {
            dalraRa.Common.BARegistryUtilities.SetGlobalProperty("ExportResolution" + format, resolution.ToString(CultureInfo.InvariantCulture));
        }
    }
}

namespace dalraRa.BACommon
{
    public partial class Win32 : global::BACommon.Win32
    {
        /// <summary>The screen's resolution (dots per inch).</summary>
        public static double ScreenResolution { get { return dalraRa.Common.Win32.ScreenResolution; } }
    }
}

namespace BACommon
{
    /// <summary>The display settings of the screen, as the system's DEVMODE holds them.</summary>
    public partial class Win32
    {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public struct DEVMODE
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        }

        /// <summary>The current settings (mode -1) of the primary screen: its size in pixels; 0 when there is no screen.</summary>
        public static int EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode)
        {
            System.Windows.Forms.Screen screen;
            try { screen = System.Windows.Forms.Screen.PrimaryScreen; }
            catch (System.Exception) { screen = null; } // no display: the screens cannot be read
            if (modeNum != -1 || screen == null) return 0;
            devMode.dmPelsWidth = screen.Bounds.Width;
            devMode.dmPelsHeight = screen.Bounds.Height;
            return 1;
        }
    }
}
