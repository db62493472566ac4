/*
 * Static helpers for Huff model tools. They project and collect points, list items in the active
 * project's models parameters folder, measure straight-line distance, write a calibration report
 * and build an OD matrix solver. CreateCalibrationReport fills a report template's header and
 * attribute tables with RMS errors and variable exponents, then renders the report. ReportFilePath
 * and PrepareReport find and clear a report's folder under the project's reports folder. The
 * private constructor keeps the class from being instantiated.
 */
namespace dalraRa.GpFunctions
{
	using System;
	using System.Collections;
	using System.IO;

	using ESRI.ArcGIS.Geodatabase;
	using ESRI.ArcGIS.Geometry;
	using ESRI.ArcGIS.NetworkAnalyst;
	using ESRI.ArcGIS.Carto;
	using ESRI.ArcGIS.Geoprocessor;

	using BAInterfaces;
	using BACommonInterfacesLib;
	using BABusinessObjectsLib;

	using dalraRa.Common;
	using ESRI.ArcGIS.esriSystem;
	using System.Collections.Generic;
	
	[System.Runtime.InteropServices.ComVisible(false)]
	public sealed class HuffModelUtilities 
	{
		public const string DEFAULT_RPT_NAME = "CalibrationReport.rpt";
		public const string IN_NEED_REPORT_OUTPUT = "NeedReportOutput";
		public const string IN_REPORT_TITLE = "ReportTitle";
		public const string OUT_REPORT_FILE = "ReportFile";

		/// <summary>
		/// Clones the point before projecting it, so the caller's point keeps its spatial
		/// reference. The returned copy is in WGS84.
		/// </summary>
		public static IPoint FormPoint(IPoint point)
		{
			ISpatialReference prjCS = SRUtilities.CreateWGS84SR();
			IPoint newPoint = null;

			newPoint = (IPoint)(((IClone)point).Clone());
			SRUtilities.ProjectGeom(newPoint, prjCS);
			return newPoint;
		} 
		
		/// <summary>
		/// The first call creates the multipoint with the first point's spatial reference. Each
		/// point is passed uncopied to ProjectGeom with the collection's reference before it is
		/// added.
		/// </summary>
		public static void AddToPointCollection(ref IPointCollection coll, IPoint point)
		{
			if (coll == null)
			{
				coll = new Multipoint();
				(coll as IMultipoint).SpatialReference = point.SpatialReference;
			}
						
			// A collection passed in without a spatial reference takes the point's.
			if ((coll as IMultipoint).SpatialReference == null)
			{
				(coll as IMultipoint).SpatialReference = point.SpatialReference;
			}

			SRUtilities.ProjectGeom(point, (coll as IMultipoint).SpatialReference);
			object missing = System.Reflection.Missing.Value;
			coll.AddPoint(point, ref missing, ref missing);
		}

		/// <summary>
		/// Gives an empty string on any failure, for example when no project is active.
		/// </summary>
		public static string GetHuffModelFolder()
		{
			string huffModelFolder = string.Empty;
			
			try
			{
				IBAProject aBAProj = Utilities.GetActiveProject() as IBAProject;
				IBAFolder parametersFolder = aBAProj.ModelsParametersFolder;
				huffModelFolder = parametersFolder.Path;
			}
			catch
			{
				huffModelFolder = string.Empty;
			}
			return huffModelFolder;
		}
		         
		/// <summary>
		/// Gives null on failure and an empty array when the folder has no items, so callers must
		/// handle both.
		/// </summary>
		public static string[] GetHuffModelItemNames()
		{
			try
			{ 
				ArrayList files = new ArrayList(10);

				IBAProject aBAProj = Utilities.GetActiveProject() as IBAProject;
				IBAFolder parametersFolder = aBAProj .ModelsParametersFolder;

				IArray itemsArray = parametersFolder.GetItemsNames("");
				
				for (int i = 0; i < itemsArray.Count; i++)
				{
					files.Add(itemsArray.get_Element(i).ToString());
				}
				
				string[] resultArray = new string[files.Count];
				files.CopyTo(resultArray);

				return resultArray;
			}
			catch 
			{
			}
			return null;
		}

