/*
 * Loads the current slideshow settings into the dialog's controls when it is first shown. It
 * writes them back to the shared AppMirageFlickr settings and its CoreFlickr search options when
 * OK is pressed. Intervals and search options are turned into combo indexes by tables in the Shown
 * handler, and back into values by matching tables in the OK handler, so both tables and the combo
 * item lists must stay in step. The sign-in button runs a three-step OAuth exchange through
 * CoreFlickr and a FormOA window, then calls UpdateControls. UpdateControls hides the sign-in
 * controls and enables the safe-search choice once a user ID is present. A painter list drops down
 * over the form and collapses when toggled or when the mouse leaves it.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

using FlickrNet;

using BRANENO.App.MirageFlickr;
using BRANENO.Lib.ControlDT;
using BRANENO.Lib.FlickrEx;

namespace MirageFlickr
{
    public class FormSettingL : Form
    {
        /// <summary>
        /// Shared application object; its SettingMirage holds the frame and full-screen intervals
        /// and the painter flags this dialog edits.
        /// </summary>
        private AppMirageFlickr Mirage;
        /// <summary>
        /// Taken from Mirage.Flickr in the constructor; the public-site choice, search options and
        /// OAuth state are all read and written through it.
        /// </summary>
        private CoreFlickr Flickr;
        /// <summary>
        /// Looks up the localized strings OAuthNG, UrlHelp and UrlCommons.
        /// </summary>
        private ResourceManager LocRM = new ResourceManager(AppMirageFlickr.ResName, typeof(FormMirageFlickr).Assembly);
        /// <summary>
        /// Arrow images for buttonVpList: U while the painter list is open, D while it is closed.
        /// They are loaded in the Shown handler, so they stay null until the form is first shown.
        /// </summary>
        private Image ImageButtonU;
        private Image ImageButtonD;
        private Image ImageVP;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboTime;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox comboFull;
        private System.Windows.Forms.Button buttonVpList;
        private System.Windows.Forms.CheckedListBox listBoxPainter;
        private System.Windows.Forms.PictureBox pictureVP;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ComboBox comboContent;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox comboSafe;
        private System.Windows.Forms.CheckBox checkCommons;
        private System.Windows.Forms.LinkLabel linkLabelCommons;
        private System.Windows.Forms.Button buttonOA;
        private System.Windows.Forms.Button buttonHelp;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Label labelOA;

        private System.Net.WebClient Client = new System.Net.WebClient();

        /// <summary>
        /// mirage must not be null, because its Flickr is read at once and every handler uses both
        /// fields.
        /// </summary>
        public FormSettingL(AppMirageFlickr mirage)
        {
            this.InitializeComponent();

            this.Mirage = mirage;
            this.Flickr = this.Mirage.Flickr;
        }

        private void FormSettingL_Shown(object sender, EventArgs e)
        {
            // Each resource name must match an embedded file exactly; an unknown name gives a null
            // stream and loading the image fails.
            Assembly ass = Assembly.GetExecutingAssembly();
            this.ImageButtonU = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.Up.png"));
            this.ImageButtonD = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.Down.png"));
            this.ImageVP = Image.FromStream(ass.GetManifestResourceStream("MirageFlickr.Assets.VP_Bunner.png"));

            this.buttonVpList.Image = this.ImageButtonD;
            this.pictureVP.Image = this.ImageVP;

            // Only Commons is reflected in the check box; any other site leaves it unchecked, and
            // pressing OK then stores All.
            if (this.Flickr.PublicSite == FlickrPublicSite.Commons)
            {
                this.checkCommons.Checked = true;
            }

            // The personal-site choice is reset to All as soon as the dialog opens, even if the
            // user later cancels.
            this.Flickr.PersonalSite = FlickrPersonalSite.All;

            int index;
            // Stored frame intervals 5, 10, 15, 30 and 60 become indexes 0 to 4. Any other value,
            // for example 20, falls to index 0, so pressing OK would then save 5.
            int interval = this.Mirage.SettingMirage.IntervalFrame;
            switch (interval)
            {
                case 5:
                    index = 0;
                    break;
                case 10:
                    index = 1;
                    break;
                case 15:
                    index = 2;
                    break;
                case 30:
                    index = 3;
                    break;
                case 60:
                    index = 4;
                    break;
                default:
                    index = 0;
                    break;
            }
            this.comboTime.SelectedIndex = index;

            // Uses the same table plus 0 at index 5, which is comboFull's extra sixth item. An
            // unknown value such as 45 also shows index 0.
            interval = this.Mirage.SettingMirage.IntervalFull;
            switch (interval)
            {
                case 5:
                    index = 0;
                    break;
                case 10:
                    index = 1;
                    break;
                case 15:
                    index = 2;
                    break;
                case 30:
                    index = 3;
                    break;
                case 60:
                    index = 4;
                    break;
                case 0:
                    index = 5;
                    break;
                default:
                    index = 0;
                    break;
            }
            this.comboFull.SelectedIndex = index;

            // SafetyLevel Safe, Moderate and Restricted are 1 to 3, so subtracting one gives
            // indexes 0 to 2. A value of 0 would give -1, which Math.Max raises to 0.
            this.comboSafe.SelectedIndex = Math.Max(0, (int)this.Flickr.OptionSearch.SafeSearch - 1);
            // The same offset maps ContentTypeSearch PhotosOnly through All to indexes 0 to 6, in
            // the order buttonOK_Click uses.
            this.comboContent.SelectedIndex = Math.Max(0, (int)this.Flickr.OptionSearch.ContentType - 1);

            this.listBoxPainter.Items.Clear();
            // The painter count of 17 is fixed here and in buttonOK_Click. Item i is painter
            // number i, and a nonzero AppearPainter entry shows as checked.
            for (int i = 0; i < AppMirageFlickr.NumberOfPainter; i++)
            {
                this.listBoxPainter.Items.Add(Mirage.AppVp.Vp.GetPainterName(i), Mirage.SettingMirage.AppearPainter[i] != 0);
            }

            this.UpdateControls();
        }

        private void UpdateControls()
        {
            // The user counts as signed in only when OAuthInfo exists and its Nsid is non-empty.
            // If OAuthInfo or Nsid is null, the lifted comparison is false and the user counts as
            // signed out.
            bool loginOA = (this.Flickr.OAuthInfo?.Nsid?.Length > 0);
            this.buttonOA.Visible = !loginOA;
            this.labelOA.Visible = !loginOA;
            this.comboSafe.Enabled = loginOA;
        }

        /// <summary>
        /// Every selected index maps back through tables that mirror those in the Shown handler. An
        /// index of -1, meaning nothing is selected, falls to each default.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (this.checkCommons.Checked) { this.Flickr.PublicSite = FlickrPublicSite.Commons; }
            else { this.Flickr.PublicSite = FlickrPublicSite.All; }

            int interval;

            // Indexes 0 to 2 give Safe, Moderate and Restricted; any other index falls back to
            // Safe.
            switch (this.comboSafe.SelectedIndex)
            {
                case 0:
                    this.Flickr.OptionSearch.SafeSearch = SafetyLevel.Safe;
                    break;
                case 1:
                    this.Flickr.OptionSearch.SafeSearch = SafetyLevel.Moderate;
                    break;
                case 2:
                    this.Flickr.OptionSearch.SafeSearch = SafetyLevel.Restricted;
                    break;
                default:
                    this.Flickr.OptionSearch.SafeSearch = SafetyLevel.Safe;
                    break;
            }
            switch (this.comboContent.SelectedIndex)
            {
                case 0:
                    this.Flickr.OptionSearch.ContentType = ContentTypeSearch.PhotosOnly;
                    break;
                case 1:
                    this.Flickr.OptionSearch.ContentType = ContentTypeSearch.ScreenshotsOnly;
                    break;
                case 2:
                    this.Flickr.OptionSearch.ContentType = ContentTypeSearch.OtherOnly;
                    break;
                case 3:
                    this.Flickr.OptionSearch.ContentType = ContentTypeSearch.PhotosAndScreenshots;
                    break;
                case 4:
                    this.Flickr.OptionSearch.ContentType = ContentTypeSearch.ScreenshotsAndOthers;
                    break;
                case 5:
                    this.Flickr.OptionSearch.ContentType = ContentTypeSearch.PhotosAndOthers;
                    break;
                case 6:
                    this.Flickr.OptionSearch.ContentType = ContentTypeSearch.All;
                    break;
                default:
                    this.Flickr.OptionSearch.ContentType = ContentTypeSearch.All;
                    break;
            }

            // Index 3, for example, stores 30.
            switch (this.comboTime.SelectedIndex)
            {
                case 0:
                    interval = 5;
                    break;
                case 1:
                    interval = 10;
                    break;
                case 2:
                    interval = 15;
                    break;
                case 3:
                    interval = 30;
                    break;
                case 4:
                    interval = 60;
                    break;
                default:
                    interval = 5;
                    break;
            }
            this.Mirage.SettingMirage.IntervalFrame = interval;

            // Index 5 stores 0, the only way this dialog sets IntervalFull to 0.
            switch (this.comboFull.SelectedIndex)
            {
                case 0:
                    interval = 5;
                    break;
                case 1:
                    interval = 10;
                    break;
                case 2:
                    interval = 15;
                    break;
                case 3:
                    interval = 30;
                    break;
                case 4:
                    interval = 60;
                    break;
                case 5:
                    interval = 0;
                    break;
                default:
                    interval = 5;
                    break;
            }
            this.Mirage.SettingMirage.IntervalFull = interval;

            // All 17 flags are cleared first so unchecked painters end as 0. Then each checked
            // index is set to 1, and that index equals the painter number added in the Shown
            // handler.
            for (int i = 0; i < AppMirageFlickr.NumberOfPainter; i++)
            {
                this.Mirage.SettingMirage.AppearPainter[i] = 0;
            }
            for (int i = 0; i < this.listBoxPainter.CheckedIndices.Count; i++)
            {
                int index = this.listBoxPainter.CheckedIndices[i];
                this.Mirage.SettingMirage.AppearPainter[index] = 1;
            }

            // All values are stored before the dialog closes; no DialogResult is set here.
            this.Close();
        }

        /// <summary>
        /// Nothing is written back, but PersonalSite was already reset when the dialog was shown.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Runs a three-step sign-in, and each failing step shows OAuthNG with its step number.
        /// Step 1 needs a request URL. Step 2 shows that page in FormOA, which is given
        /// this.Flickr, and then needs AccessVerifier to be filled. Step 3 needs OAuthAccess to
        /// produce a token.
        /// </summary>
        private async void buttonOA_Click(object sender, EventArgs e)
        {
            await this.Flickr.OAuthRequest();

            if (this.Flickr.RequestUrl.Length > 0)
            {
                FormOA formOA = new FormOA(this.Flickr);

                formOA.webViewOA.Navigate(this.Flickr.RequestUrl);

                // ShowDialog blocks until the sign-in window closes, so AccessVerifier is checked
                // only afterwards. The modal form is disposed explicitly because closing it does
                // not dispose it.
                formOA.ShowDialog(this);
                formOA.Dispose();

                if (this.Flickr.AccessVerifier.Length > 0)
                {
                    await this.Flickr.OAuthAccess();

                    // A non-empty token marks success. SetupOAuth runs before UpdateControls,
                    // which then hides the sign-in button and enables safe search.
                    if (this.Flickr.OAuthInfo.Token.Length > 0)
                    {
                        this.Flickr.SetupOAuth();
                        this.UpdateControls();
                    }
                    else
                    {
                        MessageBox.Show(this.LocRM.GetString("OAuthNG") + "(process 3)");
                    }
                }
                else
                {
                    MessageBox.Show(this.LocRM.GetString("OAuthNG") + "(process 2)");
                }
            }
            else
            {
                MessageBox.Show(this.LocRM.GetString("OAuthNG") + "(process 1)");
            }
        }

        private void buttonVpList_Click(object sender, EventArgs e)
        {
            // Collapsing shrinks the list to 16 pixels and hides it. Expanding shows it first and
            // then sizes it to PreferredHeight. The arrow image is swapped in both cases to match.
            if (this.listBoxPainter.Visible)
            {
                this.listBoxPainter.Height = 16;
                this.listBoxPainter.Visible = false;
                this.buttonVpList.Image = ImageButtonD;
            }
            else
            {
                this.listBoxPainter.Visible = true;
                this.listBoxPainter.Height = this.listBoxPainter.PreferredHeight;
                this.buttonVpList.Image = ImageButtonU;
            }
        }

        private void listBoxPainter_MouseLeave(object sender, EventArgs e)
        {
            // Hides the list as soon as the pointer leaves it but keeps its height; the next
            // expand sets the height again anyway.
            if (this.listBoxPainter.Visible)
            {
                this.listBoxPainter.Visible = false;
                this.buttonVpList.Image = ImageButtonD;
            }
        }

        private void pictureVP_Click(object sender, EventArgs e)
        {
            // Clicking the banner image toggles the painter list just like the arrow button.
            this.buttonVpList_Click(sender, e);
        }

        private void buttonHelp_Click(object sender, EventArgs e)
        {
            // The help address comes from the resource table, so it can differ by language.
            CoreBrowser.ExeBrowser(this.LocRM.GetString("UrlHelp"), null);
        }

        private void linkLabelCommons_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Marks the link visited before the Commons page opens.
            this.linkLabelCommons.LinkVisited = true;
            CoreBrowser.ExeBrowser(this.LocRM.GetString("UrlCommons"), null);
        }

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer's component container on explicit disposal, then lets the base
            // Form dispose its controls.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSettingL));
            this.label2 = new System.Windows.Forms.Label();
            this.comboTime = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.comboFull = new System.Windows.Forms.ComboBox();
            this.buttonVpList = new System.Windows.Forms.Button();
            this.listBoxPainter = new System.Windows.Forms.CheckedListBox();
            this.pictureVP = new System.Windows.Forms.PictureBox();
            this.label5 = new System.Windows.Forms.Label();
            this.comboContent = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.comboSafe = new System.Windows.Forms.ComboBox();
            this.checkCommons = new System.Windows.Forms.CheckBox();
            this.linkLabelCommons = new System.Windows.Forms.LinkLabel();
            this.buttonOA = new System.Windows.Forms.Button();
            this.buttonHelp = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.labelOA = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureVP)).BeginInit();
            this.SuspendLayout();
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // comboTime
            // 
            this.comboTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboTime.FormattingEnabled = true;
            this.comboTime.Items.AddRange(new object[] {
            resources.GetString("comboTime.Items"),
            resources.GetString("comboTime.Items1"),
            resources.GetString("comboTime.Items2"),
            resources.GetString("comboTime.Items3"),
            resources.GetString("comboTime.Items4")});
            resources.ApplyResources(this.comboTime, "comboTime");
            this.comboTime.Name = "comboTime";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // comboFull
            // 
            this.comboFull.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboFull.FormattingEnabled = true;
            this.comboFull.Items.AddRange(new object[] {
            resources.GetString("comboFull.Items"),
            resources.GetString("comboFull.Items1"),
            resources.GetString("comboFull.Items2"),
            resources.GetString("comboFull.Items3"),
            resources.GetString("comboFull.Items4"),
            resources.GetString("comboFull.Items5")});
            resources.ApplyResources(this.comboFull, "comboFull");
            this.comboFull.Name = "comboFull";
            // 
            // buttonVpList
            // 
            resources.ApplyResources(this.buttonVpList, "buttonVpList");
            this.buttonVpList.Name = "buttonVpList";
            this.buttonVpList.UseVisualStyleBackColor = true;
            this.buttonVpList.Click += new System.EventHandler(this.buttonVpList_Click);
            // 
            // listBoxPainter
            // 
            this.listBoxPainter.CheckOnClick = true;
            this.listBoxPainter.FormattingEnabled = true;
            resources.ApplyResources(this.listBoxPainter, "listBoxPainter");
            this.listBoxPainter.Name = "listBoxPainter";
            this.listBoxPainter.MouseLeave += new System.EventHandler(this.listBoxPainter_MouseLeave);
            // 
            // pictureVP
            // 
            resources.ApplyResources(this.pictureVP, "pictureVP");
            this.pictureVP.Name = "pictureVP";
            this.pictureVP.TabStop = false;
            this.pictureVP.Click += new System.EventHandler(this.pictureVP_Click);
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // comboContent
            // 
            this.comboContent.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboContent.FormattingEnabled = true;
            this.comboContent.Items.AddRange(new object[] {
            resources.GetString("comboContent.Items"),
            resources.GetString("comboContent.Items1"),
            resources.GetString("comboContent.Items2"),
            resources.GetString("comboContent.Items3"),
            resources.GetString("comboContent.Items4"),
            resources.GetString("comboContent.Items5"),
            resources.GetString("comboContent.Items6")});
            resources.ApplyResources(this.comboContent, "comboContent");
            this.comboContent.Name = "comboContent";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // comboSafe
            // 
            this.comboSafe.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboSafe.FormattingEnabled = true;
            this.comboSafe.Items.AddRange(new object[] {
            resources.GetString("comboSafe.Items"),
            resources.GetString("comboSafe.Items1"),
            resources.GetString("comboSafe.Items2")});
            resources.ApplyResources(this.comboSafe, "comboSafe");
            this.comboSafe.Name = "comboSafe";
            // 
            // checkCommons
            // 
            resources.ApplyResources(this.checkCommons, "checkCommons");
            this.checkCommons.Name = "checkCommons";
            this.checkCommons.UseVisualStyleBackColor = true;
            // 
            // linkLabelCommons
            // 
            resources.ApplyResources(this.linkLabelCommons, "linkLabelCommons");
            this.linkLabelCommons.Name = "linkLabelCommons";
            this.linkLabelCommons.TabStop = true;
            this.linkLabelCommons.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelCommons_LinkClicked);
            // 
            // buttonOA
            // 
            this.buttonOA.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.buttonOA, "buttonOA");
            this.buttonOA.Name = "buttonOA";
            this.buttonOA.UseVisualStyleBackColor = true;
            this.buttonOA.Click += new System.EventHandler(this.buttonOA_Click);
            // 
            // buttonHelp
            // 
            resources.ApplyResources(this.buttonHelp, "buttonHelp");
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // labelOA
            // 
            resources.ApplyResources(this.labelOA, "labelOA");
            this.labelOA.Name = "labelOA";
            // 
            // FormSettingL
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.listBoxPainter);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.buttonOA);
            this.Controls.Add(this.linkLabelCommons);
            this.Controls.Add(this.checkCommons);
            this.Controls.Add(this.comboSafe);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.comboContent);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.pictureVP);
            this.Controls.Add(this.buttonVpList);
            this.Controls.Add(this.comboFull);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comboTime);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.labelOA);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSettingL";
            this.Shown += new System.EventHandler(this.FormSettingL_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureVP)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
