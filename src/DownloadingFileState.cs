namespace UpdateLib {
    public enum DownloadingFileState {
        Start,
        Progress,
        Done,
        Error,
        InvalidHash
    }
}
