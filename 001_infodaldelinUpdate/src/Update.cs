/*
 * Checks a plain-text update feed over HTTP and tells the user about news and newer versions.
 * CheckUpdate closes any earlier form and cancels any pending download, then starts an
 * asynchronous download unless the check is automatic and disabled. The completion handler passes
 * each line through a small state machine of Parse methods that fill one UpdateInfo. Settings live
 * under HKEY_CURRENT_USER in an AutoUpdate subkey: Enabled, LastMOTD, and the Ignore values
 * written by UpdateForm's skip button. Results appear in an UpdateForm, or in a message box when a
 * manual check finds nothing new.
 */
#region Using directives

using System;
using Microsoft.Win32;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;

#endregion

namespace info.daldelin.Update
{
    public class Update
    {
        /// <summary>
        /// Auto is zero, so it only means the Manual bit is absent; the code tests just the Manual
        /// bit.
        /// </summary>
        [Flags]
        public enum Flags
        {
            Auto = 0,
            Manual = 1
        };

        private readonly UpdateData data;
        private readonly string keyName;
        private readonly WebClient client;

        /// <summary>
        /// Current section of the feed; reset to IDLE before each parse and changed only by the
        /// Parse methods.
        /// </summary>
        private ParseState state;
        /// <summary>
        /// Highest news id already seen; news blocks with an id at or below it are not shown.
        /// </summary>
        private int lastmotd;
        /// <summary>
        /// Form of the last result, kept so CleanUp can close it before the next check.
        /// </summary>
        private UpdateForm form;
        /// <summary>
        /// Flags of the running check, read again by the completion handler to decide whether to
        /// report being up to date.
        /// </summary>
        private Flags flags;


        public Update(UpdateData data)
        {
            this.data = data;
            this.keyName = GetKeyName(data);
            this.client = new WebClient();
            this.lastmotd = GetLastMOTD();
            // Sends a User-Agent such as info.daldelin.Update/1.4 (AppName), where the number is
            // this assembly's major and minor version.
            client.Headers[HttpRequestHeader.UserAgent] = "info.daldelin.Update/" + Version.GetShortVersion() + " (" + data.AppName + ")";
            client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(client_DownloadStringCompleted);
        }

        /// <summary>
        /// Shared with UpdateForm so the skip button writes the Ignore values to the same subkey
        /// this class reads; "Software\Foo" gives "Software\Foo\AutoUpdate".
        /// </summary>
        internal static string GetKeyName(UpdateData data)
        {
            return data.RegistryKey + @"\" + "AutoUpdate";
        }


        /// <summary>
        /// Returns -1 when the subkey or value is missing, so a news block with id 0 or higher
        /// still counts as unseen.
        /// </summary>
        private int GetLastMOTD()
        {
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey srk = null;

            int result = -1;

            try
            {
                srk = rk.OpenSubKey(this.keyName);
                if (srk != null)
                    result = Convert.ToInt32(srk.GetValue("LastMOTD", -1));
            }
            finally
            {
                if (srk != null)
                    srk.Close();
                rk.Close();
            }
            return result;
        }

        public void Enable(bool enable)
        {
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey srk = null;

            try
            {
                srk = rk.CreateSubKey(this.keyName);
                srk.SetValue("Enabled", enable);
            }
            finally
            {
                if (srk != null)
                    srk.Close();
                rk.Close();
            }
        }

        /// <summary>
        /// A missing subkey or value means enabled, so automatic checks run until Enable(false) is
        /// called.
        /// </summary>
        public bool IsEnabled()
        {
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey srk = null;

            bool result = true;

            try
            {
                srk = rk.OpenSubKey(this.keyName);
                if (srk != null)
                    result = Convert.ToBoolean(srk.GetValue("Enabled", true));
            }
            finally
            {
                if (srk != null)
                    srk.Close();
                rk.Close();
            }
            return result;
        }

