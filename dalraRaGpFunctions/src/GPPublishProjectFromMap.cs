/*
 * Publishes a map document file to the portal as a project. It creates a group and publishes the
 * map as a hosted feature service through a supporting toolbox tool. It then rewrites the service
 * definition with settings, layers, tables and relationships read from JSON files under the
 * install directory. Finally it retitles the item, moves it to the services folder, shares it with
 * the group and returns its item ID. Each created portal object pushes a delete delegate onto an
 * undo stack, and on failure ExecuteFunction reports the error and runs those delegates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.esriSystem;

using dalraRa.Common;
using dalraRa.Common.Portal;
using dalraRa.Common.Portal.AdministeringArcGISOnlineHostedServices;
using dalraRa.Common.Portal.CommonAuxiliaryClasses;
using dalraRa.Common.Portal.ManagingYourOrganization;
using dalraRa.Shared;

namespace dalraRa.GpFunctions
{
	[Guid("DEBECB39-8FB2-49B8-B356-456757D5FEDD")]
	[ProgId("dalraRa.Portal.GPPublishProjectFromMap")]
	public class GPPublishProjectFromMap : BaseGPFunction
	{
		#region Const

		public const string TOOL_NAME = "GPPublishProjectFromMap";

		private const string C_IN_MAP = "InMap";
		private const string C_IN_PROJECT_NAME = "InProjectName";
		private const string C_IN_SERVER_NAME = "InServerName";
		private const string C_IN_PROJECT_SERVICE_NAME = "InProjectServiceName";
		private const string C_IN_PROJECT_SERVICE_ALIAS = "InProjectServiceAlias";

		private const string C_OUT_PROJECT_ITEM_ID = "OutProjectServiceID";

		#endregion Const

		public GPPublishProjectFromMap()
		{
			m_name = TOOL_NAME;

			m_displayName = "Publish Project";
			m_category = "Portal";
			m_description = "Publish Project";
			m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;
		}

		public override IArray ParameterInfo
		{
			get
			{
				// The list is cleared first because this getter rebuilds every parameter on each
				// call, and repeated reads would otherwise append duplicates. ExecuteFunction
				// reads the values back by the same name constants.
				m_paramsSupport.Clear();
				IGPParameterEdit inMap = m_paramsSupport.CreateInputParam(C_IN_MAP, "Input map", new DEFileTypeClass());
				m_paramsSupport.AddParameter(inMap);

				IGPParameterEdit projectName = m_paramsSupport.CreateInputStringParam(C_IN_PROJECT_NAME, "Project name");
				m_paramsSupport.AddParameter(projectName);

				IGPParameterEdit server = m_paramsSupport.CreateInputStringParam(C_IN_SERVER_NAME, "Server name");
				m_paramsSupport.AddParameter(server);

				IGPParameterEdit projectServiceName = m_paramsSupport.CreateInputStringParam(C_IN_PROJECT_SERVICE_NAME, "Project service name");
				m_paramsSupport.AddParameter(projectServiceName);

				IGPParameterEdit projectServiceAlias = m_paramsSupport.CreateInputStringParam(C_IN_PROJECT_SERVICE_ALIAS, "Project service alias");
				m_paramsSupport.AddParameter(projectServiceAlias);

				IGPParameterEdit projectItemId = m_paramsSupport.CreateOutputParam(C_OUT_PROJECT_ITEM_ID, "Project item ID", new GPStringTypeClass());
				// Derived, so the user supplies nothing; it is filled only near the end of
				// PublishProjectInternal.
				projectItemId.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
				m_paramsSupport.AddParameter(projectItemId);

				return m_paramsSupport.Parameters;
			}
		}

		protected override void ExecuteFunction(IGPMessages messages)
		{
			base.ExecuteFunction(messages);

			string inMapFilePath = m_paramsSupport.GetGPValueAsText(C_IN_MAP);
			string projectName = m_paramsSupport.GetGPValueAsText(C_IN_PROJECT_NAME);
			string server = m_paramsSupport.GetGPValueAsText(C_IN_SERVER_NAME);
			string projectServiceName = m_paramsSupport.GetGPValueAsText(C_IN_PROJECT_SERVICE_NAME);
			string projectServiceAlias = m_paramsSupport.GetGPValueAsText(C_IN_PROJECT_SERVICE_ALIAS);

			var shareResult = PublishProjectInternal(messages, inMapFilePath, projectName, server, projectServiceName, projectServiceAlias);

			if (!shareResult.IsSucceeded)
			{
				messages.AddError(80292, shareResult.Error);

				// Stack enumeration is last-in first-out, so the service item is deleted before
				// the group that was created first. Exceptions from an undo delegate are
				// swallowed, and its return value is ignored, so the remaining delegates still
				// run.
				foreach (var undoFunc in shareResult.UndoStack)
					try
					{
						undoFunc();
					}
					catch { }
			}
		}

		private ShareResultInternal PublishProjectInternal(IGPMessages messages, string inputMapFilePath, string projectName, string server, string projectServiceName, string projectServiceAlias)
		{
			// Filled as steps succeed; every Fail returns it so the caller can roll back whatever
			// was created up to that point.
			var undoStack = new Stack<Func<bool>>();

			try
			{
				var projectConnection = new PortalProjectHelper();

				//Community group
				var groupCreationResult = projectConnection.CreateProjectGroupAsync(projectName).Result;
				if (!groupCreationResult.success)
					return ShareResultInternal.Fail("Failed to create " + projectName + " group", undoStack);
				var newGroupID = groupCreationResult.group.id;
				// Pushed only once the group exists, so a failure at any later step also deletes
				// the group.
				undoStack.Push(() => Community.DeleteGroupAsync(newGroupID).Result.success);

				//Publish hosted service
				var gpResult = CreateServiceFromMap(inputMapFilePath, projectName, server, projectServiceName);
				// A failed tool run goes through the Fail overload that collects the tool's own
				// error messages.
				if (gpResult.Status != esriJobStatus.esriJobSucceeded)
					return ShareResultInternal.Fail(gpResult, undoStack);

				//Find published item
				var objectId = gpResult.GetOutput(0).GetAsText();
				// The tool's first output is used as the portal item ID of the published service.
				var serviceUserItem = Content.ItemAsync(objectId).Result;
				undoStack.Push(() => projectConnection.DeleteUserItemByIDAsync(serviceUserItem.id).Result);

				// Sent as one partial definition update: the record cap, XSS input filtering and
				// editor tracking.
				string jsonDefinitionUpdate = @"{
					""maxRecordCount"" : 10000,
					""xssPreventionInfo"" : {""xssPreventionEnabled"" : true, ""xssPreventionRule"" : ""InputOnly"", ""xssInputRule"" : ""rejectInvalid""},
					""editorTrackingInfo"" : {""enableEditorTracking"" : true}
				}";

				//Set MaximumRecordCount to maximum possible value, as default 2000 records is not allowed to be returned
				var updateDefinitionResult = FeatureServices.UpdateDefinitonFeatureServiceAsync(serviceUserItem, jsonDefinitionUpdate).Result;
				if (!updateDefinitionResult.success)
					return ShareResultInternal.Fail(updateDefinitionResult.error.ToString(), undoStack);

				//Extend empty standard BA Feature Service with layers and tables
				var supportingServicesPath = System.IO.Path.Combine(GlobalProperties.InstallDir, "Business Analyst\\Support\\EmptyProject");
				var addToDefinitonJsonPath = System.IO.Path.Combine(supportingServicesPath, "ProjectLayers.json");
				var addToDefinitionJson = System.IO.File.ReadAllText(addToDefinitonJsonPath);
				var addToDefinitionResult = FeatureServices.AddToDefinitonFeatureServiceAsync(serviceUserItem, addToDefinitionJson).Result;
				if (!addToDefinitionResult.success)
					return ShareResultInternal.Fail(addToDefinitionResult.error.ToString(), undoStack);

				//Add relationches to the standard BA Feature Services
				var addRelationshipsJsonPath = System.IO.Path.Combine(supportingServicesPath, "AddRelationships.json");
				// The keys such as ":3" only match when the colon is directly followed by the
				// index, so whitespace is stripped from the whole template first, including any
				// inside string values.
				var addRelationshipsJson = System.IO.File
					.ReadAllText(addRelationshipsJsonPath)
					// Remove whitespace.
					.Replace(" ", "")
					.Replace("\t", "")
					.Replace(Environment.NewLine, "");
				// Layers then tables, in the order the previous call returned them; a position in
				// this list is the index the relationships template refers to.
				var layerAndTableIDs = addToDefinitionResult.layers.Concat(addToDefinitionResult.tables).Select(x => x.id.ToString()).ToList();
				// Maps each template index to the real ID. For example, with returned IDs [0, 1,
				// 5] the key ":2" becomes ":5".
				var replacementDictionary = Enumerable
					.Range(0, layerAndTableIDs.Count)
					.ToDictionary(x => ":" + x, x => ":" + layerAndTableIDs[x]);
				// Longest keys first, so ":10" is replaced before ":1" could split it into ":1"
				// plus "0".
				addRelationshipsJson = ReplaceMany(addRelationshipsJson, replacementDictionary.OrderByDescending(kv => kv.Key.Length).ToList());
				var addRelationshipsResult = FeatureServices.AddToDefinitonFeatureServiceAsync(serviceUserItem, addRelationshipsJson).Result;
				if (!addRelationshipsResult.success)
					return ShareResultInternal.Fail(addRelationshipsResult.error.ToString(), undoStack);

				//Rename hosted feature service
				var serviceUpdateProperties = new NameValueCollection
				{
					{"Type", "Feature Service"},
					{"TypeKeywords", "FeatureStorage"},
					{"Title", projectServiceAlias}
				};
				var serviceUpdateResult = Content.UpdateItemAsync(serviceUserItem, serviceUpdateProperties).Result;

				//Move hosted service into the project folder
				var projectFolder_id = projectConnection.GetServicesFolderIDAsync().Result;
				var moveResult = Content.MoveItemAsync(serviceUserItem.id, projectFolder_id).Result;

				//Share published item with group
				var shareParameters = new ShareParameters(isPublic: false, isOrg: false, groups: new[] { newGroupID });
				var shareServiceResult = Content.ShareItemAsItemOwnerAsync(serviceUserItem.id, shareParameters).Result;

				//Outputs
				m_paramsSupport.SetStringValue(C_OUT_PROJECT_ITEM_ID, serviceUserItem.id);
			}
			catch (Exception ex)
			{
				// Exceptions, including those rethrown by the blocking .Result calls, become a
				// failure that still carries the undo stack.
				return ShareResultInternal.Fail(ex.Message, undoStack);
			}

			// Success carries an empty undo stack, so ExecuteFunction has nothing to roll back.
			return ShareResultInternal.Success();
		}

		private IGeoProcessorResult CreateServiceFromMap(string inputMapFilePath, string projectName, string server, string projectServiceName)
		{
			// The map is edited and saved as a copy in a temporary directory, so the input file on
			// disk is left as it was.
			using (var tmpDir = new TempDirectory(false))
			{
				//Save map as anonymous mxd and change it's spatial referece to strategic
				var sanitizedMapPath = Path.Combine(tmpDir.Path, "ProjectDataMap.mxd");
				var mapDocument = new MapDocumentClass();
				mapDocument.Open(inputMapFilePath);
				var map = mapDocument.get_Map(0);
				map.Name = projectName;
				map.Description = "BA shared " + projectName;
				((IDocumentInfo2) mapDocument).Comments = "BA shared " + projectName;
				map.SpatialReference = SRUtilities.CreateProjectedCoordinateSystem(3857);  //WebMercator
				// The tool reads this saved copy, not the open document, so saving must come
				// before the run.
				mapDocument.SaveAs(sanitizedMapPath, false, false);
				mapDocument.Close();

				//Run GP tool with it's input path
				var GP = new Geoprocessor { OverwriteOutput = true };
				AddBASupportingToolbox(GP);
				// Positional arguments for the tool: map path, server, service name, in this
				// order.
				var paramValues = new VarArrayClass();
				paramValues.Add(sanitizedMapPath);
				paramValues.Add(server);
				paramValues.Add(projectServiceName);
				// Because the return sits inside both using blocks, the toolbox cleanup and the
				// temporary directory disposal happen after Execute has finished.
				using (new AutoCleanup(() => RemoveBASupportingToolbox(GP)))
					return GP.Execute("BAPublishMXDAsFeatureService", paramValues, m_trackCancel) as IGeoProcessorResult;
			}
		}

		/// <summary>
		/// Splits the source on the first key, recurses on each piece with the remaining pairs,
		/// then joins with the first value, so inserted values are never scanned again. For
		/// "a:1b:10" with pairs (":10", ":7") then (":1", ":4"), splitting gives "a:1b" and "".
		/// These become "a:4b" and "", and the join yields "a:4b:7". An empty pair list returns the
		/// source unchanged.
		/// </summary>
		string ReplaceMany(string source, IEnumerable<KeyValuePair<string, string>> replaceValues)
		{
			if (!replaceValues.Any()) return source;

			var replaceValuesArr = replaceValues.First();

			var sourceSplits = source.Split(new string[] { replaceValuesArr.Key }, StringSplitOptions.None);
			var sourceSplitsReplaced = sourceSplits.Select(x => ReplaceMany(x, replaceValues.Skip(1)));
			return String.Join(replaceValuesArr.Value, sourceSplitsReplaced);
		}

		private void AddBASupportingToolbox(Geoprocessor gp)
		{
			// An empty first entry from the listing means the toolbox is not loaded yet, so it is
			// added only then.
			var enumList = gp.ListToolboxes(Utilities.BASupportingToolboxName);
			if (string.IsNullOrEmpty(enumList.Next()))
				gp.AddToolbox(Utilities.BASupportingToolboxPath);
		}

		private void RemoveBASupportingToolbox(Geoprocessor gp)
		{
			// Removed only when it is currently listed.
			var enumList = gp.ListToolboxes(Utilities.BASupportingToolboxName);
			if (!string.IsNullOrEmpty(enumList.Next()))
				gp.RemoveToolbox(Utilities.BASupportingToolboxPath);
		}
	}
}
