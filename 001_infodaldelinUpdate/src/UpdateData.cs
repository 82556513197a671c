/*
 * Holds the host application's settings for an update check: AppName for titles and the
 * User-Agent, URL of the feed, HomePage opened by the form, RegistryKey under HKEY_CURRENT_USER
 * holding the AutoUpdate subkey, and the running version's four parts.
 */
#region Using directives

using System;

#endregion



namespace info.daldelin.Update
{
    public class UpdateData
    {
        private string appName, url, homePage, registryKey;
        private int version, revision, release, build;

        public UpdateData() { }

        public string AppName
        {
            get { return this.appName; }
            set { this.appName = value; }
        }

        public string URL
        {
            get { return this.url; }
            set { this.url = value; }
        }

        public string HomePage
        {
            get { return this.homePage; }
            set { this.homePage = value; }
        }

        public string RegistryKey
        {
            get { return registryKey; }
            set { registryKey = value; }
        }

        /// <summary>
        /// Compared with the feed's VERSION line in the order Version, Revision, Release, Build.
        /// </summary>
        public int Version
        {
            get { return version; }
            set { version = value; }
        }

        public int Revision
        {
            get { return revision; }
            set { revision = value; }
        }

        public int Release
        {
            get { return release; }
            set { release = value; }
        }

        public int Build
        {
            get { return build; }
            set { build = value; }
        }
    }
}
