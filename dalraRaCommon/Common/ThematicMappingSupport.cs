/*
 * Thin adapters that let callers reach existing helpers through the signatures they use. Overloads
 * taking an application object ignore it and defer to the parameterless versions. A query filter
 * is narrowed to the analysis extent and then limited to chosen fields. A progressor step is
 * paired with a cancel check. Property page identifiers and geoprocessing parameter setters are
 * exposed in the same way.
 */
using System;
using System.IO;
using BAInterfaces;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public partial interface IDesktopUtilities
    {
        object GetMxDocumentProperty(object mxDocument, string propertyName);
    }

    public static partial class Utilities
    {
        /// <summary>
        /// The application argument is ignored, so the document always comes from the parameterless
        /// overload, as does the project at the line below.
        /// </summary>
        public static object GetMxDocumentObject(object application) { return GetMxDocumentObject(); }

        public static object GetBAExtension(object application) { return GetBAExtension(application as ESRI.ArcGIS.Framework.IApplication); }

        public static esriBA.Common.Interfaces.IBAProject GetActiveProject(object application) { return GetActiveProject(); }

        /// <summary>A filter of the features inside the map's analysis extent (all when none is set).</summary>
        public static IQueryFilter CreateSAGeometryFilter(IFeatureClass featureClass)
        {
            // The cast selects the IGPEnvironmentManager overload, because a bare null would be
            // ambiguous with the string[] overload.
            return CreateSAGeometryFilter(featureClass, (IGPEnvironmentManager)null);
        }

        /// <summary>The same, reading only the given fields and the shape.</summary>
        public static IQueryFilter CreateSAGeometryFilter(IFeatureClass featureClass, string[] subFields)
        {
            var filter = CreateSAGeometryFilter(featureClass);
            // The shape field leads the list, so shape "Shape" with subFields {"POP","HH"} gives
            // "Shape,POP,HH".
            filter.SubFields = featureClass.ShapeFieldName + "," + string.Join(",", subFields);
            return filter;
        }
    }

    public static partial class ProgressorUtilities
    {
        public static void SetProgressorLabel(ITrackCancel trackCancel, string label) { SetMessage(trackCancel, label); }

        /// <summary>One step; throws CancelException when the user cancelled the run.</summary>
        public static void DoStepWithCheckCancel(ITrackCancel trackCancel)
        {
            // The step is counted before the cancel check, so a cancelled run still advances the
            // progressor once before the exception.
            DoStep(trackCancel);
            TrackCancel(trackCancel);
        }
    }

    public static partial class RendererUtilities
    {
        /// <summary>The host's renderer property pages a layer opens with.</summary>
        public static readonly UID s_graduatedColorPropertyPageClassUID = new UIDClass { Value = "esriCartoUI.GraduatedColorPropertyPage" };
        public static readonly UID s_graduatedSymbolPropertyPageClassUID = new UIDClass { Value = "esriCartoUI.GraduatedSymbolPropertyPage" };
        public static readonly UID s_uniqueValuePropertyPageClassUID = new UIDClass { Value = "esriCartoUI.UniqueValuePropertyPage" };
        public static readonly UID s_multiDotDensityPropertyPageClassUID = new UIDClass { Value = "esriCartoUI.MultiDotDensityPropertyPage" };
    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>The parameter's value becomes the layer.</summary>
        public static void SetFeatureLayer(IFeatureLayer layer, IGPParameter parameter)
        {
            ((IGPParameterEdit)parameter).Value = new GPUtilitiesClass().MakeGPValueFromObject(layer);
        }
    }

    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            /// <summary>
            /// The field name is stored as the parameter's text value.
            /// </summary>
            public void SetFieldValue(string name, string fieldName) { SetValueAsText(name, fieldName); }
        }
    }
}
