using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using dalraRa.BAPreferences;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Examples
{
    /// <summary>
    /// Does the desktop host's part for the preferences page: its options dialog holds the page, initialises it with
    /// the application, restores it from the settings and, on OK, writes it back. Each argument is a shapefile shown
    /// as a layer of the application's map. Exits 0 on OK, 1 on Cancel.
    /// </summary>
    public static class PreferencesHost
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            var app = new AppRefClass();
            foreach (var shapefile in args)
            {
                var workspace = (IFeatureWorkspace)new ShapefileWorkspaceFactoryClass().OpenFromFile(Path.GetDirectoryName(Path.GetFullPath(shapefile)), 0);
                var layer = new FeatureLayerClass { FeatureClass = workspace.OpenFeatureClass(Path.GetFileNameWithoutExtension(shapefile)) };
                ((IMxDocument)app.Document).FocusMap.AddLayer(layer);
            }
            using (var dialog = new Form { Text = "Options", ClientSize = new Size(480, 500), StartPosition = FormStartPosition.CenterScreen })
            {
                var page = new PreferencesPage { Dock = DockStyle.Fill };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                dialog.Controls.Add(page);
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                app.hWnd = dialog.Handle.ToInt32();

                page.Init(app);
                page.RestoreStatus(app);
                if (dialog.ShowDialog() != DialogResult.OK) return 1;
                page.WriteStatus(app);
                Console.WriteLine("Preferences written.");
                return 0;
            }
        }
    }
}
