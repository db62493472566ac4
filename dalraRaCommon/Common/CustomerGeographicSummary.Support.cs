using System;
using System.Linq;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Microsoft.Win32;

namespace BACommonInterfacesLib
{
    public partial interface IDSArrayProperties
    {
        /// <summary>The list at that position (in the order of the lists' names).</summary>
        IDSArrayProperty GetProperty(int index);
    }
}

namespace dalraRa.BAInterfaces
{
    public partial interface IReportMetadata
    {
        string FolderPath { get; }
    }
}

namespace dalraRa.Common
{
    public static partial class DatasetUtilities
    {
        private partial class Task
        {
            public IDSArrayProperty GetProperty(int index)
            {
                using (var k = Registry.CurrentUser.OpenSubKey(m_key + @"\Arrays"))
                {
                    var names = k == null ? new string[0] : k.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
                    // a task without lists has one empty list
                    return names.Length == 0 && index == 0 ? new ArrayProperty(m_key + @"\Arrays", new string[0]) : GetPropertyByName(names[index]);
                }
            }
        }
    }

    public static partial class Utilities
    {
        /// <summary>Limits the filter to the extent given (the analysis extent), when there is one.</summary>
        public static void ApplySAGeometryFilter(ISpatialFilter filter, IFeatureClass featureClass, IGeometry extent)
        {
            if (extent == null) return;
            filter.Geometry = extent;
            filter.GeometryField = featureClass.ShapeFieldName;
            filter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
        }
    }
}
