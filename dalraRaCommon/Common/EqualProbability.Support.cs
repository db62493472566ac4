using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            public void SetWarningParameter(string name, int messageCode, params object[] args)
            {
                int i = Name2Index(name);
                if (i >= 0 && i < m_paramMessages.Count) m_paramMessages.ReplaceWarning(i, MessageManager.FormatMessage(messageCode, args));
            }
        }
    }

    public static partial class MsgUtilities
    {
        /// <summary>
        /// A question for the user (1 is yes). With no desktop application to ask, the question goes to the console
        /// and the answer is yes: the run goes on, as its warnings say.
        /// </summary>
        public static int ShowMessage(string message, int buttons)
        {
            Console.WriteLine(message);
            return 1;
        }
    }
}
