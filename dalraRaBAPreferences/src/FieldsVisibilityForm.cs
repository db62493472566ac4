/*
 * Modal dialog around a FieldsVisibilityControl for the file set through BdsFile: OK applies the
 * control's changes and tells the user a restart is needed, and Cancel closes without applying
 * them.
 */
using System;
using System.Windows.Forms;
using dalraRa.Common;
using dalraRa.Controls;

namespace dalraRa.BAPreferences
{
	/// <summary>
	/// Summary description for FieldsVisibilityForm.
	/// </summary>
	internal class FieldsVisibilityForm : System.Windows.Forms.Form
	{
        private System.ComponentModel.IContainer components;
        private Button okButton;
        private Button cancelButton;
        private FieldsVisibilityControl fieldsVisibilityControl;
		public FieldsVisibilityForm()
		{
			InitializeComponent();
		}



        /// <summary>
        /// Forwards directly to the hosted control, so it should be set before the dialog is shown.
        /// </summary>
        public string BdsFile {
           get{ return fieldsVisibilityControl.BdsFile;}
            set {fieldsVisibilityControl.BdsFile = value;}
        }


        private void okButton_Click(object sender, EventArgs e)
        {
            // Apply runs before the notice, and okButton's DialogResult.OK then closes the form.
            fieldsVisibilityControl.Apply();
            MessageBox.Show(this, RMW.GetStr("IDS_NEED_TO_RESTART", this), RMW.GetStr("IDS_BA", this), MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FieldsVisibilityForm));
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.fieldsVisibilityControl = new dalraRa.Controls.FieldsVisibilityControl();
            this.SuspendLayout();
            // 
            // okButton
            // 
            resources.ApplyResources(this.okButton, "okButton");
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Name = "okButton";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // fieldsVisibilityControl
            // 
            resources.ApplyResources(this.fieldsVisibilityControl, "fieldsVisibilityControl");
            this.fieldsVisibilityControl.CanApply = false;
            this.fieldsVisibilityControl.Name = "fieldsVisibilityControl";
            // 
            // FieldsVisibilityForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.CancelButton = this.cancelButton;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.fieldsVisibilityControl);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FieldsVisibilityForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.ResumeLayout(false);
        }
        #endregion
    }
}
