using System;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    /// <summary>The codes of the messages a tool gives about its arguments and its start.</summary>
    public enum GPMessageDescriptionCode
    {
        ErrorInArguments = 80001,
        ErrorInitializingFunction = 80004,
    }

    public static class StringResourceExtensions
    {
        /// <summary>The text of a string resource id in the owner's assembly (the owner or its type).</summary>
        public static string GetStr(this string id, object owner)
        {
            return RMW.GetStr(id, owner);
        }
    }

    public static partial class Utilities
    {
        /// <summary>The desktop application the product runs in; null when no application hosts the tool.</summary>
        public static ESRI.ArcGIS.Framework.IApplication GetApplicationObject()
        {
            return BAExtension.Instance.Application;
        }

        public static IActiveView GetDocumentActiveView()
        {
            var doc = GetApplicationObject() == null ? null : GetApplicationObject().Document as IMxDocument;
            return doc == null ? null : doc.ActiveView;
        }

        public static IMap GetDocumentFocusMap()
        {
            var doc = GetApplicationObject() == null ? null : GetApplicationObject().Document as IMxDocument;
            return doc == null ? null : doc.FocusMap;
        }

        /// <summary>The first layer of the map (in group layers too) with the name; null when none.</summary>
        public static ILayer FindLayerInMapByName(string name, IMap map)
        {
            if (map == null || string.IsNullOrEmpty(name)) return null;
            var layers = map.get_Layers(null, true);
            for (var layer = layers.Next(); layer != null; layer = layers.Next())
                if (layer.Name == name) return layer;
            return null;
        }

        /// <summary>The analysis extent the product's extension holds (a copy when asked); null when none is set.</summary>
        public static IGeometry GetAnalysisExtentFromBAExtension(bool copy)
        {
            var extent = BAExtension.Instance.AnalysisExtent;
            return extent == null || !copy ? extent : (IGeometry)((IClone)extent).Clone();
        }
    }

    public partial class BAExtension : dalraRa.BAInterfaces.IBAExtension
    {
        /// <summary>The analysis extent set in the desktop application.</summary>
        public IGeometry AnalysisExtent { get; set; }

        /// <summary>The analysis extent in the spatial reference; null when none is set.</summary>
        public IGeometry GetAnalysisExtent(ISpatialReference spatialReference)
        {
            if (AnalysisExtent == null) return null;
            var extent = (IGeometry)((IClone)AnalysisExtent).Clone();
            if (spatialReference != null && extent.SpatialReference != null) extent.Project(spatialReference);
            return extent;
        }
    }
}

namespace dalraRa.BAInterfaces
{
    /// <summary>The product's extension under the name files in the dalraRa namespaces reach.</summary>
    public partial interface IBAExtension : global::BAInterfaces.IBAExtension
    {
        IGeometry GetAnalysisExtent(ISpatialReference spatialReference);
    }
}
