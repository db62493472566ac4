/*
 * Provides the shared base for segmentation report geoprocessing tools. It builds the parameter
 * list with a required report title first, an output folder second, and the inherited parameters
 * after them. Validation and initialization record the chosen folder and title, and the report is
 * then written into that folder from a named template. A subclass passes the template name to the
 * constructor, loads the template with GetMetadata, reports progress through DoStep, and finishes
 * with GenerateOutput. InitFunction must run before DoStep or GenerateOutput, since it sets the
 * folder, the title, and whether the folder already existed.
 */
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using dalraRa.Common;
using ESRI.ArcGIS.DataSourcesFile;
using dalraRa.ReportingRuntime;
using BAInterfaces;
using ESRI.ArcGIS.DataSourcesGDB;

namespace dalraRa.GpFunctions
{
	public abstract class GPSegStudyReportsBase : BaseReportsGPFunction
	{
		protected string m_outputDirectory; 
		/// <summary>
		/// True when the output folder did not exist at InitFunction time; only then does DoStep
		/// delete it on cancel, so a folder that existed beforehand and its contents are kept.
		/// </summary>
		private bool m_outputDirectoryIsNew;

		public const string TITLE_PARAM_NAME = "TitleParameterName";
		public const string OUTPUT_DIRECTORY_PARAM_NAME = "OutputDirectoryParameterName";

		/// <summary>
		/// Template file name, resolved against the segmentation report templates folder by
		/// GetReportMetadata and also used as the default output folder name.
		/// </summary>
		protected string m_sourceTemplate = "";
		protected string m_reportTitle = "";

		protected GPSegStudyReportsBase(string sourceTemplate)
		{
			m_sourceTemplate = sourceTemplate;
			m_category = "Segmentation Analysis";
			m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
		}

		#region IGPFunction override
		public override bool IsLicensed()
		{
			return SegmentationLicenseChecker.IsLicensed(this);
		}

		public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo 
		{ 
			get 
			{
				try
				{
					IGPParameterEdit param;

					// get the base parameter info 
					IArray temporary = base.ParameterInfo;

					// get rid of template parameter 
					m_paramsSupport.Clear();

					// The title parameter defaults to the tool's display name.
					param = m_paramsSupport.CreateInputStringParam(TITLE_PARAM_NAME, RMW.GetStr("IDS_SEG_GP_P_REPORT_TITLE", typeof(GPSegStudyReportsBase)), m_displayName);
					param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
					m_paramsSupport.AddParameter(param);

					//parent class gp report output format parameter retained as the last parameter
					m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputParam(OUTPUT_DIRECTORY_PARAM_NAME, RMW.GetStr("IDS_SEG_GP_P_REPORT_OUTPUT", typeof(GPSegStudyReportsBase)),
						new DEFolderType(), GetDefaultReportPath(m_sourceTemplate)));

                    // Inherited parameters are appended after the two added here, so title and
                    // output folder always come first; if the base returned null, only these two
                    // remain.
                    if (temporary != null)
						m_paramsSupport.AddRangeParameters(temporary);
				}
				catch (Exception ex)
				{
					MsgUtilities.ShowErrorDlg(ex);
				}
				return m_paramsSupport.Parameters;

			}
		}

