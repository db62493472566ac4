using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        private readonly List<object> m_managed = new List<object>();

        /// <summary>True when a wizard runs the tool (it then talks to the user itself).</summary>
        public bool InvokedFromWizard { get; set; }

        /// <summary>Keeps an object until the run's clean-up, which releases it.</summary>
        protected void ManageLifetime(object o)
        {
            if (o != null) m_managed.Add(o);
        }

        /// <summary>Releases what ManageLifetime kept.</summary>
        protected void ReleaseManaged()
        {
            foreach (var o in m_managed)
                if (Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
            m_managed.Clear();
        }

        /// <summary>Logs the error and reports it as the tool's error message.</summary>
        protected void LogException(Exception ex, IGPMessages messages)
        {
            Logger.Trace(ex.ToString(), "dalraRa.GpFunctions", System.Diagnostics.TraceLevel.Error);
            GPFunctionUtilities.AddError(messages, ex is BAGPException gp ? gp.ErrorCode : 80005, ex);
        }
    }
}
