/*
 * Event data carrying an array of file entries, passed to the before- and after-check events and
 * extended by DownloadEventArgs.
 */
using System;

namespace UpdateLib {
    public delegate void FilesCheckedEventHandler(object sender, UpdateFilesEventArgs e);

    public class UpdateFilesEventArgs : EventArgs {
        private readonly UpdateFileEntry[] files;

        public UpdateFilesEventArgs(UpdateFileEntry[] files) {
            this.files = files;
        }

        public UpdateFileEntry[] Files {
            get {
                return files;
            }
        }
    }
}