		public override IGPMessages Validate(IArray paramvalues, bool updateValues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
		{
			try
			{
				base.Validate(paramvalues, updateValues, envMgr);

				//verify the inputs
				for (int i = 0; i < paramvalues.Count; i++)
				{
					IGPParameter parameter = paramvalues.get_Element(i) as IGPParameter;
					IGPValue outValue = Utilities.UnwrapGPValue(parameter.Value);

					if (parameter.Name == TITLE_PARAM_NAME)
					{
						m_paramsSupport.TestStringParam(parameter.Name, m_displayName);
					}
					else if (parameter.Name == OUTPUT_DIRECTORY_PARAM_NAME)
					{
						m_paramsSupport.TestDirectoryParam(parameter.Name, GetDefaultReportPath(m_sourceTemplate), false);
						// The folder text is stored as soon as validation sees the parameter;
						// InitFunction reads it again at execution.
						m_outputDirectory = outValue.GetAsText();
					}
				}
			}
			catch (Exception ex)
			{
				MsgUtilities.ShowErrorDlg(ex);
			}

			return m_paramsSupport.ParamMessages;
		}

		protected override bool InitFunction(IGPMessages messages)
		{
			bool ok = base.InitFunction(messages);
			m_outputDirectory = m_paramsSupport.GetGPValueAsText(OUTPUT_DIRECTORY_PARAM_NAME);
			// Checked before anything is written, so a later cancel can tell a folder created by
			// this run from one that was already there.
			m_outputDirectoryIsNew = !System.IO.Directory.Exists(m_outputDirectory);
			m_reportTitle = m_paramsSupport.GetGPValueAsText(TITLE_PARAM_NAME);

			return ok;
		}

		protected ReportTemplateMetadata GetMetadata()
		{
			return GetReportMetadata( m_sourceTemplate );
		}

		protected void GenerateOutput( ReportTemplateMetadata templateMeta )
		{
			ProgressorUtilities.SetMessage( m_trackCancel, RMW.GetStr( "IDS_GENERATE_REPORT", this ) );
			// The template's title is set to the template name; the user's title goes separately
			// to CreateReportFolder.
			templateMeta.TemplateInfo.Title = (object)m_sourceTemplate;

            string metadataFilename = string.Empty;
            // Every report folder gets the same fixed metadata file name.
            metadataFilename = "Report.pdf"; 

			//create the report folder and all the report and report table metadata
			List<object> changeRegisterList;
            ReportMetadata reportMeta = ReportFrameworkUtilities.CreateReportFolder(templateMeta, m_outputDirectory, metadataFilename, m_reportTitle, out changeRegisterList ) as ReportMetadata;
			// Items created while building the folder are collected as tool outputs, as are the
			// generated report paths below.
			m_outputItems.AddRange(changeRegisterList);

			//we're done with the template tables
			templateMeta.CloseTables();

			//now we write the reports
			List<object> generatedPaths;
			ReportFrameworkUtilities.CreateReport(reportMeta, templateMeta, out generatedPaths, this.ReportFormats);
			m_outputItems.AddRange(generatedPaths);
			
			//Tell the BA Reports Mgr about the reports that we created - so it can launch them if configured
			IBAReportsAdds reportLauncher = (IBAReportsAdds)Utilities.GetBAExtension();
			// A null extension casts to null, so the report folder is then simply not registered.
			if (reportLauncher != null)
			{
				reportLauncher.AddGeneratedReports(new string[] {reportMeta.FolderPath});
			}
		}

		protected void DoStep(string message )
		{
			ProgressorUtilities.SetMessage( m_trackCancel, message );
			ProgressorUtilities.DoStep( m_trackCancel );
			try
			{
				ProgressorUtilities.CheckCancel( m_trackCancel );
			}
			catch(CancelException ex)
			{
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CANCELLING", this));
				// On cancel the new folder is removed recursively, then the exception is thrown
				// again so the caller still stops.
				if (m_outputDirectoryIsNew && System.IO.Directory.Exists(m_outputDirectory))
				{
					System.IO.Directory.Delete(m_outputDirectory, true);
				}
				throw ex;
			}
		}

		protected void AddValidParameterMessage( IGPMessages messages, IGPParameter parameter )
		{
			messages.AddMessage( RMW.GetStr( "IDS_MSG_PARAMETER_VALID", this ) + parameter.DisplayName );
		}

		protected string GetDefaultReportPath(string reportName)
		{
			string analysisFolder;
			IBAExtension ba;
			IBAFolder analysesFolder;

			try
			{
				ba = Utilities.GetBAExtension() as IBAExtension;
				analysesFolder = ba.ActiveProject.SegmentationAnalysesFolder as IBAFolder;
				if (analysesFolder != null)
				{
					analysisFolder = analysesFolder.Path;
				}
				else
				{
					analysisFolder = string.Empty;
				}
			}
			catch
			{
				analysisFolder = "";
			}

			if (analysisFolder == "")
				return "";

			// For analyses folder "C:\A" and name "X": if "C:\A\X" exists, "C:\A\X 1", "C:\A\X 2"
			// and so on are tried up to "X 999"; an empty string is returned when no project
			// folder is found, an exception occurs, or all names are taken.
			string folder = System.IO.Path.Combine(analysisFolder, reportName);

			if (!System.IO.Directory.Exists(folder))
			{
				return folder;
			}
			else
			{
				for (int i = 1; i<1000; i++)
				{
					if (!System.IO.Directory.Exists(folder + " " + i.ToString()))
					{
						return folder + " " + i.ToString();
					}
				}
			}
			return "";
		}

		public static ReportTemplateMetadata GetReportMetadata(string reportName)
		{
			// Template paths are relative to the segmentation report templates folder.
			string reportTemplatePath = System.IO.Path.Combine(Utilities.GetSegRepTemplatesFolderName(), reportName);
			return ReportTemplateMetadata.Deserialize(reportTemplatePath);
		}
		#endregion
	}
}
