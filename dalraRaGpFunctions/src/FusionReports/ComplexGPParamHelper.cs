/*
 * Exposes a typed report parameter as a string geoprocessing parameter whose drop-down lists the
 * text forms of the sample values. It converts between T and text with the two supplied functions.
 * UpdateFromGPParameter parses the current text back into the parameter. On an update pass, a
 * not-yet-validated entry is rewritten as format(parse(text)), so input is normalized to the
 * formatter's form before the parameter is marked good.
 */
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using static dalraRa.Common.BaseGPFunction;
using dalraRa.ReportTemplates;
using System;

namespace dalraRa.GpFunctions.FusionReports
{
    class ComplexGPParamHelper<T>
    {
        Parameter<T> parameter;
        Func<T, string> toString;
        Func<string, T> fromString;
        T[] samples;

        public ComplexGPParamHelper(Parameter<T> parameter, Func<T, string> toString, Func<string, T> fromString, T[] samples)
        {
            this.parameter = parameter;
            this.toString = toString;
            this.fromString = fromString;
            this.samples = samples;
        }

        public IGPParameterEdit ToGPParameter(GPParametersSupport paramsSupport)
        {
            var domain = new GPCodedValueDomain();
            foreach (var sample in samples)
                AddSampleValue(domain, sample);

            return paramsSupport.CreateInputStringParam(parameter.Name, parameter.Alias,
                domain, toString(parameter.Value));
        }

        void AddSampleValue(IGPCodedValueDomain domain, T sample)
        {
            var sampleString = toString(sample);
            domain.AddStringCode(sampleString, sampleString);
        }

        public void UpdateFromGPParameter(GPParametersSupport paramsSupport)
        {
            var value = paramsSupport.GetGPValueAsText(parameter.Name);
            parameter.Value = fromString(value);
        }

        public void ValidateGPParameter(GPParametersSupport paramsSupport, bool update)
        {
            // Hidden parameters are neither normalized nor marked good.
            if (parameter.Visibility == ParameterVisibility.Hidden)
                return;

            var name = parameter.Name;
            if (update)
            {
                var gpParam = paramsSupport.Name2Parameter(name);
                if (!gpParam.HasBeenValidated)
                {
                    var valueString = paramsSupport.GetGPValueAsText(name);
                    // The round trip throws if fromString cannot parse the entered text.
                    paramsSupport.SetValueAsText(name, toString(fromString(valueString)));
                }
            }
            paramsSupport.SetGoodParameter(name);
        }
    }
}
