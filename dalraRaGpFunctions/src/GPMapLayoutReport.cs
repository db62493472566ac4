using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

using dalraRa.Common;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;



namespace dalraRa.GpFunctions
{  
  [
    ProgId("dalraRa.Reports.GPMapLayoutReport"),
    Guid("B3C6E145-240E-485f-9279-FEEC2FF5726C"),
  ]  

  public class GPMapLayoutReport : ReportingRuntime.BaseReportsGPFunction, IGPToolBackground
  {
    #region Declarations
    private static string DISPLAY_NAME = RMW.GetStr("IDS_MAP_LAYOUT", typeof (GPMapLayoutReport));
    private static string DESCRIPTION = RMW.GetStr("IDS_GENERARATES_MAP_LAYOUT", typeof(GPMapLayoutReport));
    private const string CATEGORY     = "Reports";

    private const string FUNCTION_NAME = "MapLayoutReport";
    private const string METADATA_FILE = "MapLayoutReport_ba.xml";

    // Mapping of function parameters to classes
    public const string REPORT_NAME         = "Map Layout";          // Internal report name
    public const string IMAGE_FILE_NAME     = "image.bmp";

    /// <summary>
    /// This value is both the exporter resolution and the DPI passed to Output, and it sizes the
    /// pixel bounds below. Changing it changes the image size and the text point size in the report
    /// together.
    /// </summary>
    public const int    c_reportImageResolution = 150; // DO NOT CHANGE!!!!!   

    
    // Function Parameters
    //--------------------

    // Input parameters    
    public const string IN_REPORT_TITLE	    = "ReportTitle";        // Report title
    // Output Parameters
    public const string OUTPUT_FOLDER	      = "OutputFolder";       // Output report folder

    private BAInterfaces.IReportTemplateMetadata m_templateMeta;

    // Report folders and files
    private string m_strReportPath	 = "";
    private string m_strDefReportPath = "";
    private string m_strReportTitle = "";

    #endregion


    public GPMapLayoutReport()
    {
      m_name        = FUNCTION_NAME;
      m_displayName = DISPLAY_NAME;
      m_category    = CATEGORY;
      m_description = DESCRIPTION;
      m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
      m_metadataFile = METADATA_FILE; 
      m_helpContext = 15040011;
    }


    #region Overriden Class Methods

    public override IArray ParameterInfo
    {
      get
      {
        // Preset values
        IArray paramList = base.ParameterInfo;

        // The property is read repeatedly, so the list is cleared first to keep parameters from
        // being added twice.
        m_paramsSupport.Clear();

        // Create new parameters
        m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_REPORT_TITLE, RMW.GetStr("IDS_REPORT3", this), RMW.GetStr("IDS_MAP_LAYOUT", this)));     // Map Layout
        
        // Create the Output File Parameter        
        m_strDefReportPath = ReportingRuntime.ReportFrameworkUtilities.GetDefaultReportPathWithReportName(REPORT_NAME);    
        IGPParameterEdit paramOut = m_paramsSupport.CreateOutputParam(OUTPUT_FOLDER, RMW.GetStr("IDS_REPORT_OUTPUT", this), new DEFolderTypeClass(), m_strDefReportPath);
        m_paramsSupport.AddParameter(paramOut);

        // Add all the parameters from the base class
        if (paramList != null)
        {
          // The base class parameters follow this tool's own, so the title and output folder keep
          // the first positions.
          m_paramsSupport.AddRangeParameters(paramList);
        }

