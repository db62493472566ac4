using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        /// <summary>The parameters of the report tools.</summary>
        public partial class GPParametersSupport
        {
            /// <summary>Adds each parameter of the array, in its order.</summary>
            public void AddRangeParameters(IArray parameters)
            {
                for (int i = 0; i < parameters.Count; i++)
                    AddParameter((IGPParameterEdit)parameters.get_Element(i));
            }

            /// <summary>An empty folder value takes the default folder; true when it had to.</summary>
            public bool TestDirectoryParam(string name, string defaultValue, bool isOutput)
            {
                if (!IsParameterEmpty(name) || string.IsNullOrEmpty(defaultValue)) return false;
                SetValueAsText(name, defaultValue);
                SetGoodParameter(name);
                return true;
            }
        }
    }
}
