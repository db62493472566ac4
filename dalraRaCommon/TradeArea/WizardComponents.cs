using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using BAInterfaces;
using dalraRa.Common;
using dalraRa.Common.DataAccess;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace BAInterfaces
{
    /// <summary>An output item of a project: the parameters it was made with and the user's comments.</summary>
    public partial interface IBAItem
    {
        string Name { get; }
        IPropertySet Parameters { get; set; }
        string Comments { get; set; }
    }

    /// <summary>An item of layers: the layer file of its main layer.</summary>
    public partial interface IBAMultiLayerItem
    {
        string MainLayerPath { get; }
    }

    public partial interface IBAPersistentItem
    {
        void Save();
    }

    public partial interface IBACategorizedItem
    {
        string ItemTypeCategory { get; set; }
        string ItemTypeName { get; set; }
    }

    /// <summary>A task kept in the project to be run later: its tools, their outputs shown and the links between them.</summary>
    public partial interface IBADeferredTaskItem : IBAItem
    {
        void AddTool(IGPFunction function, IArray parameters, string toolName);
        void AddOutputToDisplay(string toolName, string parameterName);
        void AddDependencyToParam(string fromTool, string fromParameter, string toTool, string toParameter);
    }

    /// <summary>Runs the components' processes (the product's extension hands it out).</summary>
    public partial interface IBAComponentProcessor
    {
        void Execute(dalraRa.TradeArea.BAComponentProcess process);
    }

    public partial interface IBAComponentManager
    {
        IBAComponentProcessor ComponentProcessor { get; }
    }

    /// <summary>A page of the product's wizard: its title and the page before it.</summary>
    public partial interface IBA9WizardPage
    {
        string Title { get; }
        Type PageType { get; }
        IBA9WizardPage Previous { get; }
    }
}

namespace dalraRa.Common
{
    /// <summary>The kinds of deferred tasks.</summary>
    public enum TaskTypes
    {
        TradeArea,
        Report,
        Analysis,
    }

    public static partial class GPFunctionUtilities
    {
        public static readonly string MSG_SUCCESSEFULL_DEFERED = RMW.GetStr("IDS_MSG_SUCCESSEFULL_DEFERED", typeof(GPFunctionUtilities));
        public static readonly string MSG_SUCCESSEFULL_MODIFIED_DEFERED = RMW.GetStr("IDS_MSG_SUCCESSEFULL_MODIFIED_DEFERED", typeof(GPFunctionUtilities));
    }

    public static partial class Utilities
    {
        /// <summary>The project the application works in: the repository's active project.</summary>
        public static Project GetActiveProject(IApplication application)
        {
            return Repository2.ActiveProject;
        }

        /// <summary>A message for the user (to the console when no desktop application shows it).</summary>
        public static void ShowMessage(string message)
        {
            MsgUtilities.ShowMessage(message);
        }
    }

    public static partial class UtilitiesDesktop
    {
        /// <summary>A tool of the product's toolbox (its script tools, in dalraRa.Toolbox), by name.</summary>
        public static IGPFunction FindGPTool(string name)
        {
            var type = typeof(UtilitiesDesktop).Assembly.GetType("dalraRa.Toolbox." + name);
            if (type == null) throw new BAException("The product's toolbox has no tool " + name);
            return (IGPFunction)Activator.CreateInstance(type);
        }

        /// <summary>A tool of the product's GP functions (dalraRa.GpFunctions), by its class name; its assembly is loaded when not yet.</summary>
        public static IGPFunction CreateGPFunction(string className)
        {
            return (IGPFunction)Activator.CreateInstance(Type.GetType("dalraRa.GpFunctions." + className + ", dalraRaGpFunctions", true));
        }

        /// <summary>The feature class of the map's "Network Barriers" layer; null when there is none.</summary>
        public static IFeatureClass[] GetAllBarrierFeatureClasses()
        {
            var layer = GetBarrierLayer(GetApplication()) as IFeatureLayer;
            return layer == null || layer.FeatureClass == null ? null : new[] { layer.FeatureClass };
        }
    }

    /// <summary>The product's extension hands out the processor of the wizard components' processes.</summary>
    public partial class BAExtension : IBAComponentManager
    {
        public IBAComponentProcessor ComponentProcessor { get { return new dalraRa.TradeArea.BAComponentProcessor(); } }
    }

    public static partial class DBUtilitiesDesktop
    {
        public static ILayer OpenLayerFile(string path)
        {
            var file = new LayerFileClass();
            file.Open(path);
            return file.Layer;
        }

