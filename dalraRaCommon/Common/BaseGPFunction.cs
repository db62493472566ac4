using System;
using System.IO;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    /// <summary>
    /// Base of the product's geoprocessing tools. Execute runs CheckParameters, InitFunction,
    /// ExecuteFunction and, when no error was reported, CompleteExecution; CleanUpFunction runs last
    /// in every case.
    /// </summary>
    public abstract partial class BaseGPFunction : IGPFunction
    {
        protected string m_name = "";
        protected string m_displayName = "";
        protected string m_category = "";
        protected string m_description = "";
        protected string m_metadataFile = "";
        protected int m_helpContext;
        protected IGPFunctionFactory m_funcFactory;
        protected GPParametersSupport m_paramsSupport;
        protected ITrackCancel m_trackCancel;
        protected IGPUtilities m_ipGPUtilities = new GPUtilitiesClass();
        protected MetadataValues m_metaValues = new MetadataValues();
        protected FieldMapUtils m_fieldMap = new FieldMapUtils();
        protected IFeatureRenderer m_renderer;
        protected bool m_checkDerived = true;

        // output feature class, filled by GPFunctionUtilities.ParseOutputDEFeatureClass
        protected DBUtilities.WorkspaceType m_wsType = DBUtilities.WorkspaceType.NONE;
        protected string m_workspacePath = "";
        protected string m_FCName = "";
        protected string m_layerPath = "";

        protected BaseGPFunction()
        {
            m_paramsSupport = new GPParametersSupport(this);
        }

        public GPParametersSupport ParamsSupport { get { return m_paramsSupport; } }

        #region IGPFunction
        public virtual string Name { get { return m_name; } }
        public virtual string DisplayName { get { return m_displayName; } }
        public virtual string Category { get { return m_category; } }
        public virtual string Description { get { return m_description; } }

        public virtual IName FullName
        {
            get
            {
                var name = new GPFunctionNameClass
                {
                    Name = Name,
                    DisplayName = DisplayName,
                    Category = m_category,
                    Description = m_description,
                    Factory = m_funcFactory,
                    HelpContext = m_helpContext,
                    MetadataFile = m_metadataFile,
                };
                return name;
            }
        }

        public abstract IArray ParameterInfo { get; }

        public virtual IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            m_paramsSupport.Validate(paramvalues, updateValues, envMgr);
            return m_paramsSupport.ParamMessages;
        }

        public virtual void Execute(IArray paramvalues, ITrackCancel trackcancel, IGPEnvironmentManager envMgr, IGPMessages messages)
        {
            m_trackCancel = trackcancel ?? new TrackCancelClass();
            try
            {
                if (!CheckParameters(paramvalues, messages, envMgr))
                    return;
                if (!InitFunction(messages))
                    return;
                ExecuteFunction(messages);
                if (messages == null || messages.MaxSeverity != esriGPMessageSeverity.esriGPMessageSeverityError)
                    CompleteExecution();
            }
            catch (Exception ex)
            {
                Logger.Trace("Execute failed: " + ex, "dalraRa.GpFunctions", System.Diagnostics.TraceLevel.Error);
                GPFunctionUtilities.AddError(messages, ex is BAGPException gpEx ? gpEx.ErrorCode : 80005, ex);
            }
            finally
            {
                CleanUpFunction();
            }
        }

        /// <summary>No licence check of its own: a tool that needs one overrides this.</summary>
        public virtual bool IsLicensed() { return true; }

        public virtual object GetRenderer(IGPParameter pParam) { return m_renderer; }
        public virtual UID DialogCLSID { get { return null; } }
        public virtual string HelpFile { get { return ""; } }
        public virtual int HelpContext { get { return m_helpContext; } }
        public virtual string MetadataFile { get { return m_metadataFile; } }
        #endregion

        #region Steps of Execute
        /// <summary>Validates the values as the host does and reports each bad parameter as an error.</summary>
        protected virtual bool CheckParameters(IArray paramvalues, IGPMessages messages, IGPEnvironmentManager envMgr)
        {
            var paramMessages = Validate(paramvalues, false, envMgr);
            bool ok = true;
            for (int i = 0; i < paramMessages.Count; i++)
            {
                var msg = paramMessages.GetMessage(i);
                if (msg.IsError())
                {
                    var param = m_paramsSupport.Parameters.get_Element(i) as IGPParameter;
                    messages.AddError(msg.ErrorCode, (param == null ? "" : param.DisplayName + ": ") + msg.Description);
                    ok = false;
                }
            }
            return ok;
        }

        protected virtual bool InitFunction(IGPMessages messages) { return true; }
        protected virtual void ExecuteFunction(IGPMessages messages) { }

        /// <summary>Writes what the tool recorded about its output layer into that layer's metadata.</summary>
        protected virtual void CompleteExecution()
        {
            if (m_metaValues != null && (m_metaValues.FeatureLayer != null || m_metaValues.FeatureClass != null))
                m_metaValues.Serialize();
        }

        protected virtual void CleanUpFunction()
        {
            ReleaseManaged();
            RunCleanupHandlers();
            m_metaValues = new MetadataValues();
            m_renderer = null;
        }

        /// <summary>The fields of the output feature class; tools that write one override this.</summary>
        protected virtual IFields GetOutputFields() { return null; }
        #endregion

        #region Output helpers
        /// <summary>
        /// Creates the output feature class named by m_workspacePath and m_FCName with the fields of
        /// GetOutputFields, made valid for the workspace; m_fieldMap then maps the asked names to the
        /// names the fields got.
        /// </summary>
        protected virtual IFeatureClass CreateOutputFeatureClass()
        {
            return CreateOutputFeatureClass(GetOutputFields());
        }

        /// <summary>Creates the output feature class with the given fields, as CreateOutputFeatureClass() does.</summary>
        protected IFeatureClass CreateOutputFeatureClass(IFields fields)
        {
            var workspace = CreateWorkspace(m_workspacePath, m_wsType);
            DBUtilities.DeleteDataset(workspace, m_FCName);
            IFields fixedFields;
            var fc = DBUtilities.CreateFeatureClass((IFeatureWorkspace)workspace, m_FCName, fields, out fixedFields);
            m_fieldMap.Parse(fc, fields, fixedFields);
            return fc;
        }

        /// <summary>Opens the output workspace, creating its folder or geodatabase when missing.</summary>
        protected IWorkspace CreateWorkspace(string workspacePath, DBUtilities.WorkspaceType wsType)
        {
            return DBUtilities.CreateWorkspace(workspacePath, wsType);
        }
        #endregion
    }
}
