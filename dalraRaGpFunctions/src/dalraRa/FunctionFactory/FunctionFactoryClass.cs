/*
 * Implements the ArcGIS geoprocessing function factory that publishes a fixed set of tools plus
 * report tools discovered at run time. The fixed tools come from a static table of COM ProgIDs and
 * one CLSID. Each entry resolves to a .NET Type and is created lazily, the first time its name or
 * instance is requested. Report tools come from template folders. Each folder name becomes a tool
 * name, and the folder's metadata header supplies the display title. Lookups by name search the
 * static table first and only then the template folders. The constructor widens the process-wide
 * TLS protocol flags once, using a per-user registry setting when one exists.
 */
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.Xml.Serialization;
using dalraRa.Common;
using dalraRa.ReportTemplates;
using dalraRa.GpFunctions.FusionReports;

namespace dalraRa.FunctionFactory
{
    /// <summary>
    /// FunctionFactory Object
    /// </summary>
    [Guid("3C4059D3-0E60-4066-A849-2BD9DF3C014B")]
    public class FunctionFactoryClass : IGPFunctionFactory, IGPSystemToolboxLocation
    {
        #region Private variables
        /// <summary>
        /// Component category key written beside the CLSID on COM registration and removed again on
        /// unregistration.
        /// </summary>
        private const string INSTALL_LOCATION_COMPONENT_CATEGORY = "{6E264847-6AAF-4050-8CC9-16B0CDDD620D}";

