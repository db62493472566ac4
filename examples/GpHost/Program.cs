using System;
using System.Globalization;
using System.Runtime.InteropServices;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace GpHost
{
    /// <summary>
    /// Does the GIS host's part for the tools: with no arguments lists what the factory offers;
    /// "GpHost ToolName value value ..." runs one tool with one value per parameter ('#' keeps the
    /// default), prints its messages and the environment settings it made, and exits non-zero when
    /// the tool reports an error.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            IGPFunctionFactory factory = FunctionFactoryClass.Instance;
            if (args.Length == 0)
            {
                var names = factory.GetFunctionNames();
                names.Reset();
                for (var n = names.Next(); n != null; n = names.Next())
                    Console.WriteLine(n.Name + "\t" + n.DisplayName + "\t" + n.Category);
                return 0;
            }
            try
            {
                return Run(factory, args);
            }
            finally
            {
                DataStore.SaveAll();
            }
        }

        private static int Run(IGPFunctionFactory factory, string[] args)
        {
            IGPFunction tool;
            try { tool = factory.GetFunction(args[0]); }
            catch (Exception e) { tool = null; Console.Error.WriteLine(e.Message); }
            if (tool == null)
            {
                Console.Error.WriteLine("No tool named " + args[0]);
                return 2;
            }
            if (!tool.IsLicensed())
            {
                Console.Error.WriteLine(tool.Name + " is not licensed.");
                return 3;
            }

            IArray parameters = tool.ParameterInfo;
            for (int i = 0; i < parameters.Count && i + 1 < args.Length; i++)
            {
                var param = (IGPParameterEdit)parameters.get_Element(i);
                if (args[i + 1] == "#") continue;
                try { param.Value = param.DataType.CreateValue(args[i + 1]); }
                catch (ArgumentException e)
                {
                    Console.Error.WriteLine("ERROR " + param.Name + ": " + e.Message);
                    return 1;
                }
            }

            // The host's map: a layer given to a layer parameter is put in it, as the map's layers are offered.
            GPUtilitiesClass.Map = new MapClass();
            for (int i = 0; i < parameters.Count; i++)
                if (((IGPParameter)parameters.get_Element(i)).Value is GPFeatureLayerClass value && value.Layer == null)
                {
                    try { value.Layer = new GPUtilitiesClass().DecodeLayer(value); }
                    catch (COMException) { continue; }
                    if (value.Layer != null) GPUtilitiesClass.Map.AddLayer(value.Layer);
                }

            // Values after the tool's parameters are shapefiles in the map of a desktop application hosting the tool.
            if (args.Length > parameters.Count + 1)
            {
                var app = new ESRI.ArcGIS.Framework.AppRefClass();
                for (int i = parameters.Count + 1; i < args.Length; i++)
                {
                    var workspace = (IFeatureWorkspace)new ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactoryClass().OpenFromFile(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(args[i])), 0);
                    var name = System.IO.Path.GetFileNameWithoutExtension(args[i]);
                    var layer = new FeatureLayerClass { FeatureClass = workspace.OpenFeatureClass(name), Name = name };
                    ((ESRI.ArcGIS.ArcMapUI.IMxDocument)app.Document).FocusMap.AddLayer(layer);
                    // A layer parameter naming this layer's data is the document's layer, as in the host.
                    for (int j = 0; j < parameters.Count; j++)
                        if (((IGPParameter)parameters.get_Element(j)).Value is GPFeatureLayerClass value && value.Layer is IFeatureLayer given && given.FeatureClass == layer.FeatureClass) value.Layer = layer;
                }
                dalraRa.Common.BAExtension.Instance.Application = app;
            }

            IGPEnvironmentManager envMgr = new GPEnvironmentManagerClass();
            // As the host does while values are set: the tool updates its lists and checks from them (UpdateParameters,
            // validation with updated values); a value given that the tool then changed is set back, and all validated again.
            IGPMessages validation = null;
            for (int pass = 0; pass < 2; pass++)
            {
                try { if (tool is IGPFunction2 tool2) tool2.UpdateParameters(parameters, envMgr); }
                catch (Exception e) { Console.Error.WriteLine("ERROR " + e.Message); return 1; }
                validation = tool.Validate(parameters, true, envMgr);
                for (int i = 0; i < parameters.Count; i++)
                {
                    var param = (IGPParameterEdit)parameters.get_Element(i);
                    param.HasBeenValidated = true;
                    if (pass > 0 || i + 1 >= args.Length || args[i + 1] == "#") continue;
                    var given = param.DataType.CreateValue(args[i + 1]);
                    if (param.Value == null || param.Value.GetAsText() != given.GetAsText()) param.Value = given;
                }
            }
            bool bad = false;
            for (int i = 0; i < validation.Count; i++)
            {
                var msg = validation.GetMessage(i);
                var param = (IGPParameterEdit)parameters.get_Element(i);
                param.HasBeenValidated = true;
                if (msg.IsError())
                {
                    Console.Error.WriteLine("ERROR " + param.Name + ": " + msg.Description);
                    bad = true;
                }
                else if (msg.IsWarning())
                    Console.WriteLine("WARNING " + param.Name + ": " + msg.Description);
            }
            if (bad) return 1;

            IGPMessages messages = new GPMessagesClass();
            tool.Execute(parameters, new TrackCancelClass(), envMgr, messages);
            for (int i = 0; i < messages.Count; i++)
            {
                var msg = messages.GetMessage(i);
                if (msg.IsError() || msg.IsAbort()) Console.Error.WriteLine("ERROR " + msg.ErrorCode + ": " + msg.Description);
                else if (msg.IsWarning()) Console.WriteLine("WARNING " + msg.Description);
                else Console.WriteLine(msg.Description);
            }
            for (int i = 0; i < parameters.Count; i++)
                if (((IGPParameter)parameters.get_Element(i)).Value is GPFeatureLayerClass value && value.Layer is IGeoFeatureLayer layer)
                    Console.WriteLine("RENDERER " + ((IGPParameter)parameters.get_Element(i)).Name + " = " + RendererText.Describe(layer.Renderer));
            var environments = envMgr.GetEnvironments();
            for (int i = 0; i < environments.Count; i++)
            {
                var env = (IGPEnvironment)environments.get_Element(i);
                Console.WriteLine("ENV " + env.Name + " = " + (env.Value == null ? "" : env.Value.GetAsText()));
            }
            return messages.MaxSeverity == esriGPMessageSeverity.esriGPMessageSeverityError ? 1 : 0;
        }
    }
}
