/*
 * Describes one file of an update list: its relative name, expected version, MD5 hash, size and
 * flags, plus CurrentVersion and MD5equals, which UpdateFileList fills when it compares the entry
 * with a local file. Update works the other way, reading a file on disk into the entry, and
 * UpdateFileList.FileListUpdate calls it for every entry.
 */
using System;
using System.IO;

using MiscLib.Encryption;

namespace UpdateLib {
    /// <summary>
    /// <see cref="UpdateFileEntry" /> class represents a file entry in the updater.xml
    /// </summary>
    public class UpdateFileEntry {

        public const String ParamVersion = "Version";
        public const String ParamHash = "Hash";
        public const String ParamSize = "Size";
        public const String ParamDateTime = "DateTime";
        public const String ParamUpdateImmediately = "UpdateImmediately";
        public const String ParamVersionEmbedded = "VersionEmbedded";

        public const String FormatDateTime = "yyyyMMddHHmmss";

        private String _FileName;

        private String _MD5hash;
        private Int64 _Size;

        private DateTime datetime;
        private bool updateImmediately;
        private bool versionEmbedded;

        private Version _CurrVersion;
        /// <summary>
        /// Default used until a list or Update sets the version; Update bumps its revision when a
        /// file without version info changes.
        /// </summary>
        private Version _Version = new Version(0, 0, 0, 1);

        public String FileName {
            get {
                return _FileName;
            }
            set {
                _FileName = value;
            }
        }

        public Boolean VersionEmbedded {
            get {
                return versionEmbedded;
            }
            set {
                versionEmbedded = value;
            }
        }

        public Version Version {
            get {
                return _Version;
            }
            set {
                _Version = value;
            }
        }

        public String MD5hash {
            get {
                return _MD5hash;
            }
            set {
                _MD5hash = value;
            }
        }

        public Int64 Size {
            get {
                return _Size;
            }
            set {
                _Size = value;
            }
        }

        public Boolean UpdateImmediately {
            get {
                return updateImmediately;
            }
            set {
                updateImmediately = value;
            }
        }

        public Boolean FileRun {
            get;
            set;
        }

        /// <summary>
        /// Version of the local file found by UpdateFileList.CheckEntry, or the version Update
        /// computed when the file has no readable version info.
        /// </summary>
        public Version CurrentVersion {
            get {
                return _CurrVersion;
            }

            set {
                _CurrVersion = value;
            }
        }

        /// <summary>
        /// Whether the local file's MD5 matches MD5hash, set by CheckEntry; an equal version with a
        /// false value still marks the entry for download.
        /// </summary>
        public Boolean MD5equals {
            get;
            set;
        }

        public DateTime DateTime {
            get { return datetime; }
            set { datetime = value; }
        }

        /// <summary>
        /// Kept across Update calls; Update assigns a new one only when this is empty.
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// Updates info about file: Version, MD5hash, Size, DateTime and VersionEmbedded
        /// </summary>
        /// <param name="baseDirectory"></param>
        /// <returns>True if it's done and False in the other case</returns>
        public bool Update(string baseDirectory) {
            if (baseDirectory == null)
                throw new ArgumentNullException("BaseDirectory cannot be null");

            string FilePath = Path.Combine(baseDirectory, FileName);

            // A missing file leaves the entry unchanged and returns false.
            if (!File.Exists(FilePath))
                return false;

            FileInfo fileInfo = new FileInfo(FilePath);

            bool fileVersionInfoIsPresent;
            Version fileVersion;

            string md5Hash = MD5.ComputeFromFile(FilePath);

            // The try covers both reading the version resource and parsing its FileVersion string,
            // so a file without a parsable version throws into the catch.
            try {
                System.Diagnostics.FileVersionInfo fileInfoVersion = System.
                    Diagnostics.FileVersionInfo.GetVersionInfo(FilePath);

                fileVersionInfoIsPresent = true;
                fileVersion = new Version(fileInfoVersion.FileVersion);
            }
            catch {
                fileVersionInfoIsPresent = false;

                if (md5Hash != MD5hash) {
                    fileVersion = new Version(Version.Major, Version.Minor, Version.Build, Version.Revision + 1);
                }
                else {
                    fileVersion = Version;
                }

                // CurrentVersion is updated only in this branch; with an embedded version it keeps
                // its earlier value.
                CurrentVersion = fileVersion;
            }

            Version = fileVersion;
            MD5hash = md5Hash;
            Size = fileInfo.Length;
            DateTime = fileInfo.LastWriteTime;
            VersionEmbedded = fileVersionInfoIsPresent;

            if (string.IsNullOrEmpty(Guid)) {
                Guid = System.Guid.NewGuid().ToString();
            }

            return true;
        }

        public override string ToString() {
            return string.Format("FN={0} Ver={1} Size={2} CurrVer={3}", _FileName, _Version, _Size, _CurrVersion);
        }
    }
}
