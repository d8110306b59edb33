/*
 * Event data that adds a settable Download flag to a file list; BeforeDownload handlers can change
 * it to allow or block downloading, and AfterDownload reports success through it.
 */
namespace UpdateLib {
    public delegate void DownloadEventHandler(object sender, DownloadEventArgs e);

    public class DownloadEventArgs : UpdateFilesEventArgs {
        private bool download;

        public DownloadEventArgs(UpdateFileEntry[] files, bool download)
            : base(files) {
            this.download = download;
        }

        public bool Download {
            get {
                return download;
            }
            set {
                download = value;
            }
        }
    }
}
