/*
 * Uploads the painting for the signed-in user. Upload sends it through the FlickrNet library with
 * the tag PrefixTag, puts it into the album UploadAlbumTitle (created when the account has none of
 * that title), into the Mirage group when IsPostMirage and into the favourites when IsFavorite.
 * Each step and the outcome are listed with the strings Up1 to Up9, UpCanceled and UpError. Cancel
 * stops before the next step. Once the painting is on Flickr the dialog closes with
 * DialogResult.OK, which the main window keeps as IsUploaded.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Forms;

using BRANENO.App.MirageFlickr;
using BRANENO.Lib.FlickrEx;

namespace MirageFlickr
{
    /// <summary>
    /// Modal dialog that runs the upload sequence at most once. The preview shows the bitmap it was
    /// given, and the closing handler turns the outcome into DialogResult.
    /// </summary>
    public class FormUpload : Form
    {
        private AppMirageFlickr Mirage;
        private CoreFlickr Flickr;
        private FlickrMirageData MirageData;
        private Bitmap BitmapPaint;
        /// <summary>
        /// Status lines are looked up here by step name, so every name passed to ShowStep must
        /// exist in the AppMirageFlickr.ResName resources.
        /// </summary>
        private ResourceManager LocRM = new ResourceManager(AppMirageFlickr.ResName, typeof(FormMirageFlickr).Assembly);

        /// <summary>
        /// True from the Upload click until its finally block. FormUpload_FormClosing reads it to
        /// refuse closing while a step runs.
        /// </summary>
        private bool IsWorking = false;
        /// <summary>
        /// Set only by a close attempt during a run. It is read between steps by IsCanceled, so a
        /// step already running is never interrupted.
        /// </summary>
        private bool IsCancel = false;
        /// <summary>
        /// Set as soon as UploadPicture returns, so a later album, group or favourite failure, or a
        /// cancel, still ends the dialog with OK.
        /// </summary>
        private bool IsUploaded = false;

        private System.Windows.Forms.PictureBox pictureBoxPaint;
        private System.Windows.Forms.ListBox listBoxStatus;
        private System.Windows.Forms.Button buttonUpload;
        private System.Windows.Forms.Button buttonCancel;

        public FormUpload(AppMirageFlickr mirage, FlickrMirageData mirageData, Bitmap bitmapPaint)
        {
            // Must come first: the controls, including pictureBoxPaint used below, are created
            // here.
            this.InitializeComponent();

            this.Mirage = mirage;
            this.Flickr = mirage.Flickr;
            this.MirageData = mirageData;
            this.BitmapPaint = bitmapPaint;
            this.pictureBoxPaint.Image = bitmapPaint;
        }

        private async void buttonUpload_Click(object sender, EventArgs e)
        {
            // The button is never re-enabled, so each dialog uploads at most once.
            buttonUpload.Enabled = false;
            IsWorking = true;
            try
            {
                // JPEG on the UI thread, where the preview draws the same bitmap
                ShowStep("Up1");
                MemoryStream stream = new MemoryStream();
                BitmapPaint.Save(stream, ImageFormat.Jpeg);
                // Saving leaves the position at the end; rewinding lets the upload read the JPEG
                // from its first byte.
                stream.Position = 0;

                ShowStep("Up3");
                FlickrMineData motif = MirageData.DataMotif;
                string title = "Mirage on:" + motif.Title;
                string description = motif.Description;
                string fileName = AppMirageFlickr.PrefixTag + motif.ID + ".jpg";
                if (IsCanceled()) return;

                ShowStep("Up2");
                // The upload runs on a worker thread so the dialog keeps repainting and can take a
                // close request meanwhile.
                string photoID = await Task.Run(() => Flickr.FlickrNet.UploadPicture(stream, fileName, title, description, AppMirageFlickr.PrefixTag, true, false, false));
                IsUploaded = true;
                if (IsCanceled()) return;

                ShowStep("Up4");
                string albumTitle = Mirage.SettingMirage.UploadAlbumTitle;
                // The album list is fetched only when not yet loaded. The loop also checks
                // IsAlbumInfoReady, so a failed fetch leaves albumID null and leads to creating
                // the album.
                if (!Flickr.IsAlbumInfoReady) await Flickr.EnumAlbumAsync();
                string albumID = null;
                for (int i = 0; Flickr.IsAlbumInfoReady && i < Flickr.AlbumInfo.Count; i++)
                {
                    // Case-insensitive and the first match wins, so an album named "mirage" is
                    // used for the title "Mirage".
                    if (string.Compare(Flickr.AlbumInfo[i].Title, albumTitle, true) == 0)
                    {
                        albumID = Flickr.AlbumInfo[i].PhotosetId;
                        break;
                    }
                }
                if (albumID != null)
                {
                    ShowStep("Up6");
                    await Task.Run(() => Flickr.PutIntoAlbum(albumID, photoID));
                }
                else
                {
                    ShowStep("Up5");
                    // Only a false result from creating the album stops the sequence;
                    // PutIntoAlbum's result is not examined.
                    if (!await Task.Run(() => Flickr.CreateAndPutIntoAlbum(albumTitle, LocRM.GetString("AppTitle"), photoID)))
                    {
                        ShowStep("UpError");
                        return;
                    }
                }
                if (IsCanceled()) return;

                if (Mirage.SettingMirage.IsPostMirage)
                {
                    ShowStep("Up7");
                    // Joins the group on the UI thread before the post, which runs in the
                    // background.
                    Flickr.JoinIntoGroup(AppMirageFlickr.MirageGroupID);
                    if (!await Task.Run(() => Flickr.PostIntoGroup(photoID, AppMirageFlickr.MirageGroupID)))
                    {
                        ShowStep("UpError");
                        return;
                    }
                    if (IsCanceled()) return;
                }

                if (Mirage.SettingMirage.IsFavorite)
                {
                    ShowStep("Up8");
                    await Task.Run(() => Flickr.PostIntoFavorite(photoID));
                }

                ShowStep("Up9");
            }
            catch (Exception expt)
            {
                Console.WriteLine("FormUpload exception:{0}", expt.Message);
                // Any exception from any step ends the run here with UpError; IsUploaded keeps
                // whatever it had reached.
                ShowStep("UpError");
            }
            finally
            {
                // Clearing IsWorking lets the next close go through. The dialog stays open after a
                // cancel or an error until it is closed again.
                IsWorking = false;
                buttonCancel.Text = "Close";
            }
        }

        private void ShowStep(string name)
        {
            listBoxStatus.Items.Add(LocRM.GetString(name));
            // Scrolls so the newest line is the last one shown.
            listBoxStatus.TopIndex = listBoxStatus.Items.Count - 1;
        }

        private bool IsCanceled()
        {
            // The UpCanceled line is added only when a cancel was asked for, so callers can simply
            // return on true.
            if (IsCancel) ShowStep("UpCanceled");
            return IsCancel;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Only asks to close; FormUpload_FormClosing decides whether it happens.
            Close();
        }

        private void FormUpload_FormClosing(object sender, FormClosingEventArgs e)
        {
            // while a step runs, closing only asks to stop before the next one
            if (IsWorking)
            {
                IsCancel = true;
                e.Cancel = true;
                return;
            }
            // Reached only when no step is running, so the result reflects the finished or
            // abandoned run.
            this.DialogResult = IsUploaded ? DialogResult.OK : DialogResult.Cancel;
        }

        private void InitializeComponent()
        {
            this.pictureBoxPaint = new System.Windows.Forms.PictureBox();
            this.listBoxStatus = new System.Windows.Forms.ListBox();
            this.buttonUpload = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPaint)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxPaint
            // 
            this.pictureBoxPaint.BackColor = System.Drawing.Color.Black;
            this.pictureBoxPaint.Location = new System.Drawing.Point(12, 12);
            this.pictureBoxPaint.Name = "pictureBoxPaint";
            this.pictureBoxPaint.Size = new System.Drawing.Size(400, 300);
            this.pictureBoxPaint.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxPaint.TabStop = false;
            // 
            // listBoxStatus
            // 
            this.listBoxStatus.IntegralHeight = false;
            this.listBoxStatus.Location = new System.Drawing.Point(12, 318);
            this.listBoxStatus.Name = "listBoxStatus";
            this.listBoxStatus.SelectionMode = System.Windows.Forms.SelectionMode.None;
            this.listBoxStatus.Size = new System.Drawing.Size(400, 100);
            this.listBoxStatus.TabStop = false;
            // 
            // buttonUpload
            // 
            this.buttonUpload.Location = new System.Drawing.Point(256, 426);
            this.buttonUpload.Name = "buttonUpload";
            this.buttonUpload.Size = new System.Drawing.Size(75, 25);
            this.buttonUpload.TabIndex = 0;
            this.buttonUpload.Text = "Upload";
            this.buttonUpload.UseVisualStyleBackColor = true;
            this.buttonUpload.Click += new System.EventHandler(this.buttonUpload_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(337, 426);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 25);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // FormUpload
            // 
            this.AcceptButton = this.buttonUpload;
            this.ClientSize = new System.Drawing.Size(424, 463);
            this.Controls.Add(this.pictureBoxPaint);
            this.Controls.Add(this.listBoxStatus);
            this.Controls.Add(this.buttonUpload);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormUpload";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Flickr";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormUpload_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPaint)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
