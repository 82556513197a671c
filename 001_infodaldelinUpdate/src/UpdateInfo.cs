/*
 * Holds what one parse of the feed produced: the news text and its id, the offered version's four
 * parts, its URL, note, size and change log, and whether it counts as an update.
 */
namespace info.daldelin.Update
{
    internal class UpdateInfo
    {
        private int version, revision;
        private int build, release;
        private string url;
        private string note;
        private int size;
        private bool update;
        private string motd;
        private int motdID;
        private string changelog;

        /// <summary>
        /// Strings start empty so the Parse methods can append and callers can test against ""; URL
        /// stays null until a URL key is read.
        /// </summary>
        internal UpdateInfo()
        {
            this.motd = "";
            this.note = "";
            this.changelog = "";
            this.version = 0;
            this.revision = 0;
            this.build = 0;
            this.release = 0;
            this.size = 0;
            this.motdID = 0;
            this.update = false;
        }

        internal string URL
        {
            set { this.url = value; }
            get { return this.url; }
        }
        
        internal string Note
        {
            set { this.note = value; }
            get { return this.note; }
        }

        internal string MOTD
        {
            set { this.motd = value; }
            get { return this.motd; }
        }

        /// <summary>
        /// Id from the last MOTD header parsed; saved as LastMOTD after parsing.
        /// </summary>
        internal int MOTDID
        {
            set { this.motdID = value; }
            get { return this.motdID; }
        }

        internal string ChangeLog
        {
            set { this.changelog = value; }
            get { return this.changelog; }
        }

        internal int Size
        {
            set { this.size = value; }
            get { return this.size; }
        }

        /// <summary>
        /// Set on the VERSION line: true only when the version is newer than the running one and
        /// not skipped.
        /// </summary>
        internal bool Update
        {
            set { this.update = value; }
            get { return this.update; }
        }

        internal int Version
        {
            set { this.version = value; }
            get { return this.version; }
        }

        internal int Revision
        {
            set { this.revision = value; }
            get { return this.revision; }
        }

        internal int Release
        {
            set { this.release = value; }
            get { return this.release; }
        }

        internal int Build
        {
            set { this.build = value; }
            get { return this.build; }
        }
    }
}
