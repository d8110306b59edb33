/*
 * Loads an updater XML list into UpdateFileEntry objects and compares each with the file of the
 * same relative path under UpdateDirectory. The constructor parses at once; ParseUpdateFile builds
 * the entries and runs CheckEntry on each, which fills MD5equals and CurrentVersion, and
 * CheckFiles later reruns it to pick the entries to download. Entries are matched by name ignoring
 * case, and DataDoc and Save write the list back in the attribute format ParseUpdateFile reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

using MiscLib.Encryption;

namespace UpdateLib {
    public class UpdateFileList : IEnumerable<UpdateFileEntry> {
        private readonly List<UpdateFileEntry> ListFileEntry = new List<UpdateFileEntry>();
        private readonly UpdateFileList FileList;

        private string _UpdateDirectory;
        private string _UpdateFileName;

        /// <summary>
        /// Parses immediately, so a missing or malformed XML file throws from the constructor; a
        /// null FileName yields an empty list.
        /// </summary>
        public UpdateFileList(string UpdateDir, string FileName) {
            _UpdateDirectory = UpdateDir;
            _UpdateFileName = FileName;

            FileList = null;

            ParseUpdateFile();
        }

        public string UpdateDirectory {
            get {
                return _UpdateDirectory;
            }
            set {
                _UpdateDirectory = value;
            }
        }

        public string UpdateFileName {
            get {
                return _UpdateFileName;
            }
            set {
                _UpdateFileName = value;
            }
        }

        public string UpdatePathFileName {
            get {
                return Path.Combine(UpdateDirectory, UpdateFileName);
            }
        }

        /// <summary>
        /// Builds the full XML document on every read and returns its character count, not its
        /// encoded byte size.
        /// </summary>
        public int UpdateFileSize {
            get {
                return DataDoc.OuterXml.Length;
            }
        }

        public int Count {
            get {
                return ListFileEntry.Count;
            }
        }

        /// <summary>
        /// Linear scan with culture-aware case-insensitive matching, so "App.exe" and "app.EXE"
        /// find the same entry; returns the first match or -1.
        /// </summary>
        private int FindEntryIndex(string filename) {
            for (int j = 0; j < Count; j++)
                if (this[j].FileName.Equals(filename, StringComparison.CurrentCultureIgnoreCase))
                    return j;
            return -1;
        }

        public UpdateFileEntry this[int index] {
            get {
                return ListFileEntry[index];
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch; File elements are found at any depth, and each missing
        /// attribute reads as an empty string.
        /// </summary>
        protected void ParseUpdateFile() {
            ListFileEntry.Clear();

            if (_UpdateFileName != null) {
                XmlDocument Doc = new XmlDocument();
                Doc.Load(Path.Combine(_UpdateDirectory, _UpdateFileName));

                foreach (XmlElement node in Doc.GetElementsByTagName("File")) {
                    String FilePath = node.GetAttribute("FilePath");
                    String FileSize = node.GetAttribute("FileSize");
                    String FileMD5 = node.GetAttribute("FileMD5");
                    String FileVersion = node.GetAttribute("FileVersion");
                    // A missing or non-boolean FileRun value counts as false.
                    if(!Boolean.TryParse(node.GetAttribute("FileRun"), out bool FileRun)) {
                        FileRun = false;
                    }

                    String FileGuid = "";
                    try {
                        FileGuid = node.GetAttribute("FileGuid");
                    }
                    catch (Exception) {
                    }

                    UpdateFileEntry Entry = new UpdateFileEntry();

                    bool Failed = false;

                    try {
                        Entry.FileName = FilePath;
                        Entry.Version = FileVersion.Length == 0 ? new Version("0.0.0.0") : new Version(FileVersion);
                        Entry.MD5hash = FileMD5;
                        // An empty or non-numeric FileSize, or an unparsable version, throws here
                        // and the entry is dropped without notice.
                        Entry.Size = Convert.ToInt64(FileSize);
                        // The list stores no timestamp or immediate-update flag, so these take
                        // fixed values.
                        Entry.DateTime = DateTime.MinValue;
                        Entry.UpdateImmediately = false;
                        Entry.VersionEmbedded = FileVersion.Length > 0;
                        Entry.FileRun = FileRun;
                        Entry.Guid = FileGuid;

                        // Called for its side effects on MD5equals and CurrentVersion; the
                        // returned classification is discarded here and recomputed by CheckFiles.
                        CheckEntry(Entry);
                    }
                    catch {
                        Failed = true;
                    }
                    if (!Failed) ListFileEntry.Add(Entry);
                }
            }
        }

        /// <summary>
        /// Classifies an entry against the file at the same relative path under UpdateDirectory,
        /// filling MD5equals and CurrentVersion on the way.
        /// </summary>
        protected UpdateCheckResult CheckEntry(UpdateFileEntry FileEntry) {
            string FileVersion;
            Version loadedFileVersion;

            try {
                string FilePath = Path.Combine(UpdateDirectory, FileEntry.FileName);

                // A missing local file counts as newer so it gets downloaded; MD5equals and
                // CurrentVersion then keep their previous values.
                if (!File.Exists(FilePath))
                    return UpdateCheckResult.EntryVersionHigher;

                // Hash strings are compared ignoring case, so upper- and lower-case hex digests
                // match.
                FileEntry.MD5equals = FileEntry.MD5hash.Equals(MD5.ComputeFromFile(FilePath), StringComparison.InvariantCultureIgnoreCase);
            }
            catch {
                return UpdateCheckResult.ReadError;
            }

            // A local file whose version resource has no FileVersion string ends in
            // MissingVersionInfo when parsed below.
            if (FileEntry.VersionEmbedded) {
                try {
                    FileVersionInfo FileInfoVersion = FileVersionInfo.GetVersionInfo(Path.Combine(UpdateDirectory, FileEntry.FileName));
                    FileVersion = FileInfoVersion.FileVersion;
                }
                catch {
                    return UpdateCheckResult.ReadError;
                }
            }
            else if (FileList != null) {
                UpdateFileEntry Entry = FileList.FindEntry(FileEntry.FileName);

                if (Entry != null)
                    FileVersion = Entry.Version.ToString();
                else
                    FileVersion = "0.0.0.0";
            }
            else
                FileVersion = "0.0.0.0";

            try {
                loadedFileVersion = new Version(FileVersion);
            }
            catch {
                return UpdateCheckResult.MissingVersionInfo;
            }

            FileEntry.CurrentVersion = loadedFileVersion;

            int CheckResult = FileEntry.Version.CompareTo(loadedFileVersion);

            if (CheckResult < 0)
                return UpdateCheckResult.EntryVersionLower;
            if (CheckResult > 0 || (CheckResult == 0 && !FileEntry.MD5equals))
                return UpdateCheckResult.EntryVersionHigher;
            return UpdateCheckResult.VersionEqual;
        }

        /// <summary>
        /// Refreshes every entry from the files under UpdateDirectory; entries whose file is
        /// missing stay as they were.
        /// </summary>
        public void FileListUpdate() {
            foreach (UpdateFileEntry Entry in ListFileEntry) {
                Entry.Update(UpdateDirectory);
            }
        }

        /// <summary>
        /// Replaces an entry whose name matches case-insensitively, keeping its position, instead
        /// of adding a duplicate.
        /// </summary>
        public void Add(UpdateFileEntry entry) {
            if (entry == null)
                throw new ArgumentNullException("UpdateFileEntry cannot be null");

            int index = FindEntryIndex(entry.FileName);

            if (index < 0)
                ListFileEntry.Add(entry);
            else
                ListFileEntry[index] = entry;
        }

        /// <summary>
        /// Returns false when the entry is not in the list; the static RemoveFile passes the
        /// instance found by FindEntry.
        /// </summary>
        public bool Remove(UpdateFileEntry entry) {
            if (entry == null)
                throw new ArgumentNullException("UpdateFileEntry cannot be null");

            return ListFileEntry.Remove(entry);
        }

        public UpdateFileEntry FindEntry(string filename) {
            int index = FindEntryIndex(filename);

            if (index >= 0)
                return this[index];
            return null;
        }

        /// <summary>
        /// Returns the entries needing download: newer versions, equal versions with a different
        /// hash, missing local files, and local files that could not be read; lower or equal
        /// versions and MissingVersionInfo are skipped.
        /// </summary>
        public UpdateFileEntry[] CheckFiles() {
            List<UpdateFileEntry> retList = new List<UpdateFileEntry>();

            foreach (UpdateFileEntry Entry in ListFileEntry) {
                UpdateCheckResult CheckResult = CheckEntry(Entry);

                if (CheckResult == UpdateCheckResult.EntryVersionHigher ||
                    CheckResult == UpdateCheckResult.ReadError) {
                    retList.Add(Entry);
                }
            }
            return retList.ToArray();
        }

        public UpdateFileEntry[] ToArray() {
            return ListFileEntry.ToArray();
        }

        /// <summary>
        /// Builds a new document on each access with a FileListDetails root; FileRun is written
        /// only when true and FileGuid only when non-empty, matching what ParseUpdateFile accepts
        /// as defaults.
        /// </summary>
        public XmlDocument DataDoc {
            get {
                XmlDocument Doc = new XmlDocument();
                Doc.AppendChild(Doc.CreateXmlDeclaration("1.0", "utf-8", "yes"));
                Doc.AppendChild(Doc.CreateElement("FileListDetails"));

                foreach (UpdateFileEntry Entry in ListFileEntry) {
                    XmlElement ChildNode = Doc.CreateElement("File");
                    ChildNode.SetAttribute("FilePath", Entry.FileName);
                    ChildNode.SetAttribute("FileSize", Entry.Size.ToString());
                    ChildNode.SetAttribute("FileMD5", Entry.MD5hash);
                    ChildNode.SetAttribute("FileVersion", Entry.Version.ToString());
                    if (Entry.FileRun)
                        ChildNode.SetAttribute("FileRun", Entry.FileRun.ToString());
                    if (!string.IsNullOrEmpty(Entry.Guid))
                        ChildNode.SetAttribute("FileGuid", Entry.Guid);

                    Doc.DocumentElement.AppendChild(ChildNode);
                }
                return Doc;
            }
        }

        public void Save(string filename) {
            DataDoc.Save(filename);
        }

        /// <summary>
        /// Writes updater.xml directly in UpdateDirectory, which differs from the loaded path when
        /// UpdateFileName includes a subfolder.
        /// </summary>
        public void Save() {
            Save(Path.Combine(UpdateDirectory, Updater.UpdaterFile));
        }

        /// <summary>
        /// Loads the list beside updaterFilePath, changes one entry's version and saves to the same
        /// path; returns false without saving if no entry matches.
        /// </summary>
        public static bool UpdateFileVersion(string updaterFilePath, string filename, Version version) {
            if (updaterFilePath == null || filename == null || version == null)
                throw new ArgumentNullException();

            UpdateFileList List = new UpdateFileList(Path.GetDirectoryName(updaterFilePath), Path.GetFileName(updaterFilePath));
            UpdateFileEntry Entry = List.FindEntry(filename);
            if (Entry == null)
                return false;
            Entry.Version = version;
            List.Save(updaterFilePath);
            return true;
        }

        /// <summary>
        /// Same load-edit-save cycle as UpdateFileVersion, removing the matching entry instead.
        /// </summary>
        public static bool RemoveFile(string updaterFilePath, string filename) {
            if (updaterFilePath == null || filename == null)
                throw new ArgumentNullException();

            UpdateFileList List = new UpdateFileList(Path.GetDirectoryName(updaterFilePath), Path.GetFileName(updaterFilePath));
            UpdateFileEntry Entry = List.FindEntry(filename);
            if (Entry == null)
                return false;
            List.Remove(Entry);
            List.Save(updaterFilePath);
            return true;
        }

        #region IEnumerable<UpdateFileEntry> Members

        /// <summary>
        /// Enumerates the live list, so Add or Remove during enumeration throws.
        /// </summary>
        public IEnumerator<UpdateFileEntry> GetEnumerator() {
            return ListFileEntry.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return ListFileEntry.GetEnumerator();
        }

        #endregion
    }
}
