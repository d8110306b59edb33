/*
 * Per-file notification raised while Updater downloads an entry; the constructor chosen sets
 * State, and only the Progress state fills Progress while only the Error state fills Exception.
 */
using System;

namespace UpdateLib {
    public delegate void DownloadingFileEventHandler(object sender, DownloadingFileEventArgs e);

    public class DownloadingFileEventArgs : EventArgs {
        private readonly UpdateFileEntry entry;
        private readonly int progress;
        private readonly DownloadingFileState state;
        private readonly Exception exception;

        /// <summary>
        /// Used for Start, Done and InvalidHash; Progress stays 0 and Exception stays null.
        /// </summary>
        public DownloadingFileEventArgs(UpdateFileEntry entry, DownloadingFileState state) {
            this.entry = entry;
            this.state = state;
        }

        /// <summary>
        /// The caller passes a percentage of the entry's Size, which exceeds 100 if more bytes
        /// arrive than Size states.
        /// </summary>
        public DownloadingFileEventArgs(UpdateFileEntry entry, int progress) {
            this.entry = entry;
            this.state = DownloadingFileState.Progress;
            this.progress = progress;
        }

        public DownloadingFileEventArgs(UpdateFileEntry entry, Exception exception) {
            this.entry = entry;
            this.state = DownloadingFileState.Error;
            this.exception = exception;
        }

        public UpdateFileEntry FileEntry {
            get {
                return entry;
            }
        }

        public int Progress {
            get {
                return progress;
            }
        }

        public DownloadingFileState State {
            get {
                return state;
            }
        }

        public Exception Exception {
            get {
                return exception;
            }
        }
    }
}