        return m_paramsSupport.Parameters; 
      } 
    }


    public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
    {

      // Call Parameter Validation      
      base.Validate(paramvalues, updateValues, envMgr);

      //*** Check Input Parameter Values ***//

      // Test if it is blank
      m_paramsSupport.TestStringParam(IN_REPORT_TITLE, RMW.GetStr("IDS_MAP_LAYOUT", this));
      
      // Test it is the output directory      
      m_paramsSupport.TestDirectoryParam(OUTPUT_FOLDER, m_strDefReportPath, true);

      // An existing folder is accepted. ExecuteFunction then reuses it and never deletes the
      // folder itself on failure.
      if (!m_paramsSupport.IsParameterBad(OUTPUT_FOLDER) && Directory.Exists(m_paramsSupport.GetStringValue(OUTPUT_FOLDER)))
      {
        IGPMessage gpMessage = new GPMessageClass();
        gpMessage.Type = esriGPMessageType.esriGPMessageTypeWarning;
        gpMessage.Description = "This path already exists!";
      }
      
      return m_paramsSupport.ParamMessages;


    }


    protected override bool InitFunction(IGPMessages messages)
    {
      // When base initialization fails, the parameters are not read and the function stops here.
      bool retVal = base.InitFunction(messages);

      if (!retVal)
      {
        return retVal;
      }

      // Set the progress bar for various process (for BA)
      ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_INITIALIZING", this));
      // The progressor range is 0 to 4 with step 1.
      ProgressorUtilities.SetRange(m_trackCancel, 0, 4, 1);


      // Get the parameters
      m_strReportPath	= m_paramsSupport.GetStringValue(OUTPUT_FOLDER);                         // Output Report Folder
      // The same title is written to the report folder, the report metadata and the "values"
      // table.
      m_strReportTitle  = m_paramsSupport.GetStringValue(IN_REPORT_TITLE);
      
      return retVal;
    }


    protected override void ExecuteFunction(IGPMessages messages)
    {
      // Execute the base
      base.ExecuteFunction(messages);

      try
      {
        
        // Create Report Folder
        if (!Directory.Exists(m_strReportPath))
        {
          // The folder is recorded only when this run created it. DeleteOutput then removes the
          // folder only in that case and leaves a folder that already existed.
          Directory.CreateDirectory(m_strReportPath);

          // Mark this directory as created
          m_outputItems.Add(m_strReportPath);
        }                

        // Create the image
        object axDocument = Common.Utilities.GetMxDocumentObject();
        if (axDocument == null)
        {
          throw new BAException("Failed to get document object");
        }

        // Determine the report template to be used based on document orientation
        IPage page = Common.Utilities.GetDocumentPageLayout(axDocument).Page;
        bool bLandscape = true; // Default
        if (page != null)
        {
          // Orientation 2 sets bLandscape to false, which selects the "Map Series L1" template
          // below. Every other value, and a null page, selects "Map Series P1".
          if (page.Orientation == 2) // Landscape
          {
            bLandscape = false;
          }
          else
          {
            bLandscape = true; // Portrait or square
          }
        }


        //*** Create the report template ***//                
        string strReportTemplateDir = ReportingRuntime.ReportFrameworkUtilities.GetReportTemplateMetadataDir((bLandscape) ? "Map Series P1" : "Map Series L1");
        // The builder must be initialized before its metadata can be read. The export size depends
        // on that metadata.
        BAInterfaces.IReportBuilder reportTemplate = new ReportingRuntime.CRReportBuilder();

        // Inititalize the report template
        reportTemplate.Init(strReportTemplateDir);
        // This is kept in a field so DeleteOutput can find the template file name after a failure.
        m_templateMeta = reportTemplate.ReportTemplateMetadata;


        // DeleteOutput removes this file by the literal "\\image.bmp", so the two names must stay
        // in step.
        string  strImageFileName = m_strReportPath + "\\" + IMAGE_FILE_NAME;
        bool    bResult			 = true;

        // Export the view using a BMP file
        IActiveView pActiveView;
        Hashtable pauseState  = null;
        
        try
        {
          pActiveView = Common.Utilities.GetDocumentActiveView(axDocument);

          // Create the BMP exporter 
          IExport pExporter = new ExportBMPClass();
          
          // Set the Export Resolution and Size (set resolution first)
          double dExportResolution  = c_reportImageResolution; // controls point size of text (odd but true) - always want 150 for Crystal Report and dpi scale adjusted by screen dpi
          double dScreenResolution  = Win32.ScreenResolution;
          pExporter.Resolution      = dExportResolution;

          // Scale factor as difference between export and screen DPI
          double dScaleFactor       = dExportResolution / dScreenResolution;

          // Export width and height are based on size of image on the Crystal Report but adjusted for export and screen dpi
          ESRI.ArcGIS.esriSystem.tagRECT pExportRect;
          pExportRect.top = 0;
          pExportRect.left = 0;
          ESRI.ArcGIS.Display.tagPOINT mapLayout = ReportingRuntime.ReportFrameworkUtilities.GetExportRect(m_templateMeta, m_templateMeta.MapInfo.Name, bLandscape);
          // The template gives the map frame size in twips (1440 per inch). Screen DPI cancels out
          // against the scale factor, so pixels = twips * 150 / 1440. For example, a 7 inch frame
          // of 10080 twips gives 1050 pixels at any screen DPI. Adding 0.5 before the int cast
          // rounds to the nearest pixel.
          pExportRect.right = (int)(0.5 + mapLayout.x * dScreenResolution / 1440.0 * dScaleFactor);  // 1440 = 20 pt/inch * 72 px/pt
          pExportRect.bottom = (int)(0.5 + mapLayout.y * dScreenResolution / 1440.0 * dScaleFactor);

          // Export to the bmp          
          IEnvelope pExportEnvelope = new EnvelopeClass();
          pExportEnvelope.PutCoords(pExportRect.left, pExportRect.top, pExportRect.right, pExportRect.bottom);
          pExporter.PixelBounds = pExportEnvelope;

          // Set the destination filename
          pExporter.ExportFileName = strImageFileName;

          // Start the export
          int hdc = pExporter.StartExporting();

          // Change the resampling to BL for the report image
          pauseState    = ReportingRuntime.ReportFrameworkUtilities.SetResampleRatio(pActiveView, 1); // bilinear

          // Write the contents of the view to the device context using the output geometry
          pActiveView.Output(hdc, (int)(short)dExportResolution, ref pExportRect, null,  null);

          // Stop the export
          pExporter.FinishExporting();

          // Clean up the image
          pExporter.Cleanup();

          // Mark that this file was created
          m_outputItems.Add(strImageFileName);
        }
        catch
        {
          // Failed to save image in report folder
          MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeWarning, 80179, messages);
          // An image failure only adds a warning. The report is still built, just without the
          // image entry.
          bResult = false;
        }
        finally
        {
          // This runs even when the export failed, which can happen before pauseState was
          // assigned. It puts back the resampling that SetResampleRatio changed on the active
          // view.
          ReportingRuntime.ReportFrameworkUtilities.SetResampleRatio(pauseState); // restore
        }

        //*** Create Main Report Document ***//              
        reportTemplate.CreateReportFolder(m_strReportPath, "Report.rpt", m_strReportTitle); // The report folder MUST be created BEFORE!!!                

        // Export Report Metadata (Must be done AFTER the management of property items)
        BAInterfaces.IReportMetadata reportMetadata = reportTemplate.ReportMetadata;


        if (bResult)
        {
          // Add the report images
          BAInterfaces.IImageInfo imageInfo = reportMetadata.Images.CreateItem();    
          imageInfo.FileName = strImageFileName;
          reportMetadata.Images.Add(imageInfo);
        }
        
          // Create name-value table
        reportMetadata.Report.Title = m_strReportTitle;

        ITable valuesTable          = reportTemplate.GetDataTable("values");
        // This is a buffered insert cursor, so the row is only written once Flush runs.
        ICursor valuesCursor        = valuesTable.Insert(true);
        IRowBuffer valuesRowBuffer  = valuesTable.CreateRowBuffer();
        BAInterfaces.IReportTableInfo valuesTableInfo = reportTemplate.ReportTemplateMetadata.GetDataTableByProgName("values");

        // The title goes into the field with the program name FLD1VALUE of the template's "values"
        // table.
        int valuesIndex = valuesTableInfo.GetFieldByProgName("FLD1VALUE").FieldIndex;
        valuesRowBuffer.set_Value(valuesIndex, m_strReportTitle);

        valuesCursor.InsertRow(valuesRowBuffer);
        valuesCursor.Flush();

        // Release comobjects
        if (System.Runtime.InteropServices.Marshal.IsComObject(valuesCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(valuesCursor);
        // Cursor and table are released explicitly so the COM objects do not hold the table until
        // finalization.
        if (System.Runtime.InteropServices.Marshal.IsComObject(valuesTable)) System.Runtime.InteropServices.Marshal.ReleaseComObject(valuesTable);

        // Create string array for formats
        IStringArray reportFormats = new StrArrayClass();
        // Every format selected through the base class parameters is passed on. The report is
        // built once for all of them.
        foreach (string strFormat in ReportFormats)
        {
          reportFormats.Add(strFormat);
        }
        (reportTemplate as BAInterfaces.IReportFormatOptions).ReportFormats = reportFormats;

        // Build report
        reportTemplate.BuildReport();


      }
      catch (Exception)
      {
        // Partial output is removed first, then the original exception is rethrown unchanged to
        // the geoprocessing framework.
        DeleteOutput();
        throw;
      }
    }    

    /// <summary>
    /// Delete any outputs generated during function execution
    /// </summary>
    protected virtual void DeleteOutput()
    {
      try
      {
        if (Directory.Exists(m_strReportPath))
        {        
          // Delete the Image file
          File.Delete(m_strReportPath + "\\image.bmp");

          // Delete Metadata.xml
          File.Delete(m_strReportPath + "\\metadata.xml");

          // Delete the "Report.rpt" file
          if (m_templateMeta != null)
          {
            // The template file name comes from the metadata. It is only known when Init ran
            // before the failure.
            File.Delete(m_strReportPath + "\\" + m_templateMeta.TemplateInfo.FileName);
          }
        }

        // If the output folder was marked as output folder, delete it
        // since we don't want to leave any remnants after deleting the report
        if (m_outputItems.Contains(m_strReportPath))
        {
          // Delete the folder of the selected output
          Directory.Delete(m_strReportPath);
        }
      }
      catch // ignore any problems - the user might have the report template open 
      {
      }
    }

    #endregion

    #region IGPToolBackground Members

    public bool CanRunInBackground
    {
      get
      {
        // The report builder is a COM report object, so the tool always runs in the foreground.
        // Setting this property has no effect.
        return false; // We don't want to run this function in the background because we are using COM ReportObject
      }
      set
      {
        // cannot do this
      }
    }
    #endregion
  }
}
