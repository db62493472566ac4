using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Display;

using dalraRa.Common;
using dalraRa.FunctionFactory;


namespace dalraRa.GpFunctions{
	/// <summary>
	/// GPDemoCustomerProspecting class - the ArcTools GP wrapper class.
	/// </summary>
	[Guid("7D2129E4-E810-4d95-87EF-48EDDA9DBD87")]
	[ProgId("dalraRa.Analysis.GPDemoCustomerProspecting")]
	public class GPDemoCustomerProspecting: BaseGPFunction{
#region Fields_
		//input parameter names - ArcTools UI names
		public const string IN_WAY_TO_DEFINE_DEMO_QUERY = "WayToDefineDemoQuery";
		public const string IN_DMQ_FILE = "DMQFile";
		public const string IN_DEMO_QUERY = "DemographicQueryWhereClause";
		public const string IN_GEOGRAPHY_LEVEL = "InputGeographyLevel";
		public const string IN_BOUNDARY_LAYER = "InputBoundaryLayer";

		//operational fields
		private FeatureLayerWrap	m_inGeographyLevel = null;
		private IFeatureLayer		m_inBoundaryLayer = null;
		private string				m_sqlQuery = null;
		private IFeatureClass		m_outputFeatureClass = null;
		private IGeometry			m_boundaryShape = null;
		private FeatureCursorWrap	m_demoCursor = null;
		private IFeatureCursor		m_outputCursor = null;
		private IFeatureBuffer		m_outputFeatureBuffer = null;
		private string[]			m_demoFieldNames = null;
#endregion Fields_

#region ClassConstructor
		public GPDemoCustomerProspecting():base() {
			//class parameters as defined by an ArcTool
			m_name = "DemoCustomerProspecting";
			m_displayName = RMW.GetStr("IDS_CUSTOMER_PROSPECTING_BY",this);
			m_category = "Analysis";
			m_description = RMW.GetStr("IDS_CUSTOMER_PROSPECTING_BY",this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "DemoCustomerProspecting_ba.xml";
			m_helpContext = 15010002;
		}//GPDemoCustomerProspecting
#endregion ClassConstructor

		internal IGeometry BoundaryShape{
			set{
				m_boundaryShape = value;
			}
		}
#region IGeoProcessorFunction_members

		#region Member "get ParameterInfo"
		/// <summary>
		/// Implementation of IGeoprocessorFunction.ParameterInfo property.
		/// 
		/// Returns the parameter information to the Geoprocessor.
		/// </summary>
		/// <value>IArray</value>
		/// <remarks>
		/// </remarks>
		public override IArray ParameterInfo {
			get {
				try {
					m_paramsSupport.Clear();
					//0
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
						IN_BOUNDARY_LAYER,
						RMW.GetStr("IDS_ANALYSIS2",this)));
					//1 Geography Level
					IGPParameterEdit param = m_paramsSupport.CreateInputFLParam(
						IN_GEOGRAPHY_LEVEL,
						RMW.GetStr("IDS_GEOGRAPHY",this));
					m_paramsSupport.AddParameter(param);
					//2 Output Prospect Area
					IGPParameterEdit param2 = m_paramsSupport.CreateOutputFCParam(
						"OutputFeatureClass",
						RMW.GetStr("IDS_OUTPUT_FEATURE",this));
					// The output feature class depends on the geography level parameter, so its
					// default is derived from that layer.
					m_paramsSupport.AddParameter(param2,
						new string[] {IN_GEOGRAPHY_LEVEL});

					//3 way to define the query
					bool defValue =true;
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
						IN_WAY_TO_DEFINE_DEMO_QUERY,
						RMW.GetStr("IDS_USE_DEMOGRAPHIC_QUERY",this), 
						"USE_DMQ_FILE", 
						"EDIT_QUERY_IN_PLACE", 
						defValue));
					//4 DMQ file
					IGPParameterEdit param4 = m_paramsSupport.CreateInputParam(IN_DMQ_FILE,
						RMW.GetStr("IDS_INPUT_DEMOGRAPHIC_QUERY",this),
						new DEFileTypeClass(),"");
					param4.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(param4);
					//5 DMQ SQL query
					IGPParameterEdit param5 = m_paramsSupport.CreateInputStringParam(IN_DEMO_QUERY,
						RMW.GetStr("IDS_DEMOGRAPHIC_QUERY_WHERE",this),"");
					param5.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(param5);
				}
				catch (System.Exception exc){
					MsgUtilities.ShowErrorDlg(exc);
				}//try

