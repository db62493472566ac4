using System;
using System.Collections;
using System.Globalization;
using System.IO;
using BACommonInterfacesLib;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace ESRI.ArcGIS.Geoprocessing
{
    /// <summary>The result of a tool run by a geoprocessor: its messages.</summary>
    public partial interface IGeoProcessorResult
    {
        IGPMessages GetResultMessages();
    }
}

namespace dalraRa.BAInterfaces
{
    /// <summary>The property set under the name the files in the dalraRa namespaces reach.</summary>
    public partial interface IBA9PropertySet : global::BAInterfaces.IBA9PropertySet { }

    public partial interface IBA9PropertySet1 : IBA9PropertySet { }
}

namespace dalraRa.Common
{
    public partial class BAGPException
    {
        /// <summary>An error with its own text.</summary>
        public BAGPException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>A value shown in a list, by its ID and name.</summary>
    public partial class ListItem
    {
        public string ID { get { return Convert.ToString(Value, CultureInfo.InvariantCulture); } }
    }

    /// <summary>The messages of a tool, as a tool hands them to its helpers.</summary>
    public partial interface IGPMessageManager
    {
        void AddMessage2Args(esriGPMessageType type, int code, object arg1, object arg2, IGPMessages messages);
    }

    public partial class MessageManager : IGPMessageManager
    {
        void IGPMessageManager.AddMessage2Args(esriGPMessageType type, int code, object arg1, object arg2, IGPMessages messages)
        {
            AddMessage2Args(type, code, arg1, arg2, messages);
        }

        /// <summary>Adds the message of the code, as the tool's message manager (BaseGPFunction.MessageManager).</summary>
        public void AddMessage(esriGPMessageType type, int code, IGPMessages messages, bool ofTool = true)
        {
            MessageManager.AddMessage(type, code, messages);
        }
    }

    public abstract partial class BaseGPFunction
    {
        private static readonly MessageManager s_messageManager = new MessageManager();
        protected MessageManager MessageManager { get { return s_messageManager; } }

        public partial class GPParametersSupport
        {
            public void SetBoolValue(string name, bool value)
            {
                SetValueAsText(name, value ? "true" : "false");
            }

            public void SetStringValue(string name, string value)
            {
                SetValueAsText(name, value ?? "");
            }

            /// <summary>The units of drive times: "Minutes" and the distance units, or the distance units only.</summary>
            public IGPCodedValueDomain CreateDriveTimeMeasureUnitDomain(bool distanceOnly)
            {
                return (IGPCodedValueDomain)UnitParam("units", "units", !distanceOnly).Domain;
            }
        }
    }

    public static partial class RMW
    {
        /// <summary>A string of the product's own resources.</summary>
        public static string GetStr(string id)
        {
            return GetStr(id, typeof(RMW));
        }
    }

    public static partial class ProgressorUtilities
    {
        public static void CheckCancel(ITrackCancel trackCancel)
        {
            TrackCancel(trackCancel);
        }
    }

    public static partial class DBUtilities
    {
        /// <summary>Whether a feature class made in the workspace is given an object ID field by its maker: a shapefile folder makes its own.</summary>
        public static bool OIDFieldRequired(IWorkspace workspace)
        {
            return false;
        }
    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>Throws the first error of a tool run by a geoprocessor.</summary>
        public static void CheckResultMessages(IGeoProcessorResult result)
        {
            var messages = result == null ? null : result.GetResultMessages();
            if (messages == null) return;
            for (int i = 0; i < messages.Count; i++)
                if (messages.GetMessage(i).Type == esriGPMessageType.esriGPMessageTypeError)
                    throw new BAGPException(messages.GetMessage(i).ErrorCode, new BAException(messages.GetMessage(i).Description));
        }
    }

    public static partial class BAPropertiesUtilities
    {
        /// <summary>How far a store may be from the streets to be reached (global properties SnapToleranceMin/Max/Units).</summary>
        public static void GetSnapToleranceProperties(out double snapTolerance, out double maxSnapTolerance, out ESRI.ArcGIS.esriSystem.esriUnits units)
        {
            var p = GetBAGlobalProperties();
            double v;
            snapTolerance = double.TryParse(p.GetProperty("SnapToleranceMin") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
            maxSnapTolerance = double.TryParse(p.GetProperty("SnapToleranceMax") as string, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 6;
            int u;
            units = int.TryParse(p.GetProperty("SnapToleranceUnits") as string, out u) ? (ESRI.ArcGIS.esriSystem.esriUnits)u : ESRI.ArcGIS.esriSystem.esriUnits.esriUnknownUnits;
        }
    }

    public static partial class Utilities
    {
        /// <summary>The drive time unit of "Minutes" (drive time unit codes from 13 on are times).</summary>
        public const int DriveTimeMinutes = 15;

        /// <summary>Sizes above these ask for a warning: minutes, and metres of a drive distance.</summary>
        public const double MaxWarningDriveTimeRadius = 120;
        public const double MaxWarningDriveDistanceRadius = 160934.4;

        /// <summary>The time units drive times offer (ID: drive time unit code).</summary>
        public static readonly ListItem[] DRIVE_TIME_UNITS_TIME_ONLY = { new ListItem("Minutes", "Minutes") };

        /// <summary>The drive time unit of a measure unit: "Minutes" (no linear unit) is 15, a distance keeps its esriUnits code.</summary>
        public static int GetDriveTimeUnits(int measureUnit)
        {
            return measureUnit == (int)ESRI.ArcGIS.esriSystem.esriUnits.esriUnknownUnits ? DriveTimeMinutes : measureUnit;
        }

        /// <summary>Whether the data set names a street network that opens.</summary>
        public static bool StreetMapDataIsAvailable()
        {
            return NWDataset.Instance().NetworkDataset != null;
        }

        /// <summary>Whether the street network has a hierarchy drive times can follow.</summary>
        public static bool CanUseStreetsHierarchy()
        {
            var network = NWDataset.Instance().NetworkDataset;
            if (network == null) return false;
            for (int i = 0; i < network.AttributeCount; i++)
                if (network.get_Attribute(i).UsageType == esriNetworkAttributeUsageType.esriNAUTHierarchy) return true;
            return false;
        }

        /// <summary>Whether tools hand their run to the background process (the global property "BackgroundExecuting").</summary>
        public static bool IsEnabledBackgroundExecuting()
        {
            return string.Equals(BAPropertiesUtilities.GetBAGlobalProperties().GetProperty("BackgroundExecuting") as string, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The product's toolbox, which the background process loads.</summary>
        public static string BAToolboxPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Business Analyst Tools.tbx"); }
        }

        public static string GetTemporaryFolder()
        {
            return Path.GetTempPath();
        }

        /// <summary>The origin-destination solver of an installed plug-in; null when none is installed, and the embedded one is used.</summary>
        public static IExternalODMatrixSolver GetExternalODMatrixSolver()
        {
            return null;
        }
    }
}
