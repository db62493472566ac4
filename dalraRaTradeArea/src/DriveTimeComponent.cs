/*
 * Builds drive-time or drive-distance trade areas around store locations, as a wizard component
 * inside ArcMap. Init adds the wizard pages, and the collected choices come back as
 * resultProperties to ExecuteInForeground or ExecuteInBackground. Both paths call
 * PreExecutionActions and fill the tool's parameters through the shared SetCommonParams. Both then
 * reach PostExecutionActions. The foreground path either runs the GPDriveTime function directly or
 * stores it as a deferred task, optionally with a linked reports tool. The background path runs
 * the named script through the extension's component processor and calls PostExecutionActions from
 * the completion event.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using System.Drawing;

using dalraRa.Common;

using dalraRa.TradeArea;

using BAInterfaces;
using ESRI.ArcGIS.Carto;

namespace dalraRa.TradeArea
{
    /// <summary>
    /// With ClassInterfaceType.None, COM sees only the implemented interfaces; this Guid is the
    /// CLSID that RegisterFunction reads back through t.GUID.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("50393BF4-8795-4edb-A6C5-BBFD12333ADA")]
    public class DriveTimeComponent : BaseTAWithReportsComponent
    {
        private const string CATEGORY = "Trade areas";
        /// <summary>
        /// Also saved as ItemTypeName on deferred items, so it names the item type as well as the
        /// command.
        /// </summary>
        private const string NAME = "Drivetime / Drive-distance";
        /// <summary>
        /// Also written as ItemTypeCategory on deferred items.
        /// </summary>
        private const string SUBCATEGORY = "Popular Trade Areas";
        private const string PGUID = "F0B0A9B3-BFD5-42a2-BEDD-D93ABAC7A0F6";
        /// <summary>
        /// Used both to look up the script tool's parameter list and to name the background
        /// process, so both refer to one registered tool.
        /// </summary>
        private const string SCRIPT_NAME = "DriveTimeScript";

        //bitmaps
        Bitmap bmp, largeBmp;

        //Screen tip stuff
        uint INDEX = 3;
        /// <summary>
        /// These literal defaults are overwritten in the constructor; CAPTION also serves as
        /// DefaultItemName.
        /// </summary>
        string HINT = "";
        string CAPTION = "Drivetime / Drive-distance";

        //******************************************************
        //Constructors...
        //******************************************************
        public DriveTimeComponent()
        {
            // Resource strings are read once per instance, at construction.
            HINT = RMW.GetStr("IDS_DRIVETIMEPOLYGONS_HINT", this);
            CAPTION = RMW.GetStr("IDS_DRIVETIMEPOLYGONS_CAPTION", this);
        }

        //******************************************************
        //Overrides...
        //******************************************************
        public override int LoadBitmap
        {
            get
            {
                // The name is the namespace-qualified path of an embedded .bmp and must match the
                // manifest resource exactly.
                string strResName = "dalraRa.TradeArea.res." + "DriveTimeWiz" + ".bmp";
                // This local bmp shadows the field and nothing is cached, so each read of
                // LoadBitmap reloads the stream and builds a new Bitmap.
                Bitmap bmp = new Bitmap(this.GetType().Assembly.GetManifestResourceStream(strResName));
                // GetHbitmap creates a new GDI handle on every call; ToInt32 narrows it to the int
                // the interface returns.
                return (bmp.GetHbitmap()).ToInt32();
            }
        }

        public override string DefaultItemName { get { return CAPTION; } }
        public override uint Index { get { return INDEX; } }
        public override string Subcategory { get { return SUBCATEGORY; } }
        public override string Name { get { return NAME; } }
        public override string Category { get { return CATEGORY; } }
        public override string ParentGUID { get { return PGUID; } }
        public override string Caption { get { return CAPTION; } }
        public override string Hint { get { return HINT; } }

        public override int Bitmap
        {
            get
            {
                // The image is loaded only on first read and kept in the field, but a fresh handle
                // is still created on every read below.
                if (bmp == null)
                    bmp = LoadImage("dalraRa.TradeArea.res.BusinessTradeAreaDriveTime16.png");
                return (bmp.GetHbitmap()).ToInt32();
            }
        }

        public override int LargeBitmap
        {
            get
            {
                if (largeBmp == null)
                    largeBmp = LoadImage("dalraRa.TradeArea.res.BusinessTradeAreaDriveTime32.png");
                return (largeBmp.GetHbitmap()).ToInt32();
            }
        }

        public override bool Enabled
        {
            get
            {
                // Read again on every query, so the command turns on or off with the factory's
                // current ability to build a drive-time solver.
                return BAServiceAreaSolversFactory.CanBuildDriveTime();
            }
        }

        /// <summary>
        /// Executes component in background with DriveTime script.
        /// </summary>
        /// <param name="resultProperties">Parameters of component execution
        /// (<b>PropertySet</b> object.</param>
        /// <param name="wizardParams">The <b>PropertySet</b> object
        /// with wizard-specific info to be appended to resulting item properties
        /// (e.g., PROPERTYNAME-STEPNAME pairs).</param>
        /// <remarks>All parameters wizard specific in <i>resultProperties</i> should be right named
        /// (i.e., have right names :).
        /// <i>wizardParams</i> is a PropertySet object with wizard-specific
        /// info (step names and one-for-wizard-instance objects in MetaData
        /// properties).</remarks>
        override public void ExecuteInBackground(IPropertySet resultProperties, IPropertySet wizardParams)
        {
            IMouseCursor cursor = new MouseCursorClass();
            // The hourglass is set before any work, and the finally block restores the default
            // even when an exception escapes.
            cursor.SetCursor(2); //esriControlsMousePointer.esriPointerHourglass	= 2

            // CreditsWindow is created in Init; the null check covers calls made before Init.
            if (CreditsWindow != null)
                CreditsWindow.ShowLastResultsAsync();

            try
            {
                PreExecutionActions(resultProperties, wizardParams);

                // The as-cast gives null when item is not a multi-layer item; SetScriptParameters
                // then fails on item.MainLayerPath, and that failure is wrapped below.
                IArray parameters = this.SetScriptParameters(item as IBAMultiLayerItem, resultProperties);

                // Parameters are converted in index order, so each position in Params matches the
                // script's parameter order.
                int cParams = parameters.Count;
                IVariantArray Params = new VarArrayClass();
                // add empty variants to use them in ExecuteGPTool function
                for (int i = 0; i < cParams; i++)
                {
                    //checking if parameter has empty value
                    IGPParameter par = parameters.get_Element(i) as IGPParameter;
                    string val = par.Value.GetAsText();
                    // An empty text value becomes "#", the geoprocessing placeholder for an
                    // unspecified parameter. For example, values ["C:\a.shp", "", "true"] become
                    // ["C:\a.shp", "#", "true"].
                    Params.Add(!string.IsNullOrEmpty(val) ? val : "#");
                }


                BAComponentProcess proc = new BAComponentProcess(SCRIPT_NAME, Params);
                // The handler runs when the process reports completion and captures
                // resultProperties, wizardParams and parameters. It forwards the real job status,
                // whereas the foreground path always passes esriJobSucceeded.
                proc.ComponentExecuted += delegate(object self, BAComponentExecutedEventArgs e)
                {
                    this.PostExecutionActions(resultProperties, wizardParams, parameters, e.GPResult.Status);
                };

                IBAComponentProcessor proc2 = ((IBAComponentManager)Utilities.GetBAExtension()).ComponentProcessor;
                // The finally block resets the cursor once Execute returns, whether or not the
                // script has finished by then.
                proc2.Execute(proc);
            }
            catch (CancelException)
            {
                // Cancellation is rethrown unchanged so it is not wrapped as a failure; this catch
                // must stay ahead of catch (Exception).
                throw;
            }
            catch (Exception err)
            {
                // Any other error is wrapped with the component name, and the original is kept as
                // the inner exception.
                throw new BAException("Failed to execute " + this.Name, err);
            }
            finally
            {
                cursor.SetCursor(0); //esriControlsMousePointer.esriPointerDefault = 0
            }
        }

        /// <summary>
        /// Executes this component in the foreground with GPDriveTime function.
        /// </summary>
        /// <param name="resultProperties">Parameters of component execution
        /// (<b>PropertySet</b> object.</param>
        /// <param name="wizardParams">The <b>PropertySet</b> object
        /// with wizard-specific info to be appended to resulting item properties
        /// (e.g., PROPERTYNAME-STEPNAME pairs).</param>
        /// <remarks>All parameters wizard specific in <i>resultProperties</i> should be right named
        /// (i.e., have right names :).
        /// <i>wizardParams</i> is a PropertySet object with wizard-specific
        /// info (step names and one-for-wizard-instance objects in MetaData
        /// properties).</remarks>
        override public void ExecuteInForeground(IPropertySet resultProperties, IPropertySet wizardParams)
        {
       		IMouseCursor cursor = new MouseCursorClass();
            cursor.SetCursor(2); //esriControlsMousePointer.esriPointerHourglass	= 2
            string strFile = string.Empty;
            if (CreditsWindow != null)
                CreditsWindow.ShowLastResultsAsync();
            try
            {
                PreExecutionActions(resultProperties, wizardParams);

                IGPFunction func = null;
                IArray Params = null;
                func = new dalraRa.GpFunctions.GPDriveTime();
                // Params is the array that Validate, DeferTask and ExecuteGPFunction receive;
                // SetCommonParams writes values through the function's ParamsSupport.
                Params = func.ParameterInfo;
                var paramsSupport = ((BaseGPFunction)func).ParamsSupport;
                // This one path serves as OutputFeatureClass, as the base of the traversed-streets
                // path, and as the reports input.
                var resultantPath = DBUtilitiesDesktop.GetMainFeatureClassPathByLayerPath(((IBAMultiLayerItem)item).MainLayerPath);
                // Adapts GetProperty to a Func, so SetCommonParams can serve both this path and
                // SetScriptParameters.
                Func<string, object> getResultProperty = resPropName => GetProperty(resPropName, resultProperties);
                SetCommonParams(paramsSupport, getResultProperty, resultantPath);

                // Validation comes before the defer/execute branch, so both deferred tasks and
                // direct runs go through the same check.
                IGPMessages gpMsg = func.Validate(Params, false, null);
                GPFunctionUtilities.CheckMessages(gpMsg);

                if (defer) //Defer execution of function
                {
                    //DeferTask
                    System.Type oType = ComTypeFinder.FromProgID("dalraRa.TradeArea.DriveTimeComponent");
                    IBADeferredTaskItem deferredItem = DeferTask(Utilities.GetActiveProject(m_application), deferredTaskName,
                        itemName, TaskTypes.TradeArea, oType.GUID.ToString(), func, Params, false);

                    // The parameter names here must match those set in SetCommonParams:
                    // OutputFeatureClass, and OutTraveseFeatureClass below.
                    deferredItem.AddOutputToDisplay("CommonFunctionTool", "OutputFeatureClass");

                    // if traced streets needed
                    bool CreateTraversed = (bool)GetProperty("CreateTraversed", resultProperties);
                    // The traversed-streets output is displayed only when requested, just as
                    // SetCommonParams sets that output only when CreateTraversed is true.
                    if (CreateTraversed)
                        deferredItem.AddOutputToDisplay("CommonFunctionTool", "OutTraveseFeatureClass");

                    //add reports component to link reports
                    if (createRep)
                    {
                        //Create the reports component and prepare it
                        Reports.TAReportsComponent reportsComponent = new Reports.TAReportsComponent(false);
                        // The reports component gets the same Params and output path as the
                        // drive-time tool; AREA_ID and RING are fixed tags, and the store tag
                        // comes from the chosen ID field.
                        reportsComponent.Application = m_application;
                        reportsComponent.TAParams = Params;
                        reportsComponent.InPath = resultantPath;
                        reportsComponent.AreaIDTag = "AREA_ID";
                        reportsComponent.StoreIDTag = (string)GetProperty("StoresIDField", resultProperties);
                        reportsComponent.RingIDTag = "RING";

                        SetSummarizationOptionToTAReportsComponent(reportsComponent, resultProperties);
                        reportsComponent.ValidateParameters(resultProperties);
                        // Registered under the name "ReportsTool", which the dependency below
                        // refers to.
                        deferredItem.AddTool(reportsComponent.OutFunction, reportsComponent.OutParameters, "ReportsTool");

                        SetReportValuesForDeferExecution(
                            deferredItem.Name, resultProperties, true);
                        // Feeds the drive-time OutputFeatureClass into the reports
                        // InputFeatureLayer, so the reports use the trade areas this task
                        // generates.
                        deferredItem.AddDependencyToParam("CommonFunctionTool", "OutputFeatureClass", "ReportsTool", "InputFeatureLayer");
                    }

                    try
                    {
                        // A failure to assign the wizard parameters is swallowed, so saving
                        // continues.
                        item.Parameters = wizardParams;
                    }
                    catch { }
                    ((IBACategorizedItem)item).ItemTypeCategory = SUBCATEGORY;
                    ((IBACategorizedItem)item).ItemTypeName = NAME;
                    item.Comments = comments;

                    ((IBAPersistentItem)item).Save();
                    bool bModifiedResults = false;
                    try
                    {
                        // FORCE DEFER is optional. If the read or cast fails, the flag stays false
                        // and the plain deferred message is shown; true selects the modified
                        // message.
                        bModifiedResults = (bool)GetProperty("FORCE DEFER", resultProperties);
                    }
                    catch { }
                    if (!bModifiedResults)
                        Utilities.ShowMessage(GPFunctionUtilities.MSG_SUCCESSEFULL_DEFERED);
                    else
                        Utilities.ShowMessage(GPFunctionUtilities.MSG_SUCCESSEFULL_MODIFIED_DEFERED);
                }
                else //Execute the darn thing
                {
                    // The default cursor is shown while the function runs, and the hourglass
                    // returns for post-processing.
                    cursor.SetCursor(0);
                    ExecuteGPFunction(func, Params);
                    cursor.SetCursor(2);
                    // Succeeded is passed directly because this line is reached only when
                    // ExecuteGPFunction returned without throwing.
                    PostExecutionActions(resultProperties, wizardParams, Params, esriJobStatus.esriJobSucceeded);
                }
            } //try
            catch (CancelException)
            {
                throw;
            }
            catch (Exception err)
            {
                throw new BAException("Failed to execute " + this.Name, err);
            }
            finally
            {
                if (!string.IsNullOrEmpty(strFile))
                    System.IO.File.Delete(strFile);
                cursor.SetCursor(0);
            }
        }

        /// <summary>
        /// Initializes component.
        /// </summary>
        /// <param name="Application">Current application.</param>
        /// <param name="propertySet">PropertySet with user-provided initialization.</param>
        /// <returns>0 if successfull.</returns>
        override public int Init(object Application, IPropertySet propertySet)
        {
            // Base initialization runs before any pages are added.
            base.Init(Application, propertySet);

            string strPageTitle = RMW.GetStr("IDS_TRADE_AREA_WIZARD", this);
            CreditsWindow = new CreditsWindow();

            // The second AddPage argument is the preceding page. The chain is store layer page,
            // then drive-time radius page, then the trade-area name page after it.
            IBA9WizardPage sl =
                        AddPage(new BaseWizardPage.LightWeightPageDelegate(typeof(dalraRa.CommonPages.StoreLayerPage)),
                                                    null, strPageTitle);
            IBA9WizardPage driveTime =
                        AddPage(new BaseWizardPage.LightWeightPageDelegate(typeof(DriveTimeRadiusPage)),
                                                    sl, strPageTitle);
            AddTANamePage(driveTime, false, true, strPageTitle);

            // Always returns 0; failures surface as exceptions instead.
            return 0;
        }

        /// <summary>
        /// Shared by both execution paths: it reads the wizard properties by fixed keys and writes
        /// tool parameters by name. Each (bool) cast needs the property to hold a boolean, and a
        /// null value makes the unboxing throw.
        /// </summary>
        static void SetCommonParams(
            BaseGPFunction.GPParametersSupport paramsSupport, Func<string, object> getResultProperty, string resultantPath)
        {
            IFeatureLayer layer = (IFeatureLayer)getResultProperty("StoresLayer");
            paramsSupport.SetFeatureLayer("InputFeatureLayer", layer);

            string idField = (string)getResultProperty("StoresIDField");
            paramsSupport.SetFieldValue("IDField", idField);

            var storesWay = (string)getResultProperty("StoresWay");
            var idValue = (string)getResultProperty("StoresIDValue");
            paramsSupport.SetSitesFilterValue(storesWay, idValue);

            bool createTracesStreets = (bool)getResultProperty("CreateTraversed");
            paramsSupport.SetBoolValue("ShowTraverceStreets", createTracesStreets);

            paramsSupport.SetBoolValue("JoinStreetAttr", (bool)getResultProperty("JoinAttribute"));

            // RingsDefinition must hold a DriveTimeInfo; its RingSize and SelectedUnit strings are
            // written as text into Radius and MeasureUnits.
            var driveTimeInfo = (dalraRa.Controls.GPControls.DriveTimeInfo)getResultProperty("RingsDefinition");

            paramsSupport.Name2Parameter("Radius").Value.SetAsText(driveTimeInfo.RingSize);
            paramsSupport.Name2Parameter("MeasureUnits").Value.SetAsText(driveTimeInfo.SelectedUnit);
            paramsSupport.SetBoolValue("Donut", (bool)getResultProperty("DONUT"));
            paramsSupport.SetBoolValue("BorderShape", (bool)getResultProperty("DriveTimeBorderShape"));
            paramsSupport.SetStringValue("Solver_Id", (string)getResultProperty("Solver_ID"));

            paramsSupport.SetBoolValue("RemoveOverlap", (bool)getResultProperty("REMOVE_OVERLAP"));

            paramsSupport.PackFeatureClassArrayToMultiValue("BarrierFeatureClasses", UtilitiesDesktop.GetAllBarrierFeatureClasses());

            if (createTracesStreets)
            {
                string netFeatureClassPath = resultantPath;
                // Derives the traversed-streets output from the main output. For example,
                // C:\d\ta.shp gives C:\d\ta_net.shp, and C:\d\x.gdb\ta gives C:\d\x.gdb\ta_net.
                // The match is case-sensitive, so ta.SHP gives ta.SHP_net.
                if (netFeatureClassPath.EndsWith(".shp"))
                {
                    netFeatureClassPath = netFeatureClassPath.Substring(0, netFeatureClassPath.Length - ".shp".Length) + "_net.shp";
                }
                else
                {
                    netFeatureClassPath += "_net";
                }
                paramsSupport.SetDEFeatureClassValue("OutTraveseFeatureClass", netFeatureClassPath);
            }

            paramsSupport.SetDEFeatureClassValue("OutputFeatureClass", resultantPath);
            string travelMode = (string)getResultProperty("TravelMode");
            paramsSupport.SetStringValue("TravelMode", travelMode);
        }

        /// <summary>
        /// Required method for Category registration
        /// Registering stuff in category.
        /// </summary>
        /// <param name="t">Type</param>
        [ComRegisterFunction, ComVisible(false)]
        public static void RegisterFunction(Type t)
        {
            // Guid.ToString() returns the GUID without braces, so they are added to form the HKCR
            // CLSID key path. If the key does not exist, nothing is written.
            string sKeyName = "CLSID\\{" + t.GUID.ToString() + "}" + "\\" + "Implemented Categories";
            Microsoft.Win32.RegistryKey key =
                        Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(sKeyName, true);
            if (key != null)
            {
                // This category GUID must stay identical to the one removed in UnregisterFunction.
                key.CreateSubKey("{71CDAEFC-90FA-44e5-A16F-129921B32E74}");
            }
        }

        /// <summary>
        /// Required method for Category unregistration
        /// Removing stuff in category.
        /// </summary>
        /// <param name="t">Type</param>
        [ComUnregisterFunction, ComVisible(false)]
        public static void UnregisterFunction(Type t)
        {
            string sKeyName = @"CLSID\{" + t.GUID.ToString() + @"}\" + @"Implemented Categories";
            Microsoft.Win32.RegistryKey key =
                        Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(sKeyName, true);
            if (key != null)
            {
                // DeleteSubKey with one argument throws when the subkey is absent, so
                // unregistering twice fails on the second call.
                key.DeleteSubKey("{71CDAEFC-90FA-44e5-A16F-129921B32E74}");
            }
        }

        /// <summary>
        /// Set parameters for DriveTime script
        /// </summary>
        private IArray SetScriptParameters(IBAMultiLayerItem item, IPropertySet resultProperties)
        {
            // The script tool's own parameter list is the template. SetCommonParams fills it by
            // name, so the script must declare the same names as GPDriveTime, plus
            // in_analysis_extent.
            IArray Parameters = UtilitiesDesktop.FindGPTool(SCRIPT_NAME).ParameterInfo;
            BaseGPFunction.GPParametersSupport parameters = new BaseGPFunction.GPParametersSupport(null);

            // Initialize parameters
            parameters.AddRangeParameters(Parameters);

            var resultantPath = DBUtilitiesDesktop.GetMainFeatureClassPathByLayerPath(item.MainLayerPath);
            Func<string, object> getResultProperty = resPropName => GetProperty(resPropName, resultProperties);
            SetCommonParams(parameters, getResultProperty, resultantPath);

            // Set Analysis Extent
            IFeatureClass analysisFC = BaseComponent.CreateAnalysisExtentFeatureClass(item);
            parameters.SetValueAsText("in_analysis_extent",
                DBUtilities.GetDatasetFilePath(analysisFC as IDataset));
            // return new list of parameters
            return parameters.Parameters;
        }
    }
}
