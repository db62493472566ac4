using System;
using System.IO;
using System.Linq;
using BACommonInterfacesLib;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Location;

namespace dalraRa.BAInterfaces
{
    /// <summary>The property set under the name files in the dalraRa namespaces reach.</summary>
    public partial interface IBA9PropertySet : global::BAInterfaces.IBA9PropertySet
    {
    }
}

namespace esriBA.Common.Interfaces
{
    public partial interface IBA9PropertySet : dalraRa.BAInterfaces.IBA9PropertySet
    {
    }
}

namespace BACommonInterfacesLib
{
    /// <summary>What a profile from a segment-coded table is made of.</summary>
    public partial interface ISegProfileFromTableParameters
    {
        ITable Table { get; set; }
        string IDField { get; set; }
        string VolumeField { get; set; }
        string CountField { get; set; }
        IDSTask SegTask { get; set; }
    }
}

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Checks a segment-coded table against its segmentation: the table has the segment-code field (and the
    /// volume and count fields named) and some row has a code of a segment of the task.
    /// </summary>
    public partial class SegProfileFromTableClass : IBABusinessObject, ISegProfileFromTableParameters
    {
        public ITable Table { get; set; }
        public string IDField { get; set; }
        public string VolumeField { get; set; }
        public string CountField { get; set; }
        public IDSTask SegTask { get; set; }

        public void Start(ITrackCancel trackCancel)
        {
            foreach (var name in new[] { IDField, VolumeField, CountField }.Where(n => !string.IsNullOrEmpty(n)))
                if (Table.FindField(name) < 0) throw new dalraRa.Common.BAException("Field not found: " + name);
            var codes = new dalraRa.Common.SegmentationTask(SegTask).GetClusters();
            int idx = Table.FindField(IDField);
            var cursor = Table.Search(new QueryFilterClass(), true);
            IRow row;
            while ((row = cursor.NextRow()) != null)
                if (codes.Contains(Convert.ToString(row.get_Value(idx)).TrimStart('0'))) return;
            throw new dalraRa.Common.BAGPUserInfoException(80225);
        }
    }
}

namespace dalraRa.Common
{
    public static partial class Utilities
    {
        /// <summary>The value of a parameter (or the value itself).</summary>
        public static IGPValue UnwrapGPValue(object value)
        {
            return new ESRI.ArcGIS.Geoprocessing.GPUtilitiesClass().UnpackGPValue(value);
        }
    }

    public static partial class ProgressorUtilities
    {
        /// <summary>Sets the progressor at the share (0 to 1) of its range.</summary>
        public static void SetRelativePosition(ITrackCancel trackCancel, double share)
        {
            var p = trackCancel == null ? null : trackCancel.Progressor as IStepProgressor;
            if (p != null) p.Position = p.MinRange + (int)((p.MaxRange - p.MinRange) * share);
        }
    }

    public static partial class Logger
    {
        public static bool IsCategoryEnabled(string category)
        {
            return s_switch.Level >= System.Diagnostics.TraceLevel.Verbose;
        }

        public static void Trace(string message, string category)
        {
            Trace(message, category, System.Diagnostics.TraceLevel.Verbose);
        }
    }

    public partial class BAGPUserInfoException
    {
        public BAGPUserInfoException(int errorCode, Exception inner, params object[] args) : base(errorCode, inner) { }
    }

    public static partial class LocatorUtilities
    {
        /// <summary>
        /// The locator segmentation profiles geocode with: the ZIP+4 segment coder (its data is not installed, so
        /// none) or the product's default locator.
        /// </summary>
        public static ILocator GetSegmentationLocator(bool zip4)
        {
            if (zip4) return null;
            var manager = (BALocatorManager)GetBALocatorManager();
            return manager.GetLocatorFromString(manager.GetDefaultLocatorPath());
        }
    }

    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
        }
    }
}

namespace dalraRa.Common
{
    public static partial class DBUtilities
    {
        /// <summary>Deletes the dataset; nothing for none.</summary>
        public static void DeleteDataset(IDataset dataset)
        {
            if (dataset != null) DeleteDataset(dataset.Workspace, dataset.Name);
        }
    }
}