        /// <summary>The feature class of an item's main layer: the one its layer file names, else the layer's name in the project's geodatabase.</summary>
        public static string GetMainFeatureClassPathByLayerPath(string layerPath)
        {
            if (File.Exists(layerPath))
            {
                var layer = OpenLayerFile(layerPath) as IFeatureLayer;
                if (layer != null && layer.FeatureClass != null) return DBUtilities.GetFeatureClassPath(layer.FeatureClass);
            }
            var folder = Path.GetDirectoryName(layerPath);
            var project = new Project(Path.GetDirectoryName(folder));
            return Path.Combine(project.Path, project.Name + ".gdb", Path.GetFileNameWithoutExtension(layerPath));
        }
    }

    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            public void SetFeatureLayer(string name, IFeatureLayer layer)
            {
                var p = (IGPParameterEdit)Name2Parameter(name);
                if (p != null) p.Value = m_gpUtilities.MakeGPValueFromObject(layer);
            }

            /// <summary>The stores the tool works on: ALL, SELECTED, or one store (the ID value) as SINGLE.</summary>
            public void SetSitesFilterValue(string way, string idValue)
            {
                SetValueAsText(ALL_OR_SINGLE_OR_SELECTED, string.IsNullOrEmpty(way) ? "ALL" : way);
                if (way == "SINGLE")
                {
                    SetValueAsText(BY_ID_OR_BY_NAME, "ID");
                    SetValueAsText(SINGLE_SITE, idValue);
                }
            }

            public void PackFeatureClassArrayToMultiValue(string name, IFeatureClass[] featureClasses)
            {
                var p = (IGPParameterEdit)Name2Parameter(name);
                if (p == null || featureClasses == null) return;
                var mv = new GPMultiValueClass { MemberDataType = new GPFeatureLayerTypeClass() };
                foreach (var fc in featureClasses) mv.AddValue(m_gpUtilities.MakeGPValueFromObject(new FeatureLayerClass { FeatureClass = fc, Name = ((IDataset)fc).Name }));
                p.Value = mv;
            }

            public void SetDEFeatureClassValue(string name, string path)
            {
                var p = (IGPParameterEdit)Name2Parameter(name);
                if (p != null) p.Value = new DEFeatureClassClass { CatalogPath = path };
            }
        }
    }
}

namespace dalraRa.Controls.GPControls
{
    /// <summary>The drive time sizes and unit the wizard's drive time page gives (sizes separated by ';').</summary>
    public partial class DriveTimeInfo
    {
        public string RingSize { get; set; }
        public string SelectedUnit { get; set; }
    }
}

namespace dalraRa.TradeArea
{
    /// <summary>A page of the trade-area wizard.</summary>
    public partial class BaseWizardPage : IBA9WizardPage
    {
        /// <summary>Makes a page of the type when the wizard shows it.</summary>
        public partial class LightWeightPageDelegate
        {
            public LightWeightPageDelegate(Type pageType) { PageType = pageType; }
            public Type PageType { get; private set; }
        }

        public string Title { get; internal set; }
        public Type PageType { get; internal set; }
        public IBA9WizardPage Previous { get; internal set; }
    }

    /// <summary>The wizard page that names the trade area and where it goes.</summary>
    public partial class TANamePage : BaseWizardPage { }

    /// <summary>The drive time page: sizes, unit, solver and options.</summary>
    public partial class DriveTimeRadiusPage : BaseWizardPage { }

    /// <summary>Shows the credits the last online requests used; nothing online is used here, so it has none to show.</summary>
    public partial class CreditsWindow
    {
        public void ShowLastResultsAsync() { }
    }

    /// <summary>A tool run in the background process, with its values as text; says when it is done.</summary>
    public partial class BAComponentProcess
    {
        public BAComponentProcess(string toolName, IVariantArray parameters)
        {
            ToolName = toolName;
            Parameters = parameters;
        }

        public string ToolName { get; private set; }
        public IVariantArray Parameters { get; private set; }
        public event EventHandler<BAComponentExecutedEventArgs> ComponentExecuted;

        public void OnExecuted(IGPMessages messages, esriJobStatus status)
        {
            ComponentExecuted?.Invoke(this, new BAComponentExecutedEventArgs { GPResult = new BAGPResult { Messages = messages, Status = status } });
        }
    }