        // An array of function programmatic ids. This factory will create functions from these progids.
        private static readonly GPFuncInfo[] STATIC_GPFUNCTIONS = new GPFuncInfo[]
        {
	     new GPFuncInfo("dalraRa.BA9Segmentation.GPCreateSegProfileFromClusterCodedTable"),
	     new GPFuncInfo("dalraRa.BA9Segmentation.GPCreateClusterProfileByAreaSummation"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPCreateSegProfileByLayer"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPCreateSegProfileByTableGeocoding"),             
             new GPFuncInfo("dalraRa.BA9Segmentation.GpCreateTargetGroupFromList"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPCreateSegProfileByImportFromTable"),
             new GPFuncInfo("dalraRa.Analysis.GPSpatialOverlay"),
             new GPFuncInfo("dalraRa.Analysis.GPDesireLines"),
             new GPFuncInfo("dalraRa.Analysis.GPNewStore"),
             new GPFuncInfo("dalraRa.TradeArea.GPSimpleRing"),
             new GPFuncInfo("dalraRa.TradeArea.GPCreateTAFromSubgeography"),
             new GPFuncInfo("dalraRa.TradeArea.GPCreateTAFromGeographyLevels"),
             new GPFuncInfo("dalraRa.TradeArea.GPDataDrivenRings"),
             new GPFuncInfo("dalraRa.TradeArea.GPThresholdRing"),
             new GPFuncInfo("dalraRa.TradeArea.GPThresholdDataDrivenRings"),
             new GPFuncInfo("dalraRa.Modeling.GPGravityModel"),
             new GPFuncInfo("dalraRa.Modeling.GPCreateContours"),
             new GPFuncInfo("dalraRa.TradeArea.GPRemoveOverlapping"),             
             new GPFuncInfo("dalraRa.TradeArea.GPSimpleAnalysis"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateCustomersByLayer"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateStoresByLayer"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateCustomersByTable"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateCustomersByXYData"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateStoresByXYData"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateStoresByTable"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateEmptyCustomerLayer"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateEmptyStoreLayer"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateCustomerByAddresses"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPCreateStoreByAddresses"),
             new GPFuncInfo("dalraRa.CustomerStoreSetup.GPBusinessSearch"),
             new GPFuncInfo("dalraRa.AssignCS.GPAssignStoresByLocation"),
             new GPFuncInfo("dalraRa.AssignCS.GPExistingAssign"),
             new GPFuncInfo("dalraRa.AssignCS.GPTradeAreaAssign"),
             new GPFuncInfo("dalraRa.AssignCS.GPSOLAPBasedAssign"),            
             new GPFuncInfo("dalraRa.Portal.GPPublishProjectFromMap"),
             new GPFuncInfo("dalraRa.Reports.GPQuickReports"),
             new GPFuncInfo("dalraRa.Reports.GPBusinessReports"),
             new GPFuncInfo("dalraRa.Reports.GPBatchReports"),
             new GPFuncInfo("dalraRa.Reports.GPBenchmarkReport"),
             new GPFuncInfo("dalraRa.Reports.GPWindRose"),
             new GPFuncInfo("dalraRa.Reports.GPLocatorReport"),
             new GPFuncInfo("dalraRa.Reports.GPMarketRanking"),
             new GPFuncInfo("dalraRa.Reports.GPSummarizePoints"),
             new GPFuncInfo("dalraRa.Reports.GPShareRandomTemplate"),
             new GPFuncInfo("dalraRa.Reports.GPDistanceDecayReport"),
             new GPFuncInfo("dalraRa.TradeArea.GPDistanceDecayByDT"),
             new GPFuncInfo("dalraRa.TradeArea.GPDistanceDecayByRing"),
             new GPFuncInfo("dalraRa.Reports.GPCustomerGeographicSummary"),
             new GPFuncInfo("dalraRa.Reports.GPAverageDTReport"),
             new GPFuncInfo("dalraRa.Reports.GPMapLayoutReport"),
             new GPFuncInfo("dalraRa.Reports.GPMapSeriesReport"),
             new GPFuncInfo("dalraRa.BA9ThematicMapping.GPThematicMappingColorByNonNumericField"),
             new GPFuncInfo("dalraRa.BA9ThematicMapping.GPThematicMappingColorByNumericField"),
             new GPFuncInfo("dalraRa.Modeling.GPHuffModelCalibrationBySurvey"),
             new GPFuncInfo("dalraRa.Modeling.GPHuffModelCalibrationByRealData"),
             new GPFuncInfo("dalraRa.Modeling.GPHuffModel"),
             new GPFuncInfo("dalraRa.Modeling.GPLocationAllocation"),
             new GPFuncInfo("dalraRa.BA9ThematicMapping.GPThematicMappingPolygonDotDensity"),
             new GPFuncInfo("dalraRa.BA9ThematicMapping.GPThematicMappingPointSize"),
             new GPFuncInfo("dalraRa.BA9ThematicMapping.GPThematicMappingLineThickness"),
             new GPFuncInfo("dalraRa.BA9ThematicMapping.GPThematicMappingChart"),
             new GPFuncInfo("dalraRa.Analysis.GPDemoCustomerProspecting"),
             new GPFuncInfo("dalraRa.Analysis.GPPCACustomerProspecting"),
             new GPFuncInfo("dalraRa.Analysis.GPPCAClasses"),
             new GPFuncInfo("dalraRa.Analysis.GPPCAComparisonReport"),
             new GPFuncInfo("dalraRa.Analysis.GPCustomerProfiling"),
             new GPFuncInfo("dalraRa.Analysis.GPHighestQualityReport"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPClusterPenetrationMap"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPTargetMap"),             
             new GPFuncInfo("dalraRa.BA9Segmentation.GPGamePlanMap"),
             new GPFuncInfo("dalraRa.TradeArea.GPDriveTime"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPGamePlanChart"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPMatchLevelSR"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPCustTapestryProfile"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPTapestryProfileVolume"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPCustDemoProfile"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPCoreDevelopmentalSegments"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPCustomerProfileReport"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPMRIquestions"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPUnderstandingMarket"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPMarketAreaAnalysis"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPMarketPotentialReport"),
             new GPFuncInfo("dalraRa.BA9Segmentation.GPMarketPotentialVolumeReport"),
             new GPFuncInfo("dalraRa.TradeArea.GPEqualProbabilityContours"),
             new GPFuncInfo("dalraRa.TradeArea.GPThiessenPolygons"),
             new GPFuncInfo("dalraRa.BA9Segmentation.Charts.GPSegmentationChart"),
             new GPFuncInfo("dalraRa.TradeArea.GPMarketPenetration"),
             new GPFuncInfo("dalraRa.Analysis.GPFindSimilar"),
             new GPFuncInfo("dalraRa.TradeArea.GPMeasureCannibalization"),
             new GPFuncInfo("dalraRa.TradeArea.GPMonitorTradeAreaChange"),
             new GPFuncInfo("dalraRa.TradeArea.GPGrid"),
             new GPFuncInfo("dalraRa.Reports.GPExportReports"),
             new GPFuncInfo("dalraRa.Analysis.GPSpatialOverlayOnline"),
             new GPFuncInfo("dalraRa.Analysis.GPGeographyLevelsByExtent"),
             new GPFuncInfo("dalraRa.Analysis.GetFeatureLayerByLayerID"),
             new GPFuncInfo("dalraRa.Analysis.GPBAGlobalProperties"),
             new GPFuncInfo("dalraRa.Analysis.GPSetAnalysisExtent"),
             new GPFuncInfo("dalraRa.TradeArea.GPCreateTAFromOnlineStandardGeographyLevels"),
             new GPFuncInfo("dalraRa.TradeArea.GPPublishDataCollection"),

             // GP functions from the Business Analyst base component
             new GPFuncInfo(ComTypeFinder.FromCLSID(new Guid("45E61DD3-9F0C-491D-96A6-968DCF2514F0"))),
        };
        #endregion

        /// <summary>
        /// Wraps one static tool entry: its resolved Type and a single cached IGPFunction created
        /// on first use.
        /// </summary>
        class GPFuncInfo
        {
            /// <summary>
            /// Stays null until GPFInstance first creates an object of Type that casts to
            /// IGPFunction; if the cast yields null, the next access tries again.
            /// </summary>
            private IGPFunction m_GPFInstance;
            public GPFuncInfo(string progID)
            {
                // ComTypeFinder turns the ProgID into a Type; GPFInstance checks that Type for
                // null before creating anything.
                Type = ComTypeFinder.FromProgID(progID);
            }
            public GPFuncInfo(Type type)
            {
                Type = type;
            }
            /// <summary>
            /// Reading the tool name forces the instance to be created. Creation failures are
            /// turned into a name rather than thrown, so callers that loop over every entry are not
            /// stopped by one bad entry.
            /// </summary>
            public string Name
            {
                get
                {
                    string name = "";
                    try
                    {
                        name = GPFInstance.Name;
                    }
                    catch (TargetInvocationException exc)
                    {
                        // A tool whose constructor throws a BAException carrying "GPName" in Data
                        // still reports its real name. GetFunction can then match that name, retry
                        // creation, and show the exception's message.
                        if (exc.InnerException is BAException
                            && exc.InnerException.Data.Contains("GPName"))
                        {
                            var gpNameFromException = exc.InnerException.Data["GPName"];
                            if (gpNameFromException != null)
                                name = gpNameFromException.ToString();
                        }
                        // The fallback name is the same whether the exception carried no usable
                        // name or creation failed in some other way.
                        if (string.IsNullOrEmpty(name))
                            name = "Invalid ProgID!";
                    }
                    catch
                    {
                        name = "Invalid ProgID!";
                    }
                    return name;
                }
            }
            public Type Type { get; private set; }
            public IGPFunction GPFInstance
            {
                get
                {
                    // Creates the object on first access and returns the cached one afterwards; a
                    // constructor exception surfaces here wrapped in TargetInvocationException.
                    if (m_GPFInstance == null && Type != null)
                        m_GPFInstance = Activator.CreateInstance(Type) as IGPFunction;
                    return m_GPFInstance;
                }
            }
        }

        #region Constructors

        // This is a singleton
        private static readonly IGPFunctionFactory m_instance = new FunctionFactoryClass();
        /// <summary>
        /// Filled once from STATIC_GPFUNCTIONS and then kept, so each GPFuncInfo and its cached
        /// tool object is shared by every factory instance in the process.
        /// </summary>
        private static List<GPFuncInfo> m_gpfunctions;
        private static IEnumerable<GPFuncInfo> GPFunctions
        {
            get
            {
                if (m_gpfunctions == null)
                {
                    m_gpfunctions = new List<GPFuncInfo>();
                    foreach (var f in STATIC_GPFUNCTIONS)
                    {
                        m_gpfunctions.Add(f);
                    }
                }
                return m_gpfunctions;
            }
        }
        /// <summary>
        /// Returns the single factory object created during static initialisation; COM can still
        /// create further instances through the public constructor.
        /// </summary>
        public static IGPFunctionFactory Instance
        {
            get
            {
                return m_instance;
            }
        }

        /// <summary>
        /// Any exception from the TLS setup is swallowed, so factory creation does not fail because
        /// of registry access.
        /// </summary>
        public FunctionFactoryClass()
        {
            try
            {
                SetTLSVersion();
            }
            catch { }
        }
        #endregion

        #region IGPFunctionFactory Members

        public string Name
        {
            get { return "Business Analyst Tools"; }
        }

        public string Alias
        {
            get { return "ba"; }
        }

        /// <summary>
        /// The UID is set from the ProgID string rather than a GUID value.
        /// </summary>
        public UID CLSID
        {
            get
            {
                UID uid = new UIDClass();
                uid.Value = "dalraRa.FunctionFactory.FunctionFactoryClass";
                return uid;
            }
        }

        /// <summary>
        /// Resolves a tool by exact name match. The static entries are searched first, and a match
        /// there returns that entry's instance or null; the report folders are never consulted.
        /// Only when no static entry matches is a report header looked up, and a new report
        /// function is built around it. Null means no match.
        /// </summary>
        public IGPFunction GetFunction(string name)
        {
            Logger.Trace($"GetFunction \"{name}\"", "dalraRa.FunctionFactory", TraceLevel.Verbose);
            foreach (var f in GPFunctions)
            {
                if (f.Name == name)
                {
                    IGPFunction function = null;
                    try
                    {
                        // Only TargetInvocationException is caught. A BAException inside it is
                        // shown to the user, and null is returned for the matched name.
                        function = f.GPFInstance;
                    }
                    catch (TargetInvocationException exc)
                    {
                        if (exc.InnerException is BAException)
                            MsgUtilities.ShowMessage(exc.InnerException.Message);
                    }
                    return function;
                }
            }

            if (TryGetFusionHeader(name, out string gpName, out FusionReportMetaHeader header))
            {
                return new FusionReportGPFunction(gpName, header);
            }

            return null;
        }

        /// <summary>
        /// Returning null means the factory supplies no environment settings of its own.
        /// </summary>
        public IEnumGPEnvironment GetFunctionEnvironments()
        {
            Logger.Trace("GetFunctionEnvironments", "dalraRa.FunctionFactory", TraceLevel.Verbose);
            return null;
        }

        /// <summary>
        /// Builds the name list in an EnumGPNameClass, used through IArray for adding and then cast
        /// back to IEnumGPName. Static tools that fail to create are logged as warnings and left
        /// out, so the list can be shorter than the static table. Report tools are appended only
        /// when requested and when the dataset is available.
        /// </summary>
        public IEnumGPName GetFunctionNames(bool includeFusionReports)
        {
            Logger.Trace("GetFunctionNames started", "dalraRa.FunctionFactory", TraceLevel.Verbose);
            IEnumGPName prodset = null;

            IArray pArray = new EnumGPNameClass();

            foreach (GPFuncInfo info in GPFunctions)
            {
                try
                {
                    // Reading GPFInstance twice is cheap because the first read caches the
                    // instance.
                    if (info.GPFInstance != null)
                        pArray.Add(info.GPFInstance.FullName);
                }
                catch (Exception exc)
                {
                    var message = $"GetFunctionNames: GPTool {info.Type.ToString()} cannot be created: {exc.ToString()}";
                    Logger.Trace(message, "dalraRa.FunctionFactory", TraceLevel.Warning);
                }
            }

            // The report entries are evaluated lazily through FusionReports, so the template
            // folders are only scanned when this branch runs.
            if (includeFusionReports && DatasetUtilities.IsDatasetAvailable)
            {
                foreach(var fusionName in FusionReports)
                {
                    pArray.Add(fusionName);
                }
            }

            prodset = pArray as IEnumGPName;
            return prodset;
        }

        /// <summary>
        /// The parameterless interface overload always includes report tools.
        /// </summary>
        public IEnumGPName GetFunctionNames()
        {
            return GetFunctionNames(true);
        }

        /// <summary>
        /// Follows the same order as GetFunction: a static entry whose Name matches wins and
        /// returns its FullName, and report folders are searched only when nothing matches.
        /// </summary>
        public IGPName GetFunctionName(string name)
        {
            Logger.Trace("GetFunctionName started", "dalraRa.FunctionFactory", TraceLevel.Verbose);
            foreach (GPFuncInfo info in GPFunctions)
            {
                if (info.Name == name)
                    return info.GPFInstance.FullName as IGPName;
            }

            if (TryGetFusionHeader(name, out string gpName, out FusionReportMetaHeader header))
            {
                return GetFusionGPName(gpName, header);
            }

            return null;
        }

        /// <summary>
        /// Iterator that yields one name per template folder whose header loads and whose Type is
        /// "Fusion" or "Custom"; other folders are skipped silently. Folders are scanned anew on
        /// each enumeration.
        /// </summary>
        public IEnumerable<IGPName> FusionReports
        {
            get
            {
                foreach (var folder in GetFusionDirectories())
                {
                    // The tool name is derived from the folder's last path segment by GetGPName;
                    // see the example there.
                    string gpName = GetGPName(Path.GetFileName(folder));
                    FusionReportMetaHeader header = FusionReportMetaHeader.FromDirectory(folder);
                    if (header == null
                        || (header.Type != "Fusion" && header.Type != "Custom"))
                    {
                        continue;
                    }

                    yield return GetFusionGPName(gpName, header);
                }
            }
        }

        /// <summary>
        /// Builds the name object for a report tool. Setting Factory to this lets the name resolve
        /// back to this factory. The required extension tells the geoprocessing framework which
        /// license the tool needs.
        /// </summary>
        private IGPName GetFusionGPName(string gpName, FusionReportMetaHeader header)
        {
            GPFunctionNameClass functionName = new GPFunctionNameClass()
            {
                Name = gpName,
                DisplayName = header.Title,
                Category = "Fusion Reports",
                Factory = this
            };
            ((IGPFunctionName)functionName).RequiredExtension = esriLicenseExtensionCode.esriLicenseExtensionCodeBusinessPremium;
            return functionName as IGPName;
        }

        /// <summary>
        /// Scans the folders in GetFusionDirectories order and stops at the first folder whose
        /// derived name equals the requested one. If that folder's header is null, the search ends
        /// with false rather than trying later folders with the same name. Unlike FusionReports,
        /// the header's Type is not checked here.
        /// </summary>
        private static bool TryGetFusionHeader(
            string name,
            out string gpName,
            out FusionReportMetaHeader header)
        {
            foreach (string folder in GetFusionDirectories())
            {
                gpName = GetGPName(Path.GetFileName(folder));
                if (gpName == name)
                {
                    header = FusionReportMetaHeader.FromDirectory(folder);
                    if (header == null)
                    {
                        // Breaking out of the loop means both out values are set to null below
                        // before returning false.
                        break;
                    }
                    return true;
                }
            }

            gpName = null;
            header = null;
            return false;
        }

        /// <summary>
        /// Derives a tool name from a folder name. It skips everything before the first letter,
        /// then keeps only letters and digits. For example, "12 Sales-Report" skips "12 ", then
        /// drops the space and hyphen, giving "SalesReport". A null name is treated as empty.
        /// </summary>
        private static string GetGPName(string templateName)
        {
            if (templateName == null)
                templateName = "";

            StringBuilder buf = new StringBuilder(templateName.Length);
            int i;
            for (i = 0; i < templateName.Length; ++i)
            {
                if (Char.IsLetter(templateName, i))
                    break;
            }
            for (; i < templateName.Length; ++i)
            {
                if (Char.IsLetterOrDigit(templateName, i))
                    buf.Append(templateName, i, 1);
            }

            // When no letter was found, "report" is prefixed and the name is derived again; that
            // prefix always has letters, so the recursion stops after one step. For example, "123"
            // gives "report123", and an empty name gives "report".
            if (buf.Length == 0)
                return GetGPName("report" + templateName);
            return buf.ToString();
        }

        /// <summary>
        /// Local template folders come before the dataset's template folders. When two folders
        /// derive the same tool name, TryGetFusionHeader therefore finds the local one first.
        /// </summary>
        private static IEnumerable<string> GetFusionDirectories()
        {
            // Called before the dataset's template directory is read.
            BARegistryUtilities.CheckDatasetProperty("FusionTemplatesDir");
            var datasetTemplateDirs = Directory.EnumerateDirectories(
                (string)BARegistryUtilities.GetDatasetProperty("FusionTemplatesDir"));
            var localTemplateDirs = Directory.EnumerateDirectories(Utilities.GetReportTemplatesFolderPath());
            return localTemplateDirs.Concat(datasetTemplateDirs);
        }

        /// <summary>
        /// Runs during COM registration of this assembly. It adds two category subkeys under the
        /// class's "Implemented Categories" key, and only when that key already exists.
        /// </summary>
        [ComVisible(false)]
        [ComRegisterFunction()]
        public static void RegisterFunction(Type t)
        {
            string strSubKey = "CLSID\\{" + t.GUID.ToString() + "}\\Implemented Categories";
            RegistryKey reg = Registry.ClassesRoot.OpenSubKey(strSubKey, true);
            if (reg != null)
            {
                reg.CreateSubKey("{FD939A4A-955D-4094-B440-77083E410F41}");
                reg.CreateSubKey(INSTALL_LOCATION_COMPONENT_CATEGORY);
            }
        }

        /// <summary>
        /// Mirrors RegisterFunction by deleting the same two category subkeys during COM
        /// unregistration.
        /// </summary>
        [ComUnregisterFunction()]
        public static void UnregisterFunction(Type t)
        {
            string strSubKey = "CLSID\\{" + t.GUID.ToString() + "}\\Implemented Categories";
            RegistryKey reg = Registry.ClassesRoot.OpenSubKey(strSubKey, true);
            if (reg != null)
            {
                reg.DeleteSubKey("{FD939A4A-955D-4094-B440-77083E410F41}");
                reg.DeleteSubKey(INSTALL_LOCATION_COMPONENT_CATEGORY);
            }
        }
        #endregion

        /// <summary>
        /// Computes the install path once per process, on first access of PathName.
        /// </summary>
        private static Lazy<string> _pathName = new Lazy<string>(GetPathName);

        /// <summary>
        /// For 64 bit, read the InstallDir key of a potential "Desktop from 32 bit install"
        /// If not available, get the InstallDir key of the native installation.
        /// </summary>
        /// <returns></returns>
        private static string GetPathName()
        {
            string path = null;
            // An 8-byte IntPtr means a 64-bit process. Only then is the product's InstallDir read
            // from the local machine registry key.
            if (IntPtr.Size == 8)
            {
                var product = Utilities.GetArcGISProduct();
                var value = BARegistryUtilities.GetValue(RegistryRoots.LocalMachine,
                    @"SOFTWARE\ESRI\" + product, "InstallDir");
                var fullPath = value as string;
                if (Directory.Exists(fullPath))
                    path = Path.Combine(fullPath, "Business Analyst");
            }

            // Falls back to GlobalProperties.InstallDir when the 64-bit branch did not run or
            // found no existing folder; Directory.Exists returns false for a null path.
            if (!Directory.Exists(path))
            {
                var installDir = GlobalProperties.InstallDir;
                path = Path.Combine(installDir, "Business Analyst");
            }

            // When neither candidate folder exists, an empty string is returned instead of a path
            // that is not there.
            if (Directory.Exists(path))
                return path;
            else
                return string.Empty;
        }

        /// <summary>
        /// The value is shared by all instances through the static Lazy, and the empty setter means
        /// assigned values are ignored.
        /// </summary>
        public string PathName
        {
            get
            {
                return _pathName.Value;
            }
            // settable for serialization
            set
            {

            }
        }

        /// <summary>
        /// Static guard, so the TLS setup below runs at most once per process after it has
        /// completed.
        /// </summary>
        private static bool sTLSInit = false;
        /// <summary>
        /// Chooses TLS protocol flags and adds them to ServicePointManager.SecurityProtocol. The
        /// default is TLS 1.0, 1.1 and 1.2. When an active installation is named by the environment
        /// variable, a per-user registry value under that installation's Settings key is used
        /// instead. If the value is missing, the default is written there as a DWORD. Flags are
        /// only ever ORed in, so protocols that are already enabled are never removed.
        /// </summary>
        private void SetTLSVersion()
        {
            if (sTLSInit)
                return;

            System.Net.SecurityProtocolType enableFlags
                = System.Net.SecurityProtocolType.Tls
                | System.Net.SecurityProtocolType.Tls11
                | System.Net.SecurityProtocolType.Tls12;

            // Registry.GetValue and SetValue take a full path that starts with the hive name.
            string key = @"HKEY_CURRENT_USER\SOFTWARE\ESRI\";

            string varName = "ESRIActiveInstallation";
            string entry = "TLSVERSIONS";

            string version = string.Empty;
            try
            {
                version = Environment.GetEnvironmentVariable(varName);
            }
            catch
            {
                version = string.Empty;
            }

            // Without the environment variable, the registry is neither read nor written, and the
            // default flags are used.
            if (!string.IsNullOrEmpty(version))
            {
                key = key + version;
                key = key + @"\" + "Settings";

                var val = Registry.GetValue(key, entry, null);
                if (val != null)
                {
                    // Read the stored value as protocol flags
                    enableFlags = (System.Net.SecurityProtocolType)val;
                }
                else
                {
                    Registry.SetValue(key, entry, (int)enableFlags, RegistryValueKind.DWord);
                }
            }

            // Activate the configured TLS flags
            int flags = (int)System.Net.ServicePointManager.SecurityProtocol;
            // ORing with the current setting keeps protocols enabled elsewhere in the process. For
            // example, if only Tls12 is already set and the flags are Tls|Tls11|Tls12, the result
            // is all three.
            flags |= (int)enableFlags;
            System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType)flags;
            // Set only after the protocol update succeeds, so a failure earlier in the method
            // leaves the guard false and a later construction tries again.
            sTLSInit = true;
        }

    }
}
