using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            /// <summary>A field named in a value table parameter must be a numeric field of the table; a bad one marks the parameter.</summary>
            public void TestFieldGPValue(IGPValue field, string name, ref bool badParameters, IDETable table, bool tableHasError)
            {
                var text = field == null ? "" : field.GetAsText();
                if (tableHasError || table == null || text.Length == 0) return;
                int i = table.Fields.FindField(text);
                if (i < 0)
                {
                    SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(GPParametersSupport)), text));
                    badParameters = true;
                    return;
                }
                switch (table.Fields.get_Field(i).Type)
                {
                    case esriFieldType.esriFieldTypeSmallInteger:
                    case esriFieldType.esriFieldTypeInteger:
                    case esriFieldType.esriFieldTypeSingle:
                    case esriFieldType.esriFieldTypeDouble:
                        return;
                }
                SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_NUMERIC", typeof(GPParametersSupport)), text));
                badParameters = true;
            }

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