    /// <summary>
    /// Runs a component's process in the background process (this one, see BABackgroundGP): the toolbox tool with the
    /// process's values ("#" keeps the default); then the process says it is executed, with the job's status.
    /// </summary>
    public partial class BAComponentProcessor : IBAComponentProcessor
    {
        public void Execute(BAComponentProcess process)
        {
            var tool = UtilitiesDesktop.FindGPTool(process.ToolName);
            var parameters = tool.ParameterInfo;
            for (int i = 0; i < parameters.Count; i++)
            {
                var param = (IGPParameterEdit)parameters.get_Element(i);
                if ((string)process.Parameters.get_Element(i) != "#") param.Value = param.DataType.CreateValue((string)process.Parameters.get_Element(i));
            }
            var messages = new GPMessagesClass();
            tool.Execute(parameters, new TrackCancelClass(), new GPEnvironmentManagerClass(), messages);
            bool failed = Enumerable.Range(0, messages.Count).Any(i => messages.GetMessage(i).IsError());
            process.OnExecuted(messages, failed ? esriJobStatus.esriJobFailed : esriJobStatus.esriJobSucceeded);
        }
    }

    public partial class BAGPResult
    {
        public IGPMessages Messages { get; set; }
        public esriJobStatus Status { get; set; }
    }

    public partial class BAComponentExecutedEventArgs : EventArgs
    {
        public BAGPResult GPResult { get; set; }
    }

    /// <summary>
    /// A trade area item of the active project, kept in its "Trade Areas" folder: saving writes its category, type,
    /// comments and the wizard's parameters there ("name.item"); its main layer's data is in the project's geodatabase.
    /// </summary>
    public partial class TradeAreaItem : IBAItem, IBAMultiLayerItem, IBAPersistentItem, IBACategorizedItem
    {
        public TradeAreaItem(Folder folder, string name)
        {
            Folder = folder;
            Name = name;
        }

        public Folder Folder { get; private set; }
        public string Name { get; private set; }
        public IPropertySet Parameters { get; set; }
        public string Comments { get; set; }
        public string ItemTypeCategory { get; set; }
        public string ItemTypeName { get; set; }
        /// <summary>The layer file the tool writes for its output (named as the item) in the project: "&lt;project&gt;/&lt;name&gt;/&lt;name&gt;.lyr".</summary>
        public string MainLayerPath { get { return Path.Combine(Folder.Project.Path, Name, Name + ".lyr"); } }

        public virtual void Save()
        {
            Directory.CreateDirectory(Folder.Path);
            object names = new string[0], values = new object[0];
            if (Parameters != null) Parameters.GetAllProperties(out names, out values);
            File.WriteAllLines(Path.Combine(Folder.Path, Name + ".item"), new[]
            {
                "category=" + ItemTypeCategory, "type=" + ItemTypeName, "comments=" + Comments,
            }.Concat(((string[])names).Select((n, i) => "parameter " + n + "=" + ((object[])values)[i])));
        }
    }

    /// <summary>A deferred task: its tools and their values are written with the item ("name.task"), to be run later.</summary>
    public partial class DeferredTaskItem : TradeAreaItem, IBADeferredTaskItem
    {
        private readonly List<string> m_lines = new List<string>();

        public DeferredTaskItem(Folder folder, string name) : base(folder, name) { }

        public void AddTool(IGPFunction function, IArray parameters, string toolName)
        {
            var values = Enumerable.Range(0, parameters.Count).Select(i => (IGPParameter)parameters.get_Element(i))
                .Select(p => p.Value == null || p.Value.IsEmpty() ? "#" : p.Value.GetAsText());
            m_lines.Add("tool " + toolName + " " + function.Name + " " + string.Join("|", values));
        }

        public void AddOutputToDisplay(string toolName, string parameterName) { m_lines.Add("display " + toolName + " " + parameterName); }

        public void AddDependencyToParam(string fromTool, string fromParameter, string toTool, string toParameter)
        {
            m_lines.Add("link " + fromTool + "." + fromParameter + " " + toTool + "." + toParameter);
        }

        public override void Save()
        {
            base.Save();
            File.WriteAllLines(Path.Combine(Folder.Path, Name + ".task"), m_lines);
        }
    }

    /// <summary>
    /// A component of the trade-area wizard: its pages (Init), and the run of its tool from the answers the pages give
    /// (the result properties): before it the output item is made in the active project ("ItemName", "Comments",
    /// "Defer", "DeferredTaskName", "CreateReports"), after it the output layer goes into the application's map and the
    /// item keeps the wizard's parameters.
    /// </summary>
    public abstract partial class BaseComponent
    {
        protected IApplication m_application;
        protected IPropertySet m_initProperties;
        protected IBAItem item;
        protected string itemName;
        protected string comments;
        protected bool defer;
        protected string deferredTaskName;
        protected bool createRep;
        protected readonly List<IBA9WizardPage> m_pages = new List<IBA9WizardPage>();