				return m_paramsSupport.Parameters;
			}//get
		}//ParameterInfo
		#endregion Member "get ParameterInfo"

		#region Member "Validate"
		/// <summary>
		/// Implementation of IGeoprocessorFunction.Validate method.
		/// 
		/// The tasks in "Validate" method are:
		/// Test connectivity with the user interface
		/// Do some basic validation checks
		/// </summary>
		/// <param name="paramvalues"></param>
		/// <param name="updateValues"></param>
		/// <param name="envMgr"></param>
		/// <returns>The parameter messages collected during validation.</returns>
		/// <remarks>
		/// </remarks>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, 
			IGPEnvironmentManager envMgr){
			try {
				base.Validate(paramvalues,updateValues,envMgr);
				bool msgFlag = false;

				//are geography layers good?
				m_paramsSupport.TestGeometryType(IN_GEOGRAPHY_LEVEL, new esriGeometryType[] {esriGeometryType.esriGeometryPolygon}, 
					ref msgFlag);
				// The default output path is filled once, only while the output parameter is not
				// yet validated, so a user-chosen path is not overwritten.
				if (!msgFlag) {
					if (updateValues && !m_paramsSupport.Name2Parameter(
						"OutputFeatureClass").HasBeenValidated) {
						//output prefix
						IGPValue gpGeogLayerVal = m_paramsSupport.UnpackGPValue(IN_GEOGRAPHY_LEVEL);
						IDETable geogLayerTable = m_ipGPUtilities.DecodeDETable(gpGeogLayerVal);
						//the output
						m_paramsSupport.GenerateDefaultOutputPath(IN_GEOGRAPHY_LEVEL,"OutputFeatureClass","");
						m_paramsSupport.PopulateOutputDataElement(geogLayerTable,
							"OutputFeatureClass");
					}
				}//if geography layers are checked

				//is boundary layer good?
				m_paramsSupport.SetGoodParameter(IN_BOUNDARY_LAYER);

				// A boundary set through BoundaryShape replaces the layer, so the layer is only
				// tested when no shape was given.
				if (m_boundaryShape==null){
					m_paramsSupport.TestInputDataElementParameter(
						new esriGeometryType[] {esriGeometryType.esriGeometryPolygon}, 
						IN_BOUNDARY_LAYER,ref msgFlag,m_checkDerived);
				}

				//query file/editor
				string wayToDefineDemoQuery = m_paramsSupport.GetGPValueAsText(IN_WAY_TO_DEFINE_DEMO_QUERY);
				#region WayToDefineDemoQuery
				if (wayToDefineDemoQuery == "USE_DMQ_FILE"){
					m_paramsSupport.EnableParameter(IN_DMQ_FILE,true);
					m_paramsSupport.EnableParameter(IN_DEMO_QUERY,false);

					// An empty path is reported as bad, so the query file is read below only for a
					// path that passed the test.
					if (m_paramsSupport.GetGPValueAsText(IN_DMQ_FILE)==""){
						m_paramsSupport.SetBadParameter(IN_DMQ_FILE,80099);//Input DMQ file cannot be blank
					}//if
					//the only test we can make is to see if it is a valid DE
					else{
						m_paramsSupport.TestInputDEFileParameter(IN_DMQ_FILE,ref msgFlag);
					}//else

					//get query from DMQ file
					if (!m_paramsSupport.IsParameterBad(IN_DMQ_FILE)){
						DemoQuery qq = new DemoQuery();
						qq.DMQFilePath = m_paramsSupport.GetGPValueAsText(IN_DMQ_FILE);
						m_sqlQuery = qq.SQLQuery;
					}
				}//if query from DMQ file is asked
				else if (wayToDefineDemoQuery == "EDIT_QUERY_IN_PLACE"){
					m_paramsSupport.EnableParameter(IN_DMQ_FILE,false);
					m_paramsSupport.EnableParameter(IN_DEMO_QUERY,true);

					m_sqlQuery = m_paramsSupport.GetStringValue(IN_DEMO_QUERY);
				}//else
				#endregion WayToDefineDemoQuery
				IGPValue outFCValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
				GPFunctionUtilities.ParseOutputDEFeatureClass(outFCValue,
					m_paramsSupport.EnvManager,ref m_wsType, ref m_workspacePath,
					ref m_FCName, ref m_layerPath);
			}
			catch(System.Exception exc){
				MsgUtilities.ShowErrorDlg(exc);
			}//try

			return m_paramsSupport.ParamMessages;//COM object
		}//Validate
		#endregion Member "Validate"

		/// <summary>
		/// Implementation for ESRI.ArcGIS.Geoprocessing.IGeoprocessorFunction.GetRenderer
		/// 
		/// Returns the renderer for the specified parameter. 
		/// </summary>
		/// <param name="param"></param>
		/// <value>IGeoProcessorSymbol</value>
		/// <remarks></remarks>
		public override object GetRenderer(IGPParameter param){
			object pApp = Utilities.GetApplicationObject();//IApplication
			ISymbol renderSymbol=null;
			if (pApp!=null){
				object mxDoc = Utilities.GetMxDocumentObject(pApp);
				if (mxDoc!=null){
					//first, is there a BA symbol?
					try{
						renderSymbol = RendererUtilities.GetBASymbol(
							"DemoCustomerProspecting","Fill Symbols");
					}
					catch{
						renderSymbol=null;
					}//catch
				}
			}
			//second, the default
			if (renderSymbol==null){
				renderSymbol = new SimpleFillSymbolClass() as ISymbol;
				IRgbColor tmpColor = new RgbColorClass();
				// 65280 is 0x00FF00, which sets a single color channel of the default fill.
				tmpColor.RGB = 65280;
				(renderSymbol as IFillSymbol).Color = tmpColor;
			}//if symbol is derived from the default
			//renderer is actually a return object
			ISimpleRenderer l_renderer = new SimpleRendererClass();
			l_renderer.Symbol = renderSymbol;
			return (object)l_renderer;
		}//GetRenderer

