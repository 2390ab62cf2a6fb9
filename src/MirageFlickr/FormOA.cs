/*
 * The Flickr sign-in window. The caller navigates webViewOA to the authorize page and shows the
 * form modally. When the page sends the browser to the callback address given in
 * CoreFlickr.OAuthRequest, the oauth_token and oauth_verifier of its query go into
 * Flickr.AccessToken and Flickr.AccessVerifier and the form closes. Closed without them,
 * AccessVerifier stays null and the caller reports the failed step.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Windows.Forms;

using BRANENO.Lib.FlickrEx;

namespace MirageFlickr
{
    public class FormOA : Form
    {
        /// <summary>
        /// The oauth_callback that CoreFlickr.OAuthRequest sends with the request token.
        /// </summary>
        private const string CallbackUrl = "http://www.oauth-callback.example";

        private CoreFlickr Flickr;

        public System.Windows.Forms.WebBrowser webViewOA;

        public FormOA(CoreFlickr flickr)
        {
            this.InitializeComponent();

            this.Flickr = flickr;
            this.Flickr.AccessToken = null;
            this.Flickr.AccessVerifier = null;
        }

        private void webViewOA_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (e.Url.AbsoluteUri.StartsWith(CallbackUrl, StringComparison.OrdinalIgnoreCase))
            {
                NameValueCollection query = HttpUtility.ParseQueryString(e.Url.Query);
                this.Flickr.AccessToken = query["oauth_token"];
                this.Flickr.AccessVerifier = query["oauth_verifier"];
                e.Cancel = true;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private void InitializeComponent()
        {
            this.webViewOA = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webViewOA
            // 
            this.webViewOA.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webViewOA.Name = "webViewOA";
            this.webViewOA.ScriptErrorsSuppressed = true;
            this.webViewOA.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webViewOA_Navigating);
            // 
            // FormOA
            // 
            this.ClientSize = new System.Drawing.Size(800, 640);
            this.Controls.Add(this.webViewOA);
            this.Name = "FormOA";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Flickr";
            this.ResumeLayout(false);
        }
    }
}
