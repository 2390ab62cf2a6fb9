/*
 * The registration dialog FormSetting opens when Personal is chosen while unregistered. OK checks
 * the name and key with CoreNameRegist made from the AppMirageFlickr constants and sets
 * SettingMirage.IsRegistered only for a valid pair; FormSetting reads that flag afterwards.
 */
using System;
using System.Resources;
using System.Windows.Forms;

using BRANENO.App.MirageFlickr;
using BRANENO.Lib.RegistApp;

namespace MirageFlickr
{
    public class FormRegist : Form
    {
        /// <summary>
        /// The form writes only SettingMirage.IsRegistered on this shared object, and only after a
        /// successful check.
        /// </summary>
        private AppMirageFlickr Mirage;
        /// <summary>
        /// Message texts come from the MirageFlickr.ResourceBraneno resources in the assembly that
        /// holds FormMirageFlickr.
        /// </summary>
        private ResourceManager LocRM = new ResourceManager("MirageFlickr.ResourceBraneno", typeof(FormMirageFlickr).Assembly);

        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.TextBox textBoxName;
        private System.Windows.Forms.Label labelKey;
        private System.Windows.Forms.TextBox textBoxKey;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

        public FormRegist(AppMirageFlickr mirage)
        {
            this.InitializeComponent();

            this.Mirage = mirage;
        }

        /// <summary>
        /// Runs on the OK button and, through AcceptButton, on Enter.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Because of the trim, a field holding only spaces counts as empty, and surrounding
            // spaces never reach the check.
            string name = this.textBoxName.Text.Trim();
            string key = this.textBoxKey.Text.Trim();

            // If either field is empty, the dialog shows MessageNoRegist and stays open without
            // running the check.
            if (name.Length == 0 || key.Length == 0)
            {
                MessageBox.Show(this, LocRM.GetString("MessageNoRegist"));
                return;
            }

            // The checker is made anew on each click from the AppMirageFlickr constants.
            CoreNameRegist regist = new CoreNameRegist(AppMirageFlickr.RegistDigit, AppMirageFlickr.RegistMagicA, AppMirageFlickr.RegistMagicB);
            if (regist.CheckValid(name, key))
            {
                this.Mirage.SettingMirage.IsRegistered = true;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                // A rejected pair keeps the dialog open for another try and leaves IsRegistered as
                // it was.
                MessageBox.Show(this, LocRM.GetString("MessageRegistNg"));
            }
        }

        /// <summary>
        /// Runs on the Cancel button and, through CancelButton, on Esc; IsRegistered is not
        /// touched.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.labelName = new System.Windows.Forms.Label();
            this.textBoxName = new System.Windows.Forms.TextBox();
            this.labelKey = new System.Windows.Forms.Label();
            this.textBoxKey = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelName
            // 
            this.labelName.AutoSize = true;
            this.labelName.Location = new System.Drawing.Point(12, 15);
            this.labelName.Name = "labelName";
            this.labelName.Text = "Name";
            // 
            // textBoxName
            // 
            this.textBoxName.Location = new System.Drawing.Point(80, 12);
            this.textBoxName.Name = "textBoxName";
            this.textBoxName.Size = new System.Drawing.Size(220, 20);
            this.textBoxName.TabIndex = 0;
            // 
            // labelKey
            // 
            this.labelKey.AutoSize = true;
            this.labelKey.Location = new System.Drawing.Point(12, 45);
            this.labelKey.Name = "labelKey";
            this.labelKey.Text = "Key";
            // 
            // textBoxKey
            // 
            this.textBoxKey.Location = new System.Drawing.Point(80, 42);
            this.textBoxKey.Name = "textBoxKey";
            this.textBoxKey.Size = new System.Drawing.Size(220, 20);
            this.textBoxKey.TabIndex = 1;
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(144, 76);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 25);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(225, 76);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 25);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // FormRegist
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(314, 113);
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.textBoxName);
            this.Controls.Add(this.labelKey);
            this.Controls.Add(this.textBoxKey);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormRegist";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Registration";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