        public CreditsWindow CreditsWindow { get; set; }
        public IList<IBA9WizardPage> Pages { get { return m_pages; } }

        public abstract int LoadBitmap { get; }
        public abstract string DefaultItemName { get; }
        public abstract uint Index { get; }
        public abstract string Subcategory { get; }
        public abstract string Name { get; }
        public abstract string Category { get; }
        public abstract string ParentGUID { get; }
        public abstract string Caption { get; }
        public abstract string Hint { get; }
        public abstract int Bitmap { get; }
        public abstract int LargeBitmap { get; }
        public abstract bool Enabled { get; }
        public abstract void ExecuteInBackground(IPropertySet resultProperties, IPropertySet wizardParams);
        public abstract void ExecuteInForeground(IPropertySet resultProperties, IPropertySet wizardParams);

        public virtual int Init(object Application, IPropertySet propertySet)
        {
            m_application = Application as IApplication;
            m_initProperties = propertySet;
            m_pages.Clear();
            return 0;
        }

        protected IBA9WizardPage AddPage(BaseWizardPage.LightWeightPageDelegate page, IBA9WizardPage previous, string title)
        {
            var p = new BaseWizardPage { PageType = page.PageType, Previous = previous, Title = title };
            m_pages.Add(p);
            return p;
        }

        /// <summary>The page naming the trade area (and, when asked, its reports and deferral).</summary>
        protected IBA9WizardPage AddTANamePage(IBA9WizardPage previous, bool reports, bool defer, string title)
        {
            return AddPage(new BaseWizardPage.LightWeightPageDelegate(typeof(TANamePage)), previous, title);
        }

        /// <summary>The value of a result property; null when the pages gave none.</summary>
        protected object GetProperty(string name, IPropertySet resultProperties)
        {
            if (resultProperties == null) return null;
            try { return resultProperties.GetProperty(name); }
            catch { return null; }
        }

        /// <summary>The image of the resource; a blank placeholder where the assembly has none.</summary>
        protected Bitmap LoadImage(string resourceName)
        {
            var stream = GetType().Assembly.GetManifestResourceStream(resourceName);
            return stream == null ? new Bitmap(16, 16) : new Bitmap(stream);
        }

        /// <summary>Makes the output item in the active project's "Trade Areas" folder under a new name.</summary>
        protected virtual void PreExecutionActions(IPropertySet resultProperties, IPropertySet wizardParams)
        {
            itemName = GetProperty("ItemName", resultProperties) as string;
            if (string.IsNullOrEmpty(itemName)) itemName = DefaultItemName;
            comments = GetProperty("Comments", resultProperties) as string ?? "";
            defer = GetProperty("Defer", resultProperties) as bool? ?? false;
            deferredTaskName = GetProperty("DeferredTaskName", resultProperties) as string ?? itemName;
            createRep = GetProperty("CreateReports", resultProperties) as bool? ?? false;
            var folder = Utilities.GetActiveProject(m_application).Folders["Trade Areas"];
            var baseName = new string(itemName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var name = baseName;
            for (int n = 1; File.Exists(Path.Combine(folder.Path, name + ".item")) || Directory.Exists(Path.Combine(folder.Project.Path, name)); n++) name = baseName + "_" + n;
            item = defer ? new DeferredTaskItem(folder, name) : new TradeAreaItem(folder, name);
        }

        /// <summary>After a run that succeeded: the item's layer goes into the focus map, and the item keeps its category, type and the wizard's parameters.</summary>
        protected virtual void PostExecutionActions(IPropertySet resultProperties, IPropertySet wizardParams, IArray parameters, esriJobStatus status)
        {
            if (status != esriJobStatus.esriJobSucceeded) return;
            var layerPath = ((IBAMultiLayerItem)item).MainLayerPath;
            var doc = m_application == null ? null : m_application.Document as ESRI.ArcGIS.ArcMapUI.IMxDocument;
            if (doc != null && File.Exists(layerPath)) doc.FocusMap.AddLayer(DBUtilitiesDesktop.OpenLayerFile(layerPath));
            item.Parameters = wizardParams;
            item.Comments = comments;
            ((IBACategorizedItem)item).ItemTypeCategory = Subcategory;
            ((IBACategorizedItem)item).ItemTypeName = Name;
            ((IBAPersistentItem)item).Save();
        }

        /// <summary>Runs the tool in this process; its first error is thrown.</summary>
        protected void ExecuteGPFunction(IGPFunction function, IArray parameters)
        {
            var messages = new GPMessagesClass();
            function.Execute(parameters, new TrackCancelClass(), new GPEnvironmentManagerClass(), messages);
            for (int i = 0; i < messages.Count; i++)
            {
                var m = messages.GetMessage(i);
                if (m.IsError()) throw new BAException(m.Description);
                Console.WriteLine(m.Description);
            }
        }

        /// <summary>Keeps the tool and its values as a task of the project, to be run later.</summary>
        protected IBADeferredTaskItem DeferTask(Project project, string taskName, string name, TaskTypes type, string componentGuid,
            IGPFunction function, IArray parameters, bool runNow)
        {
            var task = item as IBADeferredTaskItem ?? new DeferredTaskItem(project.Folders["Trade Areas"], name);
            task.AddTool(function, parameters, "CommonFunctionTool");
            return task;
        }

        /// <summary>The analysis extent (the item's extent) as a feature class; the whole data when none is set.</summary>
        public static IFeatureClass CreateAnalysisExtentFeatureClass(IBAMultiLayerItem item)
        {
            var extent = Utilities.GetAnalysisExtentFromBAExtension(true);
            var fields = new FieldsClass();
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass
                { GeometryType = ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon, SpatialReference = extent == null ? SRUtilities.CreateDefaultSR() : extent.SpatialReference } });
            var ws = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(Utilities.GetTemporaryFolder(), 0);
            var fc = ws.CreateFeatureClass("Extent_" + Guid.NewGuid().ToString("N"), fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            if (extent == null) return fc;
            var feature = fc.CreateFeature();
            feature.Shape = extent;
            feature.Store();
            return fc;
        }
    }

