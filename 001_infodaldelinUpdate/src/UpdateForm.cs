/*
 * Shows the result of an update check in a read-only rich text box: news and, when a newer version
 * is allowed, its number and change log. The visit button opens the application's home page. The
 * skip button stores the shown version so CheckIgnore hides it from later checks. Each button
 * closes the form.
 */
#region Using directives

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

#endregion

namespace info.daldelin.Update
{
    internal partial class UpdateForm : Form
    {
        private readonly UpdateInfo info;
        private readonly UpdateData data;

        internal UpdateForm(UpdateInfo info, UpdateData data)
        {
            this.data = data;
            this.info = info;
            this.InitializeComponent();
            this.Fill();
            // Appends to the title that InitializeComponent set from resources.
            this.Text += " - " + data.AppName;
        }


        /// <summary>
        /// Builds the text by inserting at the caret: setting SelectionFont first makes the next
        /// SelectedText use that font, giving a bold heading followed by regular text.
        /// </summary>
        private void Fill()
        {
            if (this.info.MOTD != "")
            {
                this.rtfMessage.SelectionFont = new Font(this.rtfMessage.SelectionFont, FontStyle.Bold);
                this.rtfMessage.SelectedText = data.AppName + " News";
                this.rtfMessage.SelectionFont = new Font(this.rtfMessage.SelectionFont, FontStyle.Regular);
                this.rtfMessage.SelectedText = "\n\n" + this.info.MOTD + "\n\n";

            }
            if (this.info.Update)
            {
                this.rtfMessage.SelectionFont = new Font(this.rtfMessage.SelectionFont, FontStyle.Bold);
                this.rtfMessage.SelectedText = "A new update is available";
                this.rtfMessage.SelectionFont = new Font(this.rtfMessage.SelectionFont, FontStyle.Regular);
                this.rtfMessage.SelectedText = String.Format("\n\nVersion {0:D}.{1:D}" +
                                                             " (release {2:D}, build {3:D})" +
                                                             " of {4} is available.\n\n",
                                                             this.info.Version, this.info.Revision,
                                                             this.info.Release, this.info.Build, data.AppName);
                this.rtfMessage.SelectionFont = new Font(this.rtfMessage.SelectionFont, FontStyle.Bold);
                this.rtfMessage.SelectedText = "Release changes";
                this.rtfMessage.SelectionFont = new Font(this.rtfMessage.SelectionFont, FontStyle.Regular);
                this.rtfMessage.SelectedText = "\n\n" + this.info.ChangeLog + "\n\n";

                // Only an update makes the skip button visible here.
                this.btSkipUpdate.Visible = true;
            }
            // Moves the caret back to the start after the inserts.
            this.rtfMessage.Select(0, 0);
        }



        private void btClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btVisitWebSite_Click(object sender, EventArgs e)
        {
            // Opens data.HomePage through the shell, not the URL from the feed.
            Process.Start(data.HomePage);
            this.Close();
        }

        private void btSkipUpdate_Click(object sender, EventArgs e)
        {
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey srk = null;
            
            try
            {
                // Uses GetKeyName, so this is the same key that Update reads; the four values are
                // the version this form shows.
                srk = rk.CreateSubKey(global::info.daldelin.Update.Update.GetKeyName(data));
                srk.SetValue("IgnoreVersion", info.Version);
                srk.SetValue("IgnoreRevision", info.Revision);
                srk.SetValue("IgnoreRelease", info.Release);
                srk.SetValue("IgnoreBuild", info.Build);
            }
            finally
            {
                if (srk != null)
                    srk.Close();
                rk.Close();
            }
            this.Close();
        }
    }
}