        /// <summary>
        /// Catches errors from starting the request, such as a malformed data.URL; errors of the
        /// download itself arrive later through the completion handler.
        /// </summary>
        public void CheckUpdate(Flags flags)
        {
            try
            {
                this.flags = flags;
                CleanUp();
                // A manual check ignores the Enabled setting.
                if (((flags & Flags.Manual) != 0) || this.IsEnabled())
                    client.DownloadStringAsync(new Uri(data.URL));
            }
            catch (Exception e)
            {
                MessageBox.Show("An error occurred while checking for new updates:\n\n" + e.Message,
                                data.AppName + " - Auto Update");
            }
        }

        /// <summary>
        /// Cancelling makes a stale request finish as Cancelled, so the handler returns without
        /// showing anything; any error here is swallowed.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                if (this.form != null)
                {
                    this.form.Close();
                    this.form.Dispose();
                    this.form = null;
                }
                this.client.CancelAsync();
            }
            catch
            {
                // ignore all errors
            }
        }



        private void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try 
            {
                UpdateInfo info = new UpdateInfo();

                // A download cancelled by CleanUp has nothing to show.
                if (e.Cancelled)
                    return;

                if (e.Error != null)
                    throw e.Error;

                // Turning CRLF into LF before splitting leaves no trailing carriage return to
                // break the keyword comparisons.
                string []lines = e.Result.Replace("\r\n", "\n").Split('\n');

                // Keywords match case-insensitively through ToUpper; a line that matches no
                // keyword in the current state is dropped.
                state = ParseState.IDLE;
                foreach (string s in lines)
                {
                    switch (state)
                    {
                        case ParseState.IDLE:
                            ParseIdle(info, s) ;
                            break;
                        case ParseState.MOTD:
                            ParseMOTD(info, s);
                            break;
                        case ParseState.CHANGELOG:
                            ParseChangeLog(info, s);
                            break;
                        case ParseState.UPDATE:
                            ParseUpdate(info, s);
                            break;
                    }
                }

                // Stores info.MOTDID, the id from the last MOTD header parsed or 0 when the feed
                // had none, both in lastmotd and in the registry.
                SetLastMOTD(info);

                // Unseen news or an allowed newer version opens the form; only a manual check
                // reports being up to date.
                if ((info.MOTD != "") || info.Update)
                {
                    form = new UpdateForm(info, data);
                    form.Show();
                }
                else
                {
                    if ((flags & Flags.Manual) != 0)
                        MessageBox.Show("You are up-to-date.", data.AppName + " - Auto Update");
                }
            } 
            catch (Exception exc) 
            {
                // Download errors rethrown above also land here, shown with their stack trace.
                MessageBox.Show("An error occurred while checking for new updates:\n\n" + exc.Message + "\n\n" + exc.StackTrace,
                                data.AppName + " - Auto Update");
            }
        }

        private void SetLastMOTD(UpdateInfo info)
        {
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey srk = null;

            try
            {
                this.lastmotd = info.MOTDID;
                srk = rk.CreateSubKey(this.keyName);
                srk.SetValue("LastMOTD", info.MOTDID);
            }
            finally
            {
                if (srk != null)
                    srk.Close();
                rk.Close();
            }
        }


        private void ParseUpdate(UpdateInfo info, String line)
        {
            if (line.ToUpper() == "ENDUPDATE")
            {
                state = ParseState.IDLE;
            } 
            else 
            if ((line.Length >= 9) && (line.Substring(0,7).ToUpper() == "VERSION"))
            {
                int tmp;
                String []current = line.Substring(8).Split('.');

                if ((current.Length > 0) && int.TryParse(current[0], out tmp))
                    info.Version = tmp;
                if ((current.Length > 1) && int.TryParse(current[1], out tmp))
                    info.Revision = tmp;
                if ((current.Length > 2) && int.TryParse(current[2], out tmp))
                    info.Release = tmp;
                if ((current.Length > 3) && int.TryParse(current[3], out tmp))
                    info.Build = tmp;

                info.Update = ((info.Version > data.Version) ||
                              ((info.Version == data.Version) && (info.Revision > data.Revision)) ||
                              ((info.Version == data.Version) && (info.Revision == data.Revision) && (info.Release > data.Release)) ||
                              ((info.Version == data.Version) && (info.Revision == data.Revision) && (info.Release == data.Release) && (info.Build > data.Build))) &&
                              this.CheckIgnore(info);
            } else
                if ((line.Length >= 5) && (line.Substring(0,3).ToUpper() == "URL"))
                    info.URL = line.Substring(4);
                else 
                if ((line.Length >= 6) && (line.Substring(0, 4).ToUpper() == "NOTE"))
                    info.Note = line.Substring(5);
                else
                if ((line.Length >= 6) && (line.Substring(0, 4).ToUpper() == "SIZE"))
                {
                    int tmp;

                    if (int.TryParse(line.Substring(5), out tmp))
                        info.Size = tmp;
                }
                else
                if (line.ToUpper() == "CHANGELOG")
                    if (info.Update)
                        state = ParseState.CHANGELOG;
        }

        private bool CheckIgnore(UpdateInfo info)
        {
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey srk = null;

            bool result = true;

            try
            {
                int iVersion, iRevision, iRelease, iBuild;

                srk = rk.OpenSubKey(keyName);
                if (srk != null)
                {
                    iVersion = Convert.ToInt32(srk.GetValue("IgnoreVersion", 0));
                    iRevision = Convert.ToInt32(srk.GetValue("IgnoreRevision", 0));
                    iRelease = Convert.ToInt32(srk.GetValue("IgnoreRelease", 0));
                    iBuild = Convert.ToInt32(srk.GetValue("IgnoreBuild", 0));
                    // && binds tighter than ||, so each line forms one case without its own
                    // parentheses.
                    result = ((info.Version > iVersion) ||
                               (info.Version == iVersion) && (info.Revision > iRevision) ||
                               (info.Version == iVersion) && (info.Revision == iRevision) && (info.Release > iRelease) ||
                               (info.Version == iVersion) && (info.Revision == iRevision) && (info.Release == iRelease) && (info.Build > iBuild));
                }
            }
            finally
            {
                if (srk != null)
                    srk.Close();
                rk.Close();
            }
            return result;
        }


        /// <summary>
        /// ENDCHANGELOG returns to UPDATE rather than IDLE, so more keys may follow and ENDUPDATE
        /// still closes the block.
        /// </summary>
        private void ParseChangeLog(UpdateInfo info, String line)
        {
            if (line.ToUpper() == "ENDCHANGELOG")
                state = ParseState.UPDATE;
            else
                info.ChangeLog = info.ChangeLog + line + "\n";
        }

        /// <summary>
        /// With several blocks, each is judged by its own id and the kept text is concatenated.
        /// </summary>
        private void ParseMOTD(UpdateInfo info, String line)
        {
            if (line.ToUpper() == "ENDMOTD")
                state = ParseState.IDLE;
            else
                if (info.MOTDID > this.lastmotd)
                    info.MOTD = info.MOTD + line + "\n";
        }

        /// <summary>
        /// 'MOTD 7' opens a news block with id 7; a missing or non-numeric id gives 0.
        /// </summary>
        private void ParseIdle(UpdateInfo info, String line)
        {
            if (line.ToUpper() == "UPDATE")
                state = ParseState.UPDATE;
            else
                if ((line.Length >= 6) && (line.Substring(0, 4).ToUpper() == "MOTD"))
                {
                    int t;

                    state = ParseState.MOTD;
                    info.MOTDID = int.TryParse(line.Substring(5), out t) ? t : 0;
                }
        }


        enum ParseState
        {
            IDLE,
            UPDATE,
            MOTD,
            CHANGELOG
        }
    }
}
