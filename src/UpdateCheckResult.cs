namespace UpdateLib {
    public enum UpdateCheckResult {
        EntryVersionHigher,
        EntryVersionLower,
        VersionEqual,
        ReadError,
        MissingVersionInfo
    }
}
