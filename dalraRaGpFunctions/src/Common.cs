/*
 * Helpers for reading and toggling geoprocessing tool parameters. GPParamsHelper resolves a
 * parameter by name through GPParametersSupport.Name2Index, then reads it from either a supplied
 * value array or the support object's own Parameters. Typed getters pass through one validation
 * path that throws on a missing parameter, a null value or a wrong GP value type. ParamInfo
 * captures a parameter edit together with its name, display name and index, so callers can refer
 * to parameters without repeating strings.
 */
using System;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using static dalraRa.Common.BaseGPFunction;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;

namespace dalraRa.GpFunctions
{
    public class GPParamsHelper
    {
        IArray m_paramValues;
        GPParametersSupport m_paramSupport;

        /// <summary>
        /// Passing a value array lets the same helper read values given at execution time instead
        /// of the support object's current parameters.
        /// </summary>
        public GPParamsHelper(GPParametersSupport paramSupport, IArray paramValues = null)
        {
            m_paramSupport = paramSupport;
            m_paramValues = paramValues;
            if (m_paramValues == null) 
                m_paramValues = paramSupport.Parameters;
        }

        public IGPParameter this[string name]
        {
            get
            {
                // An unknown name or an index beyond the array gives null instead of throwing,
                // which lets the enable and disable methods skip names that are absent.
                int index = m_paramSupport.Name2Index(name);
                if (index < 0 || index >= m_paramValues.Count)
                    return null;
                return m_paramValues.Element[index] as IGPParameter;
            }
        }

        public IGPParameter this[ParamInfo paramInfo] { get { return this[paramInfo.Name]; }}

        public void SetEnabledState(bool bEnabled, params string[] paramNames)
        {
            foreach (string par in paramNames)
            {
                var param = this[par];
                // Missing parameters are silently skipped, so a misspelled name has no effect.
                if (param != null)
                    ((IGPParameterEdit)param).Enabled = bEnabled;
            }
        }

        public void Enable(params string[] paramNames)
        {
            SetEnabledState(true, paramNames);
        }

        public void Disable(params string[] paramNames)
        {
            SetEnabledState(false, paramNames);
        }


        public void SetEnabledState(bool bEnabled, params ParamInfo[] paramInfos)
        {
            // These overloads only map each ParamInfo to its Name, so lookup still goes by name
            // and the stored Index is not used.
            SetEnabledState(bEnabled, paramInfos.Select(pi => pi.Name).ToArray());
        }

        public void Enable(params ParamInfo[] paramInfos)
        {
            Enable(paramInfos.Select(pi => pi.Name).ToArray());
        }

        public void Disable(params ParamInfo[] paramInfos)
        {
            Disable(paramInfos.Select(pi => pi.Name).ToArray());
        }

        public string GetAsString(ParamInfo parInfo)
        {
            // Works for any value type because GetAsText is on IGPValue itself, unlike the typed
            // getters below.
            return this.GetValueWithChecks(parInfo).GetAsText();
        }

        public string GetString(ParamInfo parInfo)
        {
            return this.GetValueWithTypeCheck<IGPString>(parInfo).Value;
        }

        public bool GetBool(ParamInfo parInfo)
        {
            return this.GetValueWithTypeCheck<IGPBoolean>(parInfo).Value;
        }

        public int GetInteger(ParamInfo parInfo)
        {
            // IGPLong is tried first. A double value is then rounded by Convert.ToInt32 to the
            // nearest integer, with halves going to even, so 2.5 gives 2 and 3.5 gives 4. Doubles
            // beyond the Int32 range throw OverflowException.
            IGPLong gpLong;
            if (this.TryGetValueWithTypeCheck<IGPLong>(parInfo, out gpLong))
                return gpLong.Value;

            IGPDouble gpDouble;
            if (this.TryGetValueWithTypeCheck<IGPDouble>(parInfo, out gpDouble))
                return Convert.ToInt32(gpDouble.Value);

            throw new Exception("Parameter " + parInfo.Name + " is not numeric");
        }

        public double GetDouble(ParamInfo parInfo)
        {
            return this.GetValueWithTypeCheck<IGPDouble>(parInfo).Value;
        }

        public IFeatureClass GetFeatureClass(ParamInfo parInfo)
        {
            if (parInfo == null)
                throw new ArgumentNullException("parInfo");
            return GetFeatureClass(parInfo.Name);
        }

        public IFeatureClass GetFeatureClass(string parName)
        {
            if (parName == null)
                throw new ArgumentNullException("parName");
            // Feature classes are decoded by the support object from the parameter name, not from
            // this helper's value array.
            return m_paramSupport.DecodeFeatureClass(parName);
        }

        public IFeatureLayer GetFeatureLayer(ParamInfo parInfo)
        {
            if (parInfo == null)
                throw new ArgumentNullException("parInfo");

            var par = this[parInfo];
            return m_paramSupport.DecodeFeatureLayer(par.Value);
        }

        /// <summary>
        /// Shared by every typed getter: a null info gives ArgumentNullException, and an absent
        /// parameter or null value gives an Exception naming the parameter.
        /// </summary>
        private IGPValue GetValueWithChecks(ParamInfo parInfo)
        {
            if (parInfo == null)
                throw new ArgumentNullException("parInfo");

            var par = this[parInfo];
            if (par == null)
                throw new Exception("Parameter " + parInfo.Name + " is not found");

            if (par.Value == null)
                throw new Exception("Parameter " + parInfo.Name + " has null value");

            return par.Value;
        }

        private T GetValueWithTypeCheck<T>(ParamInfo parInfo) 
        {
            var value = this.GetValueWithChecks(parInfo);
            if (!(value is T))
                throw new Exception("Parameter " + parInfo.Name + " is not " + typeof(T).Name);

            return (T)value;
        }

        /// <summary>
        /// Unlike GetValueWithTypeCheck, a type mismatch returns false so callers can try another
        /// type, but a missing or null value still throws.
        /// </summary>
        private bool TryGetValueWithTypeCheck<T>(ParamInfo parInfo, out T result) where T : class
        {
            result = default(T);
            var value = this.GetValueWithChecks(parInfo);
            if (value is T)
            {
                result = (T)value;
                return true;
            }

            return false;
        }
    }

    public class ParamInfo 
    {
        public string Name { get; private set; }
        public string Title { get; private set; }
        /// <summary>
        /// Settable, unlike the other properties, so the position can be reassigned after
        /// construction.
        /// </summary>
        public int Index { get; set; }
        public IGPParameterEdit ParamEdit { get; private set;}
        public IGPParameter Param { get { return (IGPParameter)ParamEdit; } }
        
        public ParamInfo(IGPParameterEdit paramEdit, int index)
        {
            ParamEdit = paramEdit;
            Name = ((IGPParameter)paramEdit).Name;
            Title = ((IGPParameter)paramEdit).DisplayName;
            Index = index;
        }
    }

}
