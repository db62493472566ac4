using System;
using System.IO;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public static partial class GPFunctionUtilities
    {
        /// <summary>
        /// Splits an output feature class path into its workspace (a folder of shapefiles or a
        /// geodatabase), the feature class name and the path of its layer file: beside a shapefile,
        /// or in a folder named after a geodatabase feature class beside its geodatabase. False when
        /// there is no path.
        /// </summary>
        public static bool ParseOutputDEFeatureClass(IGPValue value, IGPEnvironmentManager envMgr,
            ref DBUtilities.WorkspaceType wsType, ref string workspacePath, ref string fcName, ref string layerPath)
        {
            var path = (value == null ? "" : value.GetAsText()).Replace('\\', '/');
            if (path.Length == 0) return false;
            if (!Path.IsPathRooted(path)) path = Path.Combine(OutputWorkspace(envMgr), path);
            workspacePath = Path.GetDirectoryName(path);
            bool gdb = workspacePath.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase);
            wsType = gdb ? DBUtilities.WorkspaceType.FileGDB : DBUtilities.WorkspaceType.Shapefile;
            fcName = gdb ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
            layerPath = gdb
                ? Path.Combine(Path.GetDirectoryName(workspacePath), fcName, fcName + ".lyr")
                : Path.ChangeExtension(path, ".lyr");
            return true;
        }

        /// <summary>The folder outputs go to: the "workspace" environment, else the current folder.</summary>
        public static string OutputWorkspace(IGPEnvironmentManager envMgr)
        {
            if (envMgr != null)
            {
                try
                {
                    var env = envMgr.FindEnvironment("workspace");
                    if (env.Value != null && !env.Value.IsEmpty()) return env.Value.GetAsText().Replace('\\', '/');
                }
                catch (System.Runtime.InteropServices.COMException) { }
            }
            return Directory.GetCurrentDirectory();
        }

        public static void AddError(IGPMessages messages, int code, Exception ex)
        {
            if (messages == null) return;
            var text = MessageManager.GetMessage(code);
            if (ex is BAGPException) text = ex.Message + (ex.InnerException == null || ex.Message.Contains(ex.InnerException.Message) ? "" : " " + ex.InnerException.Message);
            else if (ex != null && ex.Message != text) text += " " + ex.Message;
            messages.AddError(code, text);
        }

        /// <summary>Stops the caller with the first error the messages hold (a child tool's error).</summary>
        public static void CheckMessages(IGPMessages messages)
        {
            if (messages == null || messages.MaxSeverity != esriGPMessageSeverity.esriGPMessageSeverityError) return;
            for (int i = 0; ; i++)
                if (messages.GetMessage(i).IsError() || messages.GetMessage(i).IsAbort())
                    throw new BAGPException(messages.GetMessage(i).Description, messages.GetMessage(i).ErrorCode);
        }
    }
}