		/// <summary>
		/// Uses the defaults: clone both points, project them to WGS84, and report in the default
		/// units.
		/// </summary>
		public static double GetDistance(esriDistanceCalcType travelTimeType, IPoint fromPt, IPoint toPt)
		{
			esriUnits outputUnits = WizardUtilities.GetDefaultUnits();
			return GetDistance(travelTimeType, fromPt, toPt, true, true, outputUnits);
		}
		/// <summary>
		/// Network and travel-time types return -1 because they are not computed here.
		/// Straight-line types return a geodesic distance, and any other type returns 0. With
		/// doClone false and doProject true, the caller's own points are reprojected.
		/// </summary>
		public static double GetDistance(esriDistanceCalcType travelTimeType, IPoint fromPt, IPoint toPt, bool doClone, bool doProject, esriUnits outputUnits)
		{
			// Clone points
			if (doClone)
			{
				fromPt = (IPoint)Utilities.Clone(fromPt);
				toPt = (IPoint)Utilities.Clone(toPt);
			}
			// Project clones
			if (doProject)
			{
				ISpatialReference prjCS = SRUtilities.CreateWGS84SR();
				SRUtilities.ProjectGeom(fromPt, prjCS);
				SRUtilities.ProjectGeom(toPt, prjCS);
			}

			switch(travelTimeType)
			{
				case esriDistanceCalcType.esriNetwork:
				case esriDistanceCalcType.esriTravelTime:
					return -1;
				case esriDistanceCalcType.esriStraightLine:
					esriUnits iptUnits = esriUnits.esriUnknownUnits;
					// Input units follow the target point's coordinate system. After projecting to
					// WGS84 this is decimal degrees. A reference that is neither geographic nor
					// projected leaves the units unknown.
					if (toPt.SpatialReference is IGeographicCoordinateSystem)
					{
						iptUnits = esriUnits.esriDecimalDegrees;
					}
					else if (toPt.SpatialReference is IProjectedCoordinateSystem)
					{
						iptUnits = esriUnits.esriMeters;
					}

					return Utilities.ComputeGeoDistance(
						toPt, 
						fromPt, 
						toPt.SpatialReference, 
						iptUnits, 
						outputUnits);
				default:
					break;
			}			

			
			return 0;

		}

		/// <summary>
		/// A point is returned as the same object, and an area yields its centroid. Either way the
		/// result gets the geometry's spatial reference.
		/// </summary>
		public static IPoint GetCentroid( IGeometry geom )
		{
			IPoint pt = geom as IPoint;
			if( pt == null )
			{
				IArea a = geom as IArea;
				if( a != null )
					pt = a.Centroid;
			}
			pt.SpatialReference = geom.SpatialReference;
			return pt;
		}
		/// <summary>
		/// These display strings are loaded once, when the class is first used.
		/// </summary>
		public static string IN_NEED_REPORT_OUTPUT_DISP = RMW.GetStr("IDS_CREATE3", typeof(GPHuffModel));
		public static string IN_REPORT_TITLE_DISP = RMW.GetStr("IDS_REPORT3", typeof(GPHuffModel));
		public static string OUT_REPORT_FILE_DISP = RMW.GetStr("IDS_REPORT_OUTPUT", typeof(GPHuffModel));

		private HuffModelUtilities() {}

