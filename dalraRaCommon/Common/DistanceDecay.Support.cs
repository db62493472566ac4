using System;
using System.IO;
using BAInterfaces;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public static partial class RMW
    {
        /// <summary>The text of the id in the owner's strings (the namespace of the owner's resources is its assembly's here).</summary>
        public static string GetStr(string id, object owner, string resourceNamespace)
        {
            return GetStr(id, owner);
        }
    }

    /// <summary>The numbers of the messages the tools report.</summary>
    public static partial class IMessageNo
    {
        public const int GP_INIT = 80005;
        public const int GP_FUNC_INVOCATION = 80022;
    }

    public partial interface IDesktopUtilities : dalraRa.BAInterfaces.IBADesktopUtilities { }

    public abstract partial class BaseGPFunction
    {
        /// <summary>Runs the tool as a step of another tool, with that tool's progressor and messages.</summary>
        public void ExecuteInternally(IArray paramvalues, ITrackCancel trackcancel, IGPEnvironmentManager envMgr, IGPMessages messages)
        {
            Execute(paramvalues, trackcancel, envMgr, messages);
        }

        public partial class GPParametersSupport
        {
            /// <summary>The value of the parameter at the index of the array; whether it is a multivalue.</summary>
            public IGPValue UnpackGPValue(IArray parameters, int index, out bool isMultivalue)
            {
                var value = m_gpUtilities.UnpackGPValue(parameters.get_Element(index));
                isMultivalue = value is IGPMultiValue;
                return value;
            }

            /// <summary>The distance units offered (no drive time).</summary>
            public IGPCodedValueDomain CreateMeasureUnitDomain()
            {
                return (IGPCodedValueDomain)UnitParam("units", "units", false).Domain;
            }
        }
    }
}

namespace dalraRa.BAInterfaces
{
    /// <summary>What the desktop application offers the tools that run others.</summary>
    public partial interface IBADesktopUtilities
    {
        void RefreshFolder(string folder);
        ITrackCancel CreateStepProgressor(object application, string message, int minRange, int maxRange);
    }
}

namespace BAInterfaces
{
    public partial interface IBATemporaryFolder
    {
        /// <summary>Deletes what the temporary folder holds.</summary>
        void Clear();
    }
}

namespace dalraRa.Common.DataAccess
{
    public partial class Project
    {
        void IBATemporaryFolder.Clear()
        {
            var folder = new DirectoryInfo(((IBATemporaryFolder)this).Path);
            if (!folder.Exists) return;
            foreach (var file in folder.GetFiles()) file.Delete();
            foreach (var dir in folder.GetDirectories()) dir.Delete(true);
        }
    }
}