#endregion IGeoProcessorFunction_members

#region BaseGPFunction_Members

		/// <summary>
		/// Performs the pre-processing
		/// </summary>
		/// <param name="messages">The messages</param>
		/// <returns>True if all actions were performed successfully</returns>
		protected override bool InitFunction(IGPMessages messages){
			// Range 0 to 6 by 1 covers the progress steps taken across init and execute.
			ProgressorUtilities.SetRange(m_trackCancel,0,6,1);
			ProgressorUtilities.SetMessage(m_trackCancel,RMW.GetStr("IDS_CREATING_OUTPUT",this));
			ProgressorUtilities.DoStep(m_trackCancel);

			//0 layer
			m_inBoundaryLayer = m_paramsSupport.DecodeFeatureLayer(IN_BOUNDARY_LAYER);

			//1 layer
			m_inGeographyLevel = new FeatureLayerWrap(
				m_paramsSupport.DecodeFeatureLayer(IN_GEOGRAPHY_LEVEL));

			//prepare query
			#region query

			// set the query:
			DemoQuery dq = new DemoQuery();
			string wayToDefineDemoQuery = m_paramsSupport.GetGPValueAsText(IN_WAY_TO_DEFINE_DEMO_QUERY);
			if(wayToDefineDemoQuery == "USE_DMQ_FILE"){
				dq.DMQFilePath = m_paramsSupport.GetGPValueAsText(IN_DMQ_FILE);
				// BDS layers split the query file into a where clause plus weighted filters
				// applied to summarizations; other layers use the plain SQL text.
				if(m_inGeographyLevel.IsBDS){
					List<KeyValuePair<string, Func<double, bool>>> weightedFilters;
					dq.GetQueryForBDS(m_inGeographyLevel, out m_sqlQuery, out weightedFilters);

					// Keeps a boolean operator already set on FiltersForSumms and falls back to
					// AND; the filter list is always replaced by the one from the query file.
					SQLBooleanOperator bOp = FiltersForSumms?.BoolOperator ?? SQLBooleanOperator.OpAnd;
					FiltersForSumms = new FiltersForSummarizations(weightedFilters, bOp);
				}
				else{
					m_sqlQuery = dq.SQLQuery;
				}
			}//if(wayToDefineDemoQuery == "USE_DMQ_FILE")
			else if(wayToDefineDemoQuery == "EDIT_QUERY_IN_PLACE"){
				m_sqlQuery = m_paramsSupport.GetStringValue(IN_DEMO_QUERY);
			}
			#endregion query

			IFields designatedFields;
			GetOutputFields(out m_demoFieldNames, out designatedFields);

			// Called for its effect on the wrapper only; the count is not used here.
			m_inGeographyLevel.FeatureCount();

			//get the spatial reference of the geography layer
			IGeoDataset geogLayerSpatRef = (IGeoDataset)(
				m_inGeographyLevel.FeatureClass_);
			ISpatialReference spatRef = geogLayerSpatRef.SpatialReference;

			//get the geometry object for the boundary layer
			if (m_boundaryShape == null){
				m_boundaryShape = Utilities.GetBoundaryShape(m_inBoundaryLayer);
			}//if
			//project to the spatial reference of the geography layer
			IGeometry tmpBndGeom = m_boundaryShape;
			// Projects the shared boundary geometry in place, so m_boundaryShape itself is
			// changed, not a copy.
			tmpBndGeom.Project(spatRef);

			string outFieldNames="";
			bool shapeFieldIncluded = false;
			string shapeFieldName=m_inGeographyLevel.ShapeFieldName;
			if(m_demoFieldNames!=null){
				for(int i=0;i<m_demoFieldNames.Length;i++){
					// A field is requested from the source if it is not a summarization, or if it
					// is one stored as a real field; computed summarizations are left out of
					// SubFields.
					if(!m_inGeographyLevel.IsSummarization(m_demoFieldNames[i])
						|| m_inGeographyLevel.IsRealField(m_demoFieldNames[i])){
						//it is a "real" field

						if(!shapeFieldIncluded && m_demoFieldNames[i]==shapeFieldName)
							shapeFieldIncluded=true;

						if(outFieldNames !="")
							outFieldNames = outFieldNames + ",";
						outFieldNames = outFieldNames + m_demoFieldNames[i];
					}
				}//for all attributes
			}//if(demoFieldNames!=null)
			// The shape field is always appended so the cursor returns geometry. Example: fields
			// {"ID","POP"} with shape "Shape" give "ID,POP,Shape".
			if(!shapeFieldIncluded){
				if(!String.IsNullOrEmpty(outFieldNames))
					outFieldNames = outFieldNames + ",";
				outFieldNames = outFieldNames + shapeFieldName;
			}//if(!shapeFieldIncluded)

			ISpatialFilter spatialFilter = new SpatialFilterClass();
			spatialFilter.GeometryField = m_inGeographyLevel.ShapeFieldName;
			spatialFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
			spatialFilter.Geometry = tmpBndGeom; //boundary shape projected to the geography layer
			spatialFilter.SubFields = outFieldNames;
			spatialFilter.WhereClause = m_sqlQuery;
			try{
				// The search reads shape copies, so each returned geometry can be assigned to the
				// output buffer without sharing the source object.
				m_demoCursor = m_inGeographyLevel.Search(spatialFilter,
					ShapeValueRequirement.ShapeValueCopy, FiltersForSumms);
			}
			catch(System.Exception exc){
				throw new BAGPUserInfoException(80093 /* Unable to search geography layer */,exc);
			}

			m_outputFeatureClass = CreateOutputFeatureClass(designatedFields);

			// A buffered insert cursor; rows are flushed when the cursor is released after the
			// loop.
			m_outputCursor = m_outputFeatureClass.Insert(true); //FeatureCursor
			m_outputFeatureBuffer = m_outputFeatureClass.CreateFeatureBuffer();

			return true;
		}//InitFunction

		private struct IndexPair{public int i;public int j;public IndexPair(int iI,int jJ){i=iI;j=jJ;}}//struct IndexPair
		/// <summary>
		/// Performs the actions for which this tool was intended
		/// </summary>
		/// <param name="messages"></param>
		protected override void ExecuteFunction(IGPMessages messages){
			ProgressorUtilities.SetMessage(m_trackCancel,
				RMW.GetStr("IDS_EXECUTING_CUSTOMER2",this));
			ProgressorUtilities.DoStep(m_trackCancel);

			int outAreaIDIdx = m_fieldMap.OrigName2FixedIndex("AREA_ID");//already initialized
			System.Collections.ArrayList copies = new System.Collections.ArrayList();
			IFields outFields = m_outputFeatureClass.Fields;
			// Builds source/target index pairs once, before the loop; a field missing on either
			// side is skipped and not copied.
			for (int i=0; m_demoFieldNames!=null && i<m_demoFieldNames.Length; ++i){
				string fieldName = m_demoFieldNames[i];
				int fromFieldIndex = m_inGeographyLevel.FindField(fieldName);
				int toFieldIndex = m_fieldMap.OrigName2FixedIndex(fieldName);
				if (-1!=fromFieldIndex && -1!=toFieldIndex){
					copies.Add(new IndexPair(fromFieldIndex,toFieldIndex));
				}
			}
			int numFeatures = 0;
			FeatureWrap outFeature = null;
			int areaID=1;
			while( null != (outFeature=m_demoCursor.NextFeature())){
				//copy fields
				m_outputFeatureBuffer.Shape = outFeature.ShapeCopy;
				m_outputFeatureBuffer.set_Value(outAreaIDIdx, areaID++);
				foreach (IndexPair p in copies){
					m_outputFeatureBuffer.set_Value(p.j, outFeature.get_Value(p.i));
				}

				m_outputCursor.InsertFeature(m_outputFeatureBuffer);
				++numFeatures; //used to check if cursor is empty
				ProgressorUtilities.TrackCancel(m_trackCancel);
			}//while

			// An empty result raises a user error before the layer file is written; the insert
			// cursor is not released on this path.
			if (numFeatures == 0) //empty?
				throw new BAGPUserInfoException(80094 /* Result set is empty */);
			if (Marshal.IsComObject(m_outputCursor)) Marshal.ReleaseComObject(m_outputCursor);
			m_outputCursor=null;

			//set the renderer for output layer
			IFeatureLayer pFLayer = new FeatureLayerClass();
			pFLayer.FeatureClass = m_outputFeatureClass;
			(pFLayer as IGeoFeatureLayer).Renderer = GetRenderer(null) as IFeatureRenderer;
			//save feature layer of output feature class
			ProgressorUtilities.DoStep(m_trackCancel);
			ProgressorUtilities.SetMessage(m_trackCancel,
				RMW.GetStr("IDS_SAVING_OUTPUT",this));
			// The layer takes the name of the folder holding the layer file, not the feature class
			// name.
			pFLayer.Name=Path.GetFileName(Path.GetDirectoryName(m_layerPath));
			if(!DBUtilities.SaveLayerFile(pFLayer,m_layerPath))
				throw new BAGPException(80007 /* Unable to create the output layer file */);
		}//ExecuteFunction
		protected override void CleanUpFunction(){
			base.CleanUpFunction();
			m_boundaryShape=null;
			// Reset so a later run does not reuse the previous query or boundary.
			m_sqlQuery="";

			//input
			m_inGeographyLevel=null;
			m_inBoundaryLayer=null;

			//out
			if(m_demoCursor!=null)m_demoCursor.Release();
		}//CleanUpFunction

		protected void GetOutputFields(out string[] outDemoFields,out IFields outOutputFields){
			outOutputFields=null;
			outDemoFields=null;

			System.Collections.ArrayList fldList = new System.Collections.ArrayList();
			IFieldsEdit outputFields = new FieldsClass();
			// On a missing geography layer the outputs are set but execution continues, so the
			// next line dereferences the same wrapper.
			if(m_inGeographyLevel==null || m_inGeographyLevel.FeatureLayer_==null){
				outDemoFields = new string[0];
				outOutputFields=outputFields;
			}

			IFeatureClass inputFC = m_inGeographyLevel.FeatureClass_;
			IFields commonBoundaries = m_inGeographyLevel.FeatureClass_.Fields;
			// append demographic id
			int idx = m_inGeographyLevel.FindDemoIDField ();
			IFieldEdit newField = null;
			if(idx!=-1){
				IField demoField = m_inGeographyLevel.GetField(idx, true /* remove summary info */);
				newField = (demoField as IClone).Clone () as IFieldEdit;
				if(outputFields.FindField (demoField.Name)==-1){
					outputFields.AddField (newField);
					fldList.Add(demoField.Name);
				}
			}

			// AREA_ID is added straight to the schema and never to the copy list; ExecuteFunction
			// fills it with a running number starting at 1.
			newField = new FieldClass () as IFieldEdit;
			newField.Name = "AREA_ID";
			newField.AliasName = "AREA_ID";
			newField.Type = esriFieldType.esriFieldTypeInteger;
			outputFields.AddField (newField);

			try{
				// Adds a field only once by name. Blob, date, geometry, GlobalID, GUID, OID and
				// raster fields still go into the output schema but are left out of the copy list,
				// so their values are not copied by ExecuteFunction.
				System.Action<IField> addOutputField = (IField field) =>
				{	if (outputFields.FindField(field.Name) == -1)
					{
						outputFields.AddField(field);
						if (!(field.Type == esriFieldType.esriFieldTypeBlob
							|| field.Type == esriFieldType.esriFieldTypeDate
							|| field.Type == esriFieldType.esriFieldTypeGeometry
							|| field.Type == esriFieldType.esriFieldTypeGlobalID
							|| field.Type == esriFieldType.esriFieldTypeGUID
							|| field.Type == esriFieldType.esriFieldTypeOID
							|| field.Type == esriFieldType.esriFieldTypeRaster))
						{ fldList.Add(field.Name); }
					}
				};

				//fields used by the query are needed to perform the search
				string[] queryFields = GetQueryFields(m_sqlQuery);
				if(queryFields!=null){
					for(int i=0;i<queryFields.Length;i++){
						int idx2=commonBoundaries.FindField(queryFields[i]);
						if (idx2 >= 0  && outputFields.FindField(queryFields[i])<0){
							IField queryField = (commonBoundaries.get_Field(idx2) as IClone).Clone () as IField;
							addOutputField(queryField);
						}
					}
				}

				// Summarization filters come from a query file on a BDS layer. Each matching
				// summarization becomes a double output field so the filtered values can be
				// stored.
				if (FiltersForSumms?.Filters != null)
				{
					foreach (var kvp in FiltersForSumms.Filters)
					{
						if (m_inGeographyLevel.IsSummarization(kvp.Key, out int ordinal))
						{
							IFieldEdit summField = new FieldClass() as IFieldEdit;
							summField.Name = m_inGeographyLevel.Summarizations[ordinal].Name;
							summField.AliasName = m_inGeographyLevel.Summarizations[ordinal].Alias;
							summField.Type = esriFieldType.esriFieldTypeDouble;
							addOutputField(summField);
						}
					}
				}
				//the shape field
				int shapeIdx = commonBoundaries.FindField(inputFC.ShapeFieldName);
				if (shapeIdx < 0)
				  throw new BAGPUserInfoException(80095 /* Geography layer contains no shape field */);
				IField shapeField = (commonBoundaries.get_Field(shapeIdx) as IClone).Clone() as IField;
				// The shape field is added last and outside the copy list; ExecuteFunction sets
				// geometry through the buffer's Shape instead.
				outputFields.AddField(shapeField);

				if(fldList.Count>0){
					outDemoFields = new string[fldList.Count];
					fldList.CopyTo(outDemoFields);
				}
				outOutputFields=outputFields;
			}
			catch{
				outOutputFields = null;
				outDemoFields = null;
			}
        } // GetOutputFields

		public FiltersForSummarizations FiltersForSumms { get; set; }

		/// <summary>
		/// Splits the given query into a list of tokens
		/// "Fld1 = 0"->{"Fld1","0"}
		/// </summary>
		/// <param name="sqlQuery"></param>
		/// <returns></returns>
		protected string[] GetQueryFields(string sqlQuery){
			// Only an empty string returns null here; a null query reaches the split, which throws
			// and is caught below, also giving null.
			if (sqlQuery==""){
				return null;
			}

			try{
				ArrayList words = new ArrayList();
				string block = "() =<>\"";
				char[] delimiters = block.ToCharArray();
				// Splits the field m_sqlQuery, not the sqlQuery argument; the null/empty check
				// above only covers the argument. Every token is kept, values and operators
				// included, so callers must match tokens against real field names, as
				// GetOutputFields does with FindField.
				string[] tokens = m_sqlQuery.Split(delimiters);
				if (tokens==null || tokens.Length==0){
					return null;
				}
				for (int i=0; i<tokens.Length; ++i){
					// Duplicate tokens are dropped, so each name appears once; empty strings from
					// adjacent delimiters are kept as one entry. Example: "A = 1 AND A = 2" gives
					// {"A","","1","AND","2"}.
					if (!words.Contains(tokens[i])){
						words.Add(tokens[i]);
					}
				}
				string[] queryFields = new string [words.Count];
				words.CopyTo(queryFields);
				return queryFields;
			}
			catch{
				return null;
			}
		}//GetQueryFields

		/// <summary>
		/// Returns the names of the fields that are in "fieldNames" and are not in "FC".
		/// NULL instead of empty list is returned
		/// </summary>
		/// <param name="fieldNames"></param>
		/// <param name="FC"></param>
		/// <returns></returns>
		protected string[] GetMissingFields(string[] fieldNames,IFeatureClass FC){
			// Returns null both for empty input and when nothing is missing, so callers test for
			// null only.
			if (fieldNames==null || fieldNames.Length==0){
				return null;
			}
			ArrayList missingList = new ArrayList();
			IFields objFields = FC.Fields;
			for (int i=0; i<fieldNames.Length; ++i){
				if (objFields.FindField(fieldNames[i])<0){
					missingList.Add(fieldNames[i]);
				}
			}
			if (missingList.Count==0){
				return null;
			}
			string[] missing = new string [missingList.Count];
			missingList.CopyTo(missing);
			return missing;
		}//GetMissingFields
#endregion BaseGPFunction_Members

	}//GPDemoCustomerProspecting
}//dalraRa.GpFunctions
