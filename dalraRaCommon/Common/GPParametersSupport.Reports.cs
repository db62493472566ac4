using ESRI.ArcGIS.Geodatabase;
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

            public IGPParameterEdit CreateInputParam(string name, string displayName, IGPDataType dataType)
            {
                return CreateInputParam(name, displayName, dataType, "");
            }

            /// <summary>An input parameter whose values must lie in the range.</summary>
            public IGPParameterEdit CreateInputParam(string name, string displayName, IGPDataType dataType, IRangeDomain domain)
            {
                var p = CreateInputParam(name, displayName, dataType, "");
                p.Domain = (IGPDomain)domain;
                return p;
            }

            public IGPParameterEdit CreateInputStringParam(string name, string displayName)
            {
                return CreateInputStringParam(name, displayName, "");
            }

            /// <summary>A bad or empty value of a parameter with a list of values takes the first value of the list.</summary>
            public void CreateParamValueFromDomainIfParamIsBad(string name)
            {
                var p = Name2Parameter(name) as IGPParameterEdit;
                var domain = p == null ? null : p.Domain as IGPCodedValueDomain;
                if (domain == null || domain.CodeCount == 0 || !(IsParameterBad(name) || IsParameterEmpty(name))) return;
                SetValueAsText(name, domain.get_Value(0).GetAsText());
                SetGoodParameter(name);
            }
        }
    }
}