    /// <summary>A trade-area component whose output can have reports made on it.</summary>
    public abstract partial class BaseTAWithReportsComponent : BaseComponent
    {
        protected void SetSummarizationOptionToTAReportsComponent(Reports.TAReportsComponent reportsComponent, IPropertySet resultProperties)
        {
            reportsComponent.Summarize = GetProperty("SummarizeReports", resultProperties) as bool? ?? false;
        }

        /// <summary>The deferred task (the item) shows the reports its reports tool makes when it runs.</summary>
        protected void SetReportValuesForDeferExecution(string taskName, IPropertySet resultProperties, bool tradeArea)
        {
            ((IBADeferredTaskItem)item).AddOutputToDisplay("ReportsTool", dalraRa.ReportingRuntime.BaseSummReportsGPFunction.OUT_REPORTS_LIST);
        }
    }
}

namespace dalraRa.TradeArea.Reports
{
    /// <summary>The reports the wizard makes on a trade area output: the reports tool and its values.</summary>
    public partial class TAReportsComponent
    {
        public TAReportsComponent(bool execute) { }
        public IApplication Application { get; set; }
        public IArray TAParams { get; set; }
        public string InPath { get; set; }
        public string AreaIDTag { get; set; }
        public string StoreIDTag { get; set; }
        public string RingIDTag { get; set; }
        public bool Summarize { get; set; }
        public IGPFunction OutFunction { get; private set; }
        public IArray OutParameters { get; private set; }

        /// <summary>
        /// The reports tool (the summary reports, QuickReports) on the trade areas (InPath) with the values the wizard
        /// chose: the result properties named as its parameters; a value its parameter cannot take is thrown.
        /// </summary>
        public void ValidateParameters(IPropertySet resultProperties)
        {
            OutFunction = UtilitiesDesktop.CreateGPFunction("GPQuickReports");
            OutParameters = OutFunction.ParameterInfo;
            for (int i = 0; i < OutParameters.Count; i++)
            {
                var param = (IGPParameterEdit)OutParameters.get_Element(i);
                object value = null;
                try { value = param.Name == "InputFeatureLayer" ? InPath : resultProperties.GetProperty(param.Name); }
                catch (System.Runtime.InteropServices.COMException) { }
                if (value != null) param.Value = param.DataType.CreateValue(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }
}

namespace dalraRa.CommonPages
{
    /// <summary>The wizard page choosing the stores layer, its ID field and which stores.</summary>
    public partial class StoreLayerPage : dalraRa.TradeArea.BaseWizardPage { }
}