        /// <summary>
        /// Writes the report folder, fills the template tables and renders the report. The
        /// createdFiles list handed back is the one from CreateReport, which replaces the list from
        /// CreateReportFolder.
        /// </summary>
        public static void CreateCalibrationReport(HuffModelVariables hmv, string rptFile, string title, out List<object> createdFiles, IEnumerable formats)
        {
            string templatePath = Path.Combine(Utilities.GetReportTemplatesFolderPath(),"Huff Model Calibration");
            ReportTemplateMetadata reportTemplate = ReportTemplateMetadata.Deserialize(templatePath);
            
            ReportMetadata reportFolder = dalraRa.ReportingRuntime.ReportFrameworkUtilities.CreateReportFolder(reportTemplate,
                Path.GetDirectoryName(rptFile), Path.GetFileName(rptFile), title, out createdFiles) as ReportMetadata ;

            // RMSLin is assumed present whenever RMS is. With "0.##", 12.3456 becomes "12.35" and
            // 4.0 becomes "4".
            if (reportTemplate.ReportVariables.Contains("RMS"))
            {
                reportTemplate.ReportVariables.GetByName("RMS").Text = hmv.RMSError.ToString("0.##");
                reportTemplate.ReportVariables.GetByName("RMSLin").Text = hmv.RMSErrorLinear.ToString("0.##");
            }

            //export RMS to report
            ReportTemplateMetadata.ReportTableInfo headerTable = reportTemplate.GetDataTableByProgName("hdr_tbl");
            ReportTemplateMetadata.ReportTableInfo attrTable = reportTemplate.GetDataTableByProgName("attr_tbl");

            ITable sTable = attrTable.ITable;
            ICursor cursor = null;
            IRowBuffer rowBuffer = null;

            IFields reportFields = null;

            // The header table is optional. When present, it gets one row holding both RMS values.
            if (headerTable != null)
            {
                ITable hTable = headerTable.ITable;
                 try
                 {
                    rowBuffer = hTable.CreateRowBuffer();
                    cursor = hTable.Insert(true);
                    reportFields = hTable.Fields;

                    rowBuffer.set_Value(reportFields.FindField("RMS"),hmv.RMSError);
                    rowBuffer.set_Value(reportFields.FindField("RMSLIN"),hmv.RMSErrorLinear);

                    cursor.InsertRow(rowBuffer);

                    // The cursor was opened with buffering, so the row is written only at Flush.
                    cursor.Flush();
                 }
                 catch (Exception e)
                 {
                     Logger.Trace(e.ToString(), "dalraRa.Modeling", System.Diagnostics.TraceLevel.Verbose);
                     throw e;
                 }
                 finally
                 {
                     // Releasing the COM row buffer and cursor in finally frees them even on
                     // failure. Resetting them to null lets the second block start clean.
                     if (rowBuffer != null)
                     {
                         if (System.Runtime.InteropServices.Marshal.IsComObject(rowBuffer)) System.Runtime.InteropServices.Marshal.ReleaseComObject(rowBuffer);
                         rowBuffer = null;
                     }

                     if (cursor != null)
                     {
                         if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
                         cursor = null;
                     }
                 }
            }

            int nameField; int expField;
            try
            {
                rowBuffer = sTable.CreateRowBuffer();
                cursor = sTable.Insert(true);
                reportFields = sTable.Fields;

                nameField = reportFields.FindField("NAME");
                expField = reportFields.FindField("EXP");
                // Both fields are required. A template without them stops the report with a
                // BAException.
                if(nameField == -1)
                    throw new BAException("Can't find NAME field in report template table");
                if(expField == -1)
                    throw new BAException("Can't find EXP field in report template table");

                // The distance row comes first, then one row per attraction. The same buffer is
                // reused, each row overwriting NAME and EXP.
                HuffModelVariables.DistanceVariable dist = hmv.Distance;
                rowBuffer.set_Value(nameField, dist.Name);
                rowBuffer.set_Value(expField, dist.Exponent);
                cursor.InsertRow(rowBuffer);
            
                HuffModelVariables.AttractionsCollection aAtracts = hmv.Attractions;
                for (int i = 0; i < aAtracts.Count; i++)
                {
                    HuffModelVariables.AttractionVariable attrVar = aAtracts[i];

                    rowBuffer.set_Value(nameField, attrVar.Name);
                    rowBuffer.set_Value(expField, attrVar.Exponent);

                    cursor.InsertRow(rowBuffer);
                }
                cursor.Flush();
                // Rendering runs only after the attribute rows are flushed, so the report sees
                // them.
                dalraRa.ReportingRuntime.ReportFrameworkUtilities.CreateReport(reportFolder, reportTemplate, out createdFiles, formats);
             }
             catch (Exception e)
             {
                 Logger.Trace(e.ToString(), "dalraRa.Modeling", System.Diagnostics.TraceLevel.Verbose);
                 throw e;
             }
             finally
             {
                 if (rowBuffer != null)
                 {
                     if (System.Runtime.InteropServices.Marshal.IsComObject(rowBuffer)) System.Runtime.InteropServices.Marshal.ReleaseComObject(rowBuffer);
                     rowBuffer = null;
                 }

                 if (cursor != null)
                 {
                     if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
                     cursor = null;
                 }
             }
        }

