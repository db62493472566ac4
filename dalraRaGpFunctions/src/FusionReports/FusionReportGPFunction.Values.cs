/*
 * Copies the tool's value for one report template parameter into that parameter, with the
 * conversion chosen by the parameter's kind. Locator filter parameters are handed to their
 * helpers, and booleans are read directly. All other kinds are read as text and then parsed as an
 * enum, split into a string array, or converted to the parameter's type.
 */
using System;
using System.Globalization;
using System.Linq;
using dalraRa.ReportTemplates;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.GpFunctions.FusionReports
{
	public partial class FusionReportGPFunction
	{
		/// <summary>
		/// Reads the tool's value of a template parameter back into it, the inverse of
		/// ToGpParameter.
		/// </summary>
		void FromGpParameter(Parameter param)
		{
			if (param is LocatorStoresFilterParameter)
			{
				GetLocatorStoresHelper(param as LocatorStoresFilterParameter).UpdateFromGPParameter(m_paramsSupport);
				return;
			}
			if (param is LocatorPointsFilterParameter)
			{
				GetLocatorPointsHelper(param as LocatorPointsFilterParameter).UpdateFromGPParameter(m_paramsSupport);
				return;
			}
			if (param is BoolParameter || param is UseSelectedParameter)
			{
				param.Value = m_paramsSupport.GetBoolValue(param.Name);
				return;
			}

			// Only the kinds that follow need the text, so it is read once here. Enum text is
			// matched case-sensitively against member names.
			var text = m_paramsSupport.GetGPValueAsText(param.Name);
			if (param is IEnumParameter)
			{
				param.Value = Enum.Parse(param.Type, text);
				return;
			}
			if (param.Type == typeof(string[]))
			{
				// A value that is not a multivalue becomes a one-element array of its text, so "A"
				// gives { "A" }. A multivalue gives each item's text in order.
				var multi = m_paramsSupport.UnpackGPValue(param.Name) as IGPMultiValue;
				param.Value = multi == null
					? new[] { text }
					: Enumerable.Range(0, multi.Count).Select(i => multi.get_Value(i).GetAsText()).ToArray();
				return;
			}
			// The invariant culture makes text such as "1.5" convert the same way whatever the
			// machine's locale.
			param.Value = Convert.ChangeType(text, param.Type, CultureInfo.InvariantCulture);
		}
	}
}
