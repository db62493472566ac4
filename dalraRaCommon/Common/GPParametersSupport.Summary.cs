/*
 * Adds a generic layer input parameter and a layer check that also returns the layer's feature
 * class. It also holds a message manager shared through static members, and a helper that writes
 * an error or warning into one slot of a parameter message list.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            /// <summary>An input layer (of any kind).</summary>
            public IGPParameterEdit CreateInputLayer(string name, string displayName)
            {
                // The empty default text gives the layer parameter an empty value.
                return CreateInputParam(name, displayName, new GPLayerTypeClass(), "");
            }

            /// <summary>The layer must be a business data layer; gives its feature class.</summary>
            public void TestInputBDSLayerParameter(string name, ref bool badParameters, bool updateValues, out IFeatureClass featureClass)
            {
                TestInputBDSLayerParameter(name, ref badParameters, true);
                // The feature class is decoded only when badParameters is still false after the
                // check; a flag already true on entry also gives null.
                featureClass = badParameters ? null : DecodeFeatureClass(name);
            }
        }
    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>
        /// One manager is created for the class and shared by every caller through the property and
        /// GetMessage.
        /// </summary>
        private static readonly MessageManager s_messages = new MessageManager();
        public static MessageManager MessageManager { get { return s_messages; } }

        public static string GetMessage(int code) { return MessageManager.GetMessage(code); }
    }

    public partial class MessageManager
    {
        /// <summary>Sets the message of the parameter at that index.</summary>
        public void SetMessageText(esriGPMessageType type, int code, string text, int index, IGPMessages paramMessages)
        {
            // Out-of-range indexes are ignored; message types other than error and warning change
            // nothing.
            if (index < 0 || index >= paramMessages.Count) return;
            if (type == esriGPMessageType.esriGPMessageTypeError) paramMessages.ReplaceError(index, code, text);
            else if (type == esriGPMessageType.esriGPMessageTypeWarning) paramMessages.ReplaceWarning(index, text);
        }
    }
}
