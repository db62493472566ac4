/*
 * Exposes one report definition as a geoprocessing tool: the constructor keeps a metadata header,
 * and Meta loads the full report metadata from that header's directory and file on first use.
 * ParameterInfo turns each non-hidden report parameter into a GP parameter and adds a folder
 * output parameter. Validate passes locator filter parameters to per-type helpers. ExecuteFunction
 * hands each visible parameter to FromGpParameter, then runs a FusionReportBuilder into the chosen
 * folder, and CleanUpFunction drops the loaded metadata so the next access reloads it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.ReportingRuntime;
using dalraRa.ReportTemplates;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesFile;
using System;
using System.Reflection;

namespace dalraRa.GpFunctions.FusionReports
{
	[Guid("866DD5F2-77A6-4759-9D34-2C6F068AA9F2")]
	[ProgId("dalraRa.GpFunctions.FusionReportGPFunction")]
	public partial class FusionReportGPFunction : BaseGPFunction
	{
		/// <summary>
		/// Name of the output folder parameter. ParameterInfo creates it under this name and
		/// ExecuteFunction reads the path back by the same name, so the two must match.
		/// </summary>
		public const string REPORT_DIR = "ReportFile";
		public const string REPORT_FOLDER_NAME = "FusionReports";
		public const string Category = "Fusion Reports";

		/// <summary>
		/// Filled lazily by Meta and reset by CleanUpFunction, so values written into it during one
		/// execution are not reused after cleanup.
		/// </summary>
		FusionReportMeta m_meta;
		FusionReportMetaHeader m_metaHeader;

		public FusionReportGPFunction (string gpName, FusionReportMetaHeader metaHeader)
		{
			m_metaHeader = metaHeader;
			m_name = gpName;
			m_category = FusionReportGPFunction.Category;
			m_displayName = metaHeader.Title;
			m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;
			m_metadataFile = "@"; // let GP framework to get the metadata from resource file
		}

		public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
		{
			get
			{
				// The support list is cleared before it is rebuilt, so reading this property more
				// than once does not add the same parameters again.
				m_paramsSupport.Clear();

				foreach (var par in Meta.Parameters)
				{
					// Hidden parameters get no GP counterpart. ExecuteFunction skips them as well,
					// so they keep the values from the metadata file.
					if (par.Visibility != ParameterVisibility.Hidden)
					{
						var gpPar = ToGpParameter(par);
						if (par.IsOptional)
						{
							gpPar.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
						}

						m_paramsSupport.AddParameter(gpPar);
					}
				}

				string workspaceDirectory = ReportFrameworkUtilities.GetDefaultReportPathWithReportName(REPORT_FOLDER_NAME);;

				// Output parameter
				var outParam = m_paramsSupport.CreateOutputParam(REPORT_DIR, Common.RMW.GetStr("IDS_REPORT_OUTPUT", this), new DEFolderTypeClass(), workspaceDirectory);
				// The output folder is added after every report parameter, so it is always the
				// last entry.
				m_paramsSupport.AddParameter(outParam);

				return m_paramsSupport.Parameters;
			}
		}

		public FusionReportMeta Meta
		{
			get
			{
				if (m_meta == null)
				{
					m_meta = FusionReportMeta.Deserialize(m_metaHeader.Directory, m_metaHeader.FileName, null);
				}
				return m_meta;
			}
		}

		public override IGPMessages Validate(ESRI.ArcGIS.esriSystem.IArray paramvalues, bool updateValues,
			ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
		{
			// validate GP parameters first
			base.Validate(paramvalues, updateValues, envMgr);

			// validate other parameters
			foreach (var par in Meta.Parameters)
			{
				// Every parameter is visited, but ValidateParameter acts only on the two locator
				// filter types and ignores all others.
				ValidateParameter(par, updateValues);
			}

			return m_paramsSupport.ParamMessages;
		}

		IGPParameterEdit ToDefaultGpParameter(Parameter param)
		{
			return m_paramsSupport.CreateInputStringParam(param.Name, param.Alias,
				Converter.ToString(param.Value, param.Type));
		}

		void ValidateParameter(Parameter param, bool updateValues)
		{
			if (param is LocatorStoresFilterParameter)
			{
				GetLocatorStoresHelper(param as LocatorStoresFilterParameter).ValidateGPParameter(m_paramsSupport, updateValues);
			}
			else if (param is LocatorPointsFilterParameter)
			{
				GetLocatorPointsHelper(param as LocatorPointsFilterParameter).ValidateGPParameter(m_paramsSupport, updateValues);
			}
		}

		/// <summary>
		/// The type checks run in order and the first match returns. Any parameter that matches
		/// none of them falls back to a plain string input holding its converted value.
		/// </summary>
		IGPParameterEdit ToGpParameter(Parameter param)
		{
			if (param is LocatorStoresFilterParameter)
			{
				return GetLocatorStoresHelper(param as LocatorStoresFilterParameter).ToGPParameter(m_paramsSupport);
			}

			if (param is LocatorPointsFilterParameter)
			{
				return GetLocatorPointsHelper(param as LocatorPointsFilterParameter).ToGPParameter(m_paramsSupport);
			}

			if (param is BoolParameter)
			{
				return m_paramsSupport.CreateInputBoolParam(param.Name, param.Alias, false);
			}

			if (param is IEnumParameter)
			{
				var enumDomain = new GPCodedValueDomainClass();
				// When a value exists, the Value property is looked up by the value's runtime type
				// so that the lookup selects the matching property. A lookup by name alone is used
				// only when the value is null.
				var type = (param.Value == null) ? null : ((object)param.Value).GetType();
				var property = (type != null)
					? param.GetType().GetProperty("Value", type)
					: param.GetType().GetProperty("Value");
				var propertyType = property.PropertyType;

				foreach (var val in Enum.GetValues(propertyType))
				{
					// Members for which EnumString returns null are left out of the domain. For
					// each kept member, the code stores the enum member name and pairs it with its
					// display string.
					string str = EnumString.GetString(val);
					if (str != null)
					{
						enumDomain.AddStringCode(Enum.GetName(propertyType, val), str);
					}
				}

				// The default is the member name of the current value, which matches the codes
				// stored in the domain above.
				return m_paramsSupport.CreateInputStringParam(param.Name, param.Alias, enumDomain,
					Enum.GetName(propertyType, (object)param.Value));
			}

			if (param is UseSelectedParameter)
			{
				return m_paramsSupport.CreateInputBoolParam(param.Name, param.Alias, false);
			}

			if (param is StringsParameter)
			{
				return m_paramsSupport.CreateInputMultiValueParam(param.Name, param.Alias, new GPStringTypeClass());
			}

			if (param is FieldsParameter)
			{
				var fp = param as FieldsParameter;
				// types
				var types = fp.Types;
				// esriGPParameterDataType
				var gpTypes = new List<esriFieldType>();
				// FieldTypes is tested as flags. Numeric adds four field types and String adds
				// one, so a parameter with both flags allows five types.
				if ((types & FieldTypes.Numeric) != 0)
				{
					gpTypes.Add(esriFieldType.esriFieldTypeInteger);
					gpTypes.Add(esriFieldType.esriFieldTypeSmallInteger);
					gpTypes.Add(esriFieldType.esriFieldTypeSingle);
					gpTypes.Add(esriFieldType.esriFieldTypeDouble);
				}

				if ((types & FieldTypes.String) != 0)
				{
					gpTypes.Add(esriFieldType.esriFieldTypeString);
				}

				// coded-domain
				if (fp.Count == 1)
				{
					// A Count of one gives a single field picker tied to the layer parameter. Any
					// other count builds a multi-value field list whose domain is limited to the
					// collected types and which depends on the same layer.
					return m_paramsSupport.CreateInputFieldParam(param.Name, param.Alias, fp.LayerParameter, null, gpTypes.ToArray());
				}

				var gpDomain = new GPFieldDomainClass();
				foreach (var tipe in gpTypes)
				{
					gpDomain.AddType(tipe);
				}

				var outGpParam = m_paramsSupport.CreateInputMultiValueParam(param.Name, param.Alias, new FieldTypeClass());
				outGpParam.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdFieldListCtrl");
				outGpParam.Domain = (IGPDomain)gpDomain;
				outGpParam.AddDependency(fp.LayerParameter);
				return outGpParam;
			}

			if (param is LayerParameter)
			{
				return m_paramsSupport.CreateInputFLParam(param.Name, param.Alias);
			}

			return ToDefaultGpParameter(param);
		}

		ComplexGPParamHelper<LocatorStoresFilter> GetLocatorStoresHelper(LocatorStoresFilterParameter param)
		{
			// One sample filter per filter kind. The helper receives these together with the
			// parameter's string conversion functions.
			var defaults = new LocatorStoresFilter[]
			{
				new LocatorStoresFilter { Type = LocatorStoresFilterType.ContainingPoints },
				new LocatorStoresFilter { Type = LocatorStoresFilterType.First, Value = "1" },
				new LocatorStoresFilter { Type = LocatorStoresFilterType.StoreName, Value = "Store 1" },
				new LocatorStoresFilter { Type = LocatorStoresFilterType.All },
			};
			// A new helper is built on every call. No helper state survives between ParameterInfo,
			// Validate and ToGpParameter.
			var helper = new ComplexGPParamHelper<LocatorStoresFilter>(param, LocatorStoresFilterParameter.ValueToString,
				LocatorStoresFilterParameter.ValueFromString, defaults);
			return helper;
		}

		ComplexGPParamHelper<LocatorPointsFilter> GetLocatorPointsHelper(LocatorPointsFilterParameter param)
		{
			// Defaults for the points filter. The first entry uses the type's own default values.
			var defaults = new LocatorPointsFilter[]
			{
				new LocatorPointsFilter(),
				new LocatorPointsFilter { Units = Units.Miles, Value = 1000 },
				new LocatorPointsFilter { Type = LocatorPointsFilterType.NumberOfPoints, Value = 200 },
				new LocatorPointsFilter { Type = LocatorPointsFilterType.All },
			};
			var helper = new ComplexGPParamHelper<LocatorPointsFilter>(param, LocatorPointsFilterParameter.ValueToString,
				LocatorPointsFilterParameter.ValueFromString, defaults);
			return helper;
		}

		protected override void ExecuteFunction(IGPMessages messages)
		{
			base.ExecuteFunction(messages);

			foreach (var par in Meta.Parameters)
			{
				if (par.Visibility != ParameterVisibility.Hidden)
				{
					FromGpParameter(par);
				}
			}

			// An empty or null subtitle is replaced with the title before the builder reads the
			// metadata.
			if (String.IsNullOrEmpty(Meta.Subtitle))
			{
				Meta.Subtitle = Meta.Title;
			}

			var builder = new FusionReportBuilder(Meta);
			// The analysis extent is taken from the GP environment settings, and the cancel
			// tracker comes from the base class.
			builder.AnalysisExtent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
			builder.TrackCancel = m_trackCancel;

			// output
			string output = m_paramsSupport.GetGPValueAsText(REPORT_DIR);
			builder.OutputFolder = output;

			// Run is called only after the extent, cancel tracker and output folder have all been
			// set on the builder.
			builder.Run();

		}

		protected override void CleanUpFunction()
		{
			// The metadata is cleared before the base cleanup, so the next Meta access
			// deserializes a fresh copy.
			m_meta = null;
			base.CleanUpFunction();
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
