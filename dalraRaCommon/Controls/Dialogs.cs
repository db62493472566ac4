/*
 * Builds the product's small dialogs in code. SimpleDialog stacks controls one row under another
 * through Add, which keeps the next free row in a shared offset. AddButtons must come last,
 * because it places OK and Cancel below that offset and sizes the window to fit. The proxy and
 * street-hierarchy dialogs are built this way and expose their controls' state as properties. The
 * time-of-day control reads and writes a TimeOfDayOptions, and its tool window hides itself when
 * it loses focus.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using dalraRa.Common;

namespace dalraRa
{
    /// <summary>A window handle as the owner of a dialog.</summary>
    public partial class WindowObject : IWin32Window
    {
        private readonly IntPtr m_handle;

        /// <summary>
        /// Wraps a raw window handle so it can be passed as the owner to ShowDialog or MessageBox.
        /// </summary>
        public WindowObject(int hWnd)
        {
            m_handle = new IntPtr(hWnd);
        }

        public IntPtr Handle { get { return m_handle; } }
    }

    /// <summary>A small dialog laid out from top to bottom, with OK and Cancel.</summary>
    public partial class SimpleDialog : Form
    {
        /// <summary>
        /// Y of the next row: Add moves it down and AddButtons reads it, so every control must be
        /// added before the buttons.
        /// </summary>
        private int m_top = 12;

        protected SimpleDialog(string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 100);
        }

        protected T Add<T>(T control, string label = null) where T : Control
        {
            int left = 12;
            // A labeled control starts at x 110, with its label at 12 and 3 pixels lower to line
            // up with the control's text; without a label the control starts at 12.
            if (label != null)
            {
                Controls.Add(new Label { Text = label, Location = new Point(12, m_top + 3), AutoSize = true });
                left = 110;
            }
            control.Location = new Point(left, m_top);
            // The width fills the row to a 12-pixel right margin, 360 - 110 - 12 = 238 when
            // labeled and 336 when not; check boxes size to their text instead.
            if (!(control is CheckBox)) control.Width = 360 - left - 12; else control.AutoSize = true;
            Controls.Add(control);
            m_top += control.Height + 8;
            return control;
        }

        protected void AddButtons()
        {
            // With the default button width of 75, OK spans 192 to 267 and Cancel 273 to 348,
            // which leaves a 12-pixel margin at the right.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, m_top + 4) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, m_top + 4) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            // The height leaves room for the buttons under the last row; controls added after this
            // fall outside the window.
            ClientSize = new Size(360, m_top + 40);
        }
    }

    /// <summary>The proxy the online requests go through.</summary>
    public partial class ProxySettingsForm : SimpleDialog
    {
        private readonly CheckBox m_use;
        private readonly TextBox m_url, m_login, m_password;

        public ProxySettingsForm() : base(RMW.GetStr("IDS_PROXY_SETTINGS", typeof(ProxySettingsForm)))
        {
            m_use = Add(new CheckBox { Text = "Use a proxy server" });
            m_url = Add(new TextBox(), "URL:");
            m_login = Add(new TextBox(), "Login:");
            m_password = Add(new TextBox { UseSystemPasswordChar = true }, "Password:");
            m_use.CheckedChanged += (s, e) => m_url.Enabled = m_login.Enabled = m_password.Enabled = m_use.Checked;
            AddButtons();
        }

        /// <summary>
        /// The setter sets Enabled itself because assigning Checked its current value raises no
        /// CheckedChanged, so the text boxes would stay enabled when false is set on a new form.
        /// </summary>
        public bool UseProxySettings { get { return m_use.Checked; } set { m_use.Checked = value; m_url.Enabled = m_login.Enabled = m_password.Enabled = value; } }
        public string ProxyURL { get { return m_url.Text; } set { m_url.Text = value; } }
        public string ProxyLogin { get { return m_login.Text; } set { m_login.Text = value; } }
        public string ProxyPassword { get { return m_password.Text; } set { m_password.Text = value; } }
    }

    /// <summary>Warns that drive times following the street hierarchy can differ from the shortest ones.</summary>
    public partial class UseStreetHierarchyWarningDlg : SimpleDialog
    {
        private readonly CheckBox m_dontShow;

        public UseStreetHierarchyWarningDlg() : base(RMW.GetStr("IDS_BA", typeof(UseStreetHierarchyWarningDlg)))
        {
            Add(new Label { Text = RMW.GetStr("IDS_STREET_HIERARCHY_WARNING", typeof(UseStreetHierarchyWarningDlg)), Height = 40 });
            m_dontShow = Add(new CheckBox { Text = "Do not show this again" });
            AddButtons();
        }

        public bool DontShowAgain { get { return m_dontShow.Checked; } }
    }
}

namespace dalraRa.Dialogs
{
    /// <summary>The time of day and day of the week a drive time is computed for.</summary>
    public partial class TimeOfDayControl : UserControl
    {
        private readonly CheckBox m_use = new CheckBox { Text = "Use time of day", AutoSize = true, Location = new Point(4, 4) };
        private readonly DateTimePicker m_time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Location = new Point(4, 30), Width = 80 };
        private readonly ComboBox m_day = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(92, 30), Width = 120 };

        public TimeOfDayControl()
        {
            // Items are boxed DayOfWeek values, Sunday first, so SelectedItem matches a DayOfWeek
            // by value.
            m_day.Items.AddRange(Array.ConvertAll((DayOfWeek[])Enum.GetValues(typeof(DayOfWeek)), d => (object)d));
            Controls.AddRange(new Control[] { m_use, m_time, m_day });
            Size = new Size(220, 60);
        }

        public TimeOfDayOptions Value
        {
            // With no day chosen, the day read back is Monday.
            get { return new TimeOfDayOptions { Use = m_use.Checked, Time = m_time.Value.TimeOfDay, Day = (DayOfWeek)(m_day.SelectedItem ?? DayOfWeek.Monday) }; }
            set
            {
                if (value == null) return;
                m_use.Checked = value.Use;
                // Only the time of day counts; the date part is today.
                m_time.Value = DateTime.Today + value.Time;
                m_day.SelectedItem = value.Day;
            }
        }
    }

    /// <summary>A small window holding the time-of-day options, shown beside the button that opens it.</summary>
    public partial class TimeOfDayOptionsForm : Form
    {
        public TimeOfDayControl timeOfDayControl1 = new TimeOfDayControl { Dock = DockStyle.Fill };

        public TimeOfDayOptionsForm()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            // Manual, so that the caller sets Location beside its button.
            StartPosition = FormStartPosition.Manual;
            ClientSize = timeOfDayControl1.Size;
            Controls.Add(timeOfDayControl1);
            // Hiding instead of closing keeps the form and its chosen values for the next time it
            // is shown.
            Deactivate += (s, e) => Hide();
        }
    }
}
