using System;
using System.Drawing;
using System.Windows.Forms;
using dalraRa.BAPreferences;
using ESRI.ArcGIS.Framework;

namespace dalraRa.Examples
{
    /// <summary>
    /// Does the desktop host's part for the preferences page: its options dialog holds the page, initialises it with
    /// the application, restores it from the settings and, on OK, writes it back. Exits 0 on OK, 1 on Cancel.
    /// </summary>
    public static class PreferencesHost
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            var app = new AppRefClass();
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
