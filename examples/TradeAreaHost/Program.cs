/*
 * Runs the drive-time trade-area component outside the wizard. It checks the arguments,
 * initializes the component, and opens the stores shapefile as a layer. It then fills two property
 * sets: the wizard results, and a map from each result name to the type name of the page that
 * supplies it. Both sets go to the chosen execute call. Afterwards it lists the focus map's layers
 * with their feature counts and prints the newest files in the project's "Trade Areas" folder.
 */
using System;
using System.IO;
using System.Linq;
using dalraRa.Controls.GPControls;
using dalraRa.TradeArea;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;

namespace TradeAreaHost
{
    /// <summary>
    /// Does the trade-area wizard's part for its drive-time component: "TradeAreaHost stores.shp IDField sizes unit
    /// [name] [donut] [removeOverlap] [way] [report templates]" inits the component, fills the result properties its pages give (all stores,
    /// the data set's drive time algorithm, the page of each) and runs it the way asked: foreground (the default),
    /// background, deferred, or reports (deferred with reports); the areas or the task go into the active project.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With fewer than four arguments it prints usage and exits with 2; later failures exit
            // with 1.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("TradeAreaHost <stores.shp> <ID field> <sizes, ';'-separated> <unit> [name] [donut] [removeOverlap] [foreground|background|deferred|reports] [report templates, ';'-separated]");
                return 2;
            }
            var application = new AppRefClass();
            var component = new DriveTimeComponent();
            component.Init(application, new PropertySetClass());
            // A disabled component stops the run before any file is opened.
            if (!component.Enabled)
            {
                Console.Error.WriteLine(component.Caption + ": no street network to build drive times on.");
                return 1;
            }

            // A full path lets GetDirectoryName return a folder even for a bare name like
            // "stores.shp", which would otherwise give an empty directory.
            var path = Path.GetFullPath(args[0]);
            var ws = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(Path.GetDirectoryName(path), 0);
            // For example, "C:\data\stores.shp" opens workspace "C:\data" and the class "stores",
            // and the layer is named "stores".
            var stores = new FeatureLayerClass { FeatureClass = ws.OpenFeatureClass(Path.GetFileNameWithoutExtension(path)), Name = Path.GetFileNameWithoutExtension(path) };

            IPropertySet result = new PropertySetClass();
            result.SetProperty("StoresLayer", stores);
            result.SetProperty("StoresIDField", args[1]);
            // "ALL" with an empty ID value selects every store rather than a single one.
            result.SetProperty("StoresWay", "ALL");
            result.SetProperty("StoresIDValue", "");
            result.SetProperty("RingsDefinition", new DriveTimeInfo { RingSize = args[2], SelectedUnit = args[3] });
            result.SetProperty("ItemName", args.Length > 4 ? args[4] : "Drive Time");
            // bool.Parse accepts only "true" or "false" in any case, and these calls run outside
            // the try block below.
            result.SetProperty("DONUT", args.Length > 5 && bool.Parse(args[5]));
            result.SetProperty("REMOVE_OVERLAP", args.Length > 6 && bool.Parse(args[6]));
            result.SetProperty("DriveTimeBorderShape", false);
            result.SetProperty("CreateTraversed", false);
            result.SetProperty("JoinAttribute", false);
            var algorithm = dalraRa.GpFunctions.GPDriveTime.GetEnabledAlgorithmID();
            // A null or empty enabled algorithm falls back to the solvers factory's default.
            result.SetProperty("Solver_ID", string.IsNullOrEmpty(algorithm) ? dalraRa.Common.BAServiceAreaSolversFactory.DefaultAlgorithm : algorithm);
            result.SetProperty("TravelMode", "");
            // The mode is matched exactly and case-sensitively, so an unknown word such as
            // "Background" runs in the foreground without deferral.
            var way = args.Length > 7 ? args[7] : "foreground";
            // "reports" sets both Defer and CreateReports, and "deferred" sets only Defer.
            result.SetProperty("Defer", way == "deferred" || way == "reports");
            result.SetProperty("CreateReports", way == "reports");
            result.SetProperty("ReportTemplates", args.Length > 8 ? args[8] : "");
            IPropertySet steps = new PropertySetClass();
            // Pages 0 to 2 are indexed directly, so the component must expose at least three
            // pages.
            foreach (var name in new[] { "StoresLayer", "StoresIDField", "StoresWay" }) steps.SetProperty(name, component.Pages[0].PageType.Name);
            foreach (var name in new[] { "RingsDefinition", "DONUT", "REMOVE_OVERLAP" }) steps.SetProperty(name, component.Pages[1].PageType.Name);
            steps.SetProperty("ItemName", component.Pages[2].PageType.Name);
            try
            {
                // Only "background" goes to ExecuteInBackground; the other modes differ only in
                // the Defer and CreateReports flags.
                if (way == "background") component.ExecuteInBackground(result, steps);
                else component.ExecuteInForeground(result, steps);
            }
            catch (Exception e)
            {
                // Appends the inner exception's message when there is one, e.g. "outer: inner".
                Console.Error.WriteLine(e.Message + (e.InnerException != null ? ": " + e.InnerException.Message : ""));
                return 1;
            }
            var map = ((ESRI.ArcGIS.ArcMapUI.IMxDocument)application.Document).FocusMap;
            for (int i = 0; i < map.LayerCount; i++)
            {
                // The cast expects every map layer to be a feature layer.
                var layer = (IFeatureLayer)map.get_Layer(i);
                Console.WriteLine(layer.Name + ": " + ((IDataset)layer.FeatureClass).Workspace.PathName + " " + ((IDataset)layer.FeatureClass).Name + ", " + layer.FeatureClass.FeatureCount(null) + " areas");
            }
            var folder = dalraRa.Common.Utilities.GetActiveProject(application).Folders["Trade Areas"].Path;
            // Files are sorted newest first by last write time; the deferred modes print the two
            // newest, and the others print one.
            foreach (var file in Directory.GetFiles(folder).OrderBy(File.GetLastWriteTimeUtc).Reverse().Take(way == "deferred" || way == "reports" ? 2 : 1))
                Console.WriteLine(file + ":" + Environment.NewLine + File.ReadAllText(file));
            return 0;
        }
    }
}