        /// <summary>
        /// Returns "" when ReportName is empty or null. Otherwise it returns
        /// reportsFolder\ReportName\file, for example C:\R with "Trade" and "a.rpt" gives
        /// C:\R\Trade\a.rpt.
        /// </summary>
        public static string ReportFilePath(IPropertySet resultProperties, string rptOutputFileName, object app)
        {
            string reportName = (string)resultProperties.GetProperty("ReportName");
            if (reportName == string.Empty || reportName == null)
            {
                return "";
            }
            IBAProject pProject = Utilities.GetActiveProject(app);
            IBAReportsFolder reportsFolder = pProject.ReportsFolder;
            return Path.Combine(reportsFolder.Path, string.Format(@"{0}\{1}", reportName, rptOutputFileName));
        }
        
        /// <summary>
        /// Deletes the whole report folder, ignoring delete errors. If the folder still exists
        /// afterwards, it throws.
        /// </summary>
        public static void PrepareReport(IPropertySet resultProperties, string rptOutputFileName, object app)
        {
            string reportFilePath = Path.GetDirectoryName(HuffModelUtilities.ReportFilePath(resultProperties, rptOutputFileName, app));
            if (Directory.Exists(reportFilePath))
            {
                try
                {
                    Directory.Delete(reportFilePath, true);
                }
                catch
                { }
            }
            if (Directory.Exists(reportFilePath))
            {
                throw new BAException(GPFunctionUtilities.MSG_ERROR_REPLACE_REPORT);
            }
        }

        /// <summary>
        /// Prefers the external solver and falls back to an embedded one. Only an embedded solver
        /// gets the network dataset, snap tolerances, ring and segment settings and drive-time road
        /// settings. Both kinds are initialized with the calculation type and the default units.
        /// </summary>
        public static IExternalODMatrixSolver GetODMSolver(esriDistanceCalcType calcType)
        {
            // create ODMatrix
            IExternalODMatrixSolver solver = ODMatrixUtilities.GetExternalODMatrixSolver();
            if (solver == null)
                solver = new EmbededODMatrixSolverClass();
            IEmbededODMatrixSolver embeded = solver as IEmbededODMatrixSolver;
            
            if (embeded != null)
            {
                embeded.NetworkDataset = dalraRa.Common.NWDataset.Instance().NetworkDataset;
                
                double snapTolerane;
                double maxSnapTolerance;
                esriUnits snapToleranceUnits;
                
                BAPropertiesUtilities.GetSnapToleranceProperties(out snapTolerane, out maxSnapTolerance, out snapToleranceUnits);

                embeded.SnapTolerance = snapTolerane; 
                embeded.MaxSnapTolerance = maxSnapTolerance; 
                embeded.SnapToleranceUnits = snapToleranceUnits;                         
                try
                {
                    // A missing global property, or one that is not an int, is ignored, and the
                    // solver keeps its own value.
                    embeded.ODMRingSize = (int)BARegistryUtilities.GetGlobalProperty("ODMRingSize");
                }
                catch { }
                try
                {
                    embeded.ODMSegmentsCount = (int)BARegistryUtilities.GetGlobalProperty("ODMSegmentsCount");
                }
                catch { }

                GPFunctionUtilities.PassDriveTimeRoadsSettings(embeded as IDriveTimeRoadsSettings);
            }
            
            // initialize the solver
            solver.Init(calcType, WizardUtilities.GetDefaultUnits());
            
            return solver;
        }


	}
}
