/*
 * Runs a background checker thread that repeatedly downloads updater.xml from SourceLocation,
 * saves it in an Updater subfolder of BaseDirectory, compares its entries with the installed files
 * through UpdateFileList, and downloads the entries found newer or unreadable into that subfolder.
 * A successful pass raises BeforeUpdateFileList, AfterUpdateFileList, BeforeFilesCheck,
 * AfterFilesCheck, BeforeDownload (whose handlers can veto downloading), per-file DownloadingFile
 * events and AfterDownload, all on the checker thread. StartUpdate starts the thread or cuts the
 * current wait short; Dispose stops it through the StopChecker flag, the shared wait handle and a
 * thread abort.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

using MiscLib.FileLogs;
using MiscLib.Encryption;
using MiscLib.Misc;

namespace UpdateLib
{
    /// <summary>
    /// <see cref="Updater"/> class supports the updating process
    /// </summary>
    public class Updater : IDisposable
    {
        #region [FIELDS]
        public const string UpdaterApplicationFileName = "Updater.exe";
        public const string UpdaterFile = "updater.xml";
        /// <summary>
        /// Name of the staging subfolder under BaseDirectory that holds the saved list and
        /// downloaded files.
        /// </summary>
        public const string UpdaterDir = "Updater";

        string _SourceLocation;

        #endregion
        #region [PROPERTIES]

        public FileLog_Levels LogLevel { get; set; }
        public string BaseDirectory { get; internal set; }

        /// <summary>
        /// Gets or sets the source location. The updater.xml should be found under this directory
        /// </summary>
        public string SourceLocation
        {
            // Trims and appends a slash because HttpClient resolves updater.xml and entry names
            // relative to this base; without it the last path segment would be replaced instead of
            // extended. Read once when the checker thread starts, so later changes do not affect a
            // running updater.
            set
            {
                if (value == null) throw new ArgumentNullException("SourceLocation");
                lock (_syncRoot)
                {
                    _SourceLocation = value.Trim();
                    if (!_SourceLocation.EndsWith("/"))
                        _SourceLocation += "/";
                }
            }
            get
            {
                return _SourceLocation;
            }
        }

        /// <summary>
        /// Gets or sets if the update is downloaded automatically
        /// </summary>
        public bool AutomaticDownload
        {
            // Default answer for BeforeDownload; with no handlers it alone decides whether found
            // files are downloaded.
            set
            {
                lock (_syncRoot)
                {
                    automaticDownload = value;
                }
            }
            get
            {
                return automaticDownload;
            }
        }

        /// <summary>
        /// Gets or sets the delay before the first check
        /// </summary>
        public TimeSpan StartInterval
        {
            // Slept once before the first check; changes after StartUpdate have no effect and
            // InterruptWait cannot shorten it.
            get
            {
                return _StartInterval;
            }
            set
            {
                _StartInterval = value;
            }
        }

        /// <summary>
        /// Gets or sets the delay between checks
        /// </summary>
        public TimeSpan WaitInterval
        {
            // Read at the end of every pass, so a change applies from the next wait onward.
            set
            {
                lock (_syncRoot)
                {
                    waitToNextUpdate = value;
                }
            }
            get
            {
                return waitToNextUpdate;
            }
        }

        #endregion

        #region [EVENTS]

        /// <summary>
        /// Occurs when a new message is created
        /// </summary>
        public event Delegate_FLog_ColorLog Event_ColorLog;
        /// <summary>
        /// Passes a message to Event_ColorLog only when Level compares at or below LogLevel;
        /// LL_ERROR is shown in ColorERR and every other level in ColorOK.
        /// </summary>
        protected virtual void OnLog(FileLog_Levels Level, string Text)
        {
            if (Level <= LogLevel)
            {
                Color Col = ColorOK;
                switch (Level)
                {
                    case FileLog_Levels.LL_ERROR:
                        Col = ColorERR;
                        break;
                }
                if (Event_ColorLog != null)
                    Event_ColorLog(Col, Text);
            }
        }

        /// <summary>
        /// Occurs when an exception is created inside the updater
        /// </summary>
        public event ExceptionEventHandler Exception;
        protected virtual void OnException(Exception exception) {
            Exception?.Invoke(this, new ExceptionEventArgs(exception));
        }

        /// <summary>
        /// Occurs before updater file downloading
        /// </summary>
        public event EventHandler BeforeUpdateFileList;
        protected virtual void OnBeforeUpdateFileList() {
            BeforeUpdateFileList?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Occurs when the updater file is downloaded
        /// </summary>
        public event EventHandler AfterUpdateFileList;
        protected virtual void OnAfterUpdateFileList() {
            AfterUpdateFileList?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Occurs before the check of the files is made
        /// </summary>
        public event FilesCheckedEventHandler BeforeFilesCheck;
        protected virtual void OnBeforeFilesCheck(UpdateFileEntry[] Files) {
            BeforeFilesCheck?.Invoke(this, new UpdateFilesEventArgs(Files));
        }

        /// <summary>
        /// Occurs after the check of the files is made
        /// </summary>
        public event FilesCheckedEventHandler AfterFilesCheck;
        protected virtual void OnAfterFilesCheck(UpdateFileEntry[] Files) {
            AfterFilesCheck?.Invoke(this, new UpdateFilesEventArgs(Files));
        }

        /// <summary>
        /// Occurs before the files are downloaded
        /// </summary>
        public event DownloadEventHandler BeforeDownload;
        /// <summary>
        /// All handlers share one args object seeded with AutomaticDownload, so the value left by
        /// the last handler that sets Download decides; without handlers AutomaticDownload decides.
        /// </summary>
        protected virtual bool OnBeforeDownload(UpdateFileEntry[] Files) {
            if (BeforeDownload != null) {
                DownloadEventArgs e = new DownloadEventArgs(Files, AutomaticDownload);
                BeforeDownload(this, e);
                return e.Download;
            }
            else
                return AutomaticDownload;
        }

        /// <summary>
        /// Occurs after the files are downloaded
        /// </summary>
        public event DownloadEventHandler AfterDownload;
        /// <summary>
        /// Here Download carries whether every attempted file succeeded, not a permission.
        /// </summary>
        protected virtual void OnAfterDownload(UpdateFileEntry[] Files, bool FilesDownloadedOk) {
            AfterDownload?.Invoke(this, new DownloadEventArgs(Files, FilesDownloadedOk));
        }

        /// <summary>
        /// Occurs just downloading a files start, progress of downloading a file and downloading the file is completed.
        /// </summary>
        public event DownloadingFileEventHandler DownloadingFile;
        protected virtual void OnDownloadingFile(UpdateFileEntry Entry, DownloadingFileState state) {
            DownloadingFile?.Invoke(this, new DownloadingFileEventArgs(Entry, state));
        }

        protected virtual void OnDownloadingFile(UpdateFileEntry Entry, int progress) {
            DownloadingFile?.Invoke(this, new DownloadingFileEventArgs(Entry, progress));
        }

        protected virtual void OnDownloadingFile(UpdateFileEntry Entry, Exception exception) {
            DownloadingFile?.Invoke(this, new DownloadingFileEventArgs(Entry, exception));
        }

        #endregion

        bool disposed = false;
        readonly object _syncRoot = new object();

        Thread checkerThread = null;
        bool stopChecker = false;
        readonly object _syncChecker = new object();
        TimeSpan _StartInterval = new TimeSpan(0, 0, 0);
        /// <summary>
        /// One hour by default; a failed pass waits one minute instead.
        /// </summary>
        TimeSpan waitToNextUpdate = new TimeSpan(0, 1, 0, 0);
        bool automaticDownload = false;
        /// <summary>
        /// Starts unset; InterruptWait sets it and Wait resets it after waking.
        /// </summary>
        readonly ManualResetEvent waitHandle = new ManualResetEvent(false);

        /// <summary>
        /// SourceLoc is validated first through the property, then BaseDir; the thread is created
        /// but not started, copying the creating thread's cultures for formatting on the checker
        /// thread.
        /// </summary>
        public Updater(string SourceLoc, string BaseDir)
        {
            LogLevel = FileLog_Levels.LL_WARNING;
            SourceLocation = SourceLoc;
            if (BaseDir == null) throw new ArgumentNullException("BaseDir");
            BaseDirectory = BaseDir.Trim();
            checkerThread = new Thread(UpdaterThreadBody)
            {
                IsBackground = true,
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            };
        }

        /// <summary>
        /// Starts the checking and downloading of files
        /// </summary>
        public void StartUpdate()
        {
            // The first call starts the thread; later calls set the wait handle so the current
            // wait ends and a new pass begins at once.
            if ((checkerThread.ThreadState & ThreadState.Unstarted) == ThreadState.Unstarted)
            {
                checkerThread.Start();
            }
            else
            {
                InterruptWait();
            }
        }

        /// <summary>
        /// Stops the updater
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        readonly Color ColorOK = Color.SaddleBrown;
        readonly Color ColorERR = Color.Red;

        /// <summary>
        /// The event stays set until Wait resets it, so a call made during a pass makes the next
        /// Wait return immediately.
        /// </summary>
        protected void InterruptWait()
        {
            waitHandle.Set();
        }

        /// <summary>
        /// Writes are locked, reads are not; the loop checks it between steps to end quickly once
        /// Dispose sets it.
        /// </summary>
        protected bool StopChecker
        {
            get
            {
                return stopChecker;
            }
            set
            {
                lock (_syncChecker)
                {
                    stopChecker = value;
                }
            }
        }

        /// <summary>
        /// Read once when the checker thread builds its HttpClient.
        /// </summary>
        public IWebProxy WebProxy = null;

        protected void UpdaterThreadBody()
        {
            // One client, built from SourceLocation and WebProxy at thread start, serves the list
            // request and every file download until the thread ends.
            var Client = new HttpClient(new HttpClientHandler() { Proxy = WebProxy }) { BaseAddress = new Uri(SourceLocation) };

            Thread.Sleep(_StartInterval);

            try
            {
                while (!StopChecker)
                {
                    OnLog(FileLog_Levels.LL_INFORM, "[Updater] BefforeUpdateFileList from " + _SourceLocation + UpdaterFile + " to " + BaseDirectory + "\n");
                    OnBeforeUpdateFileList();

                    String DataStr;

                    try
                    {
                        // Blocks the checker thread on the async request; updater.xml resolves
                        // against the base address.
                        DataStr = Client.GetStringAsync(UpdaterFile).GetAwaiter().GetResult();
                    }
                    catch (ThreadAbortException) { throw; }
                    catch (Exception ex)
                    {
                        // Network failures are reported and retried after one minute rather than
                        // after WaitInterval.
                        OnLog(FileLog_Levels.LL_ERROR, "[Updater] UpdateFileList Ex=" + ex.Message + "\n");
                        OnException(ex);
                        Wait(new TimeSpan(0, 1, 0));
                        continue;
                    }

                    if (!StopChecker)
                    {
                        OnLog(FileLog_Levels.LL_INFORM, string.Format("[Updater] AfterUpdateFileList size={0}B\n", DataStr.Length));
                        OnAfterUpdateFileList();
                    }

                    // If the Updater folder cannot be created, the list is not saved and loading
                    // it below fails into the catch that retries after a minute.
                    bool UpdaterDirExists = true;

                    String LocalDir = Path.Combine(BaseDirectory, UpdaterDir);
                    if (!Directory.Exists(LocalDir))
                    {
                        try
                        {
                            Directory.CreateDirectory(LocalDir);
                        }
                        catch (ThreadAbortException) { throw; }
                        catch
                        {
                            UpdaterDirExists = false;
                        }
                    }

                    String LocalFile = Path.Combine(LocalDir, UpdaterFile);
                    UpdateFileEntry[] FilesToBeUpdated = new UpdateFileEntry[0];

                    try
                    {
                        if (UpdaterDirExists)
                        {
                            // Overwrites the local copy each pass; UpdateFileList reads the list
                            // only from disk.
                            using (StreamWriter sw = new StreamWriter(LocalFile))
                                sw.Write(DataStr);
                        }

                        if (!StopChecker)
                        {
                            // The list path is the Updater subfolder, but entries resolve against
                            // BaseDirectory, so checks compare the installed files while downloads
                            // go to the Updater folder.
                            UpdateFileList UFL = new UpdateFileList(BaseDirectory, Path.Combine(UpdaterDir, UpdaterFile));

                            OnLog(FileLog_Levels.LL_INFORM, string.Format("[Updater] BeforeFilesCheck Count={0}\n", UFL.Count));

                            // Constructing the list already ran CheckEntry, so these entries carry
                            // CurrentVersion and MD5equals.
                            OnBeforeFilesCheck(UFL.ToArray());
                            foreach (var f in UFL.ToArray())
                            {
                                OnLog(FileLog_Levels.LL_INFORM, String.Format("[Updater] {0}\n", f));
                            }

                            FilesToBeUpdated = UFL.CheckFiles();

                            OnLog(FileLog_Levels.LL_INFORM, string.Format("[Updater] AfterFilesCheck Count={0}\n", FilesToBeUpdated.Length));

                            OnAfterFilesCheck(FilesToBeUpdated);
                            foreach (var f in FilesToBeUpdated)
                            {
                                OnLog(FileLog_Levels.LL_INFORM, String.Format("[Updater] {0}\n", f));
                            }
                        }
                    }
                    catch (ThreadAbortException) { throw; }
                    catch (Exception ex)
                    {
                        OnLog(FileLog_Levels.LL_ERROR, "[Updater] UpdateFileList Ex=" + ex.Message + "\n");
                        OnException(ex);
                        Wait(new TimeSpan(0, 1, 0));
                        continue;
                    }

                    // Runs even when no files were found: BeforeDownload is asked and
                    // AfterDownload reports zero files with success true.
                    if (!StopChecker && OnBeforeDownload(FilesToBeUpdated))
                    {

                        bool success = true;
                        foreach (UpdateFileEntry uFileEntry in FilesToBeUpdated)
                        {

                            // Short-circuits after the first failure, and the break below stops
                            // further downloads, so later entries wait for the next pass.
                            success = success && DownloadFile(Client, uFileEntry);

                            if (StopChecker || !success)
                            {
                                break;
                            }
                        }

                        if (!StopChecker)
                        {
                            OnLog(FileLog_Levels.LL_INFORM, String.Format("[Updater] AfterDownload {0} file(s)\n", FilesToBeUpdated.Length));
                            OnAfterDownload(FilesToBeUpdated, success);
                        }
                    }

                    Wait(waitToNextUpdate);
                }
            }
            catch (ThreadAbortException)
            {
            }
            finally
            {
                Client.Dispose();
            }
        }

        /// <summary>
        /// Skips waiting once stopping; Reset after waking re-arms the handle so the next Wait
        /// blocks for its full span.
        /// </summary>
        protected void Wait(TimeSpan span)
        {
            if (!StopChecker)
            {
                waitHandle.WaitOne(span);
                waitHandle.Reset();
            }
        }

        /// <summary>
        /// Downloads one entry into the Updater folder, reporting Start, Progress, Done,
        /// InvalidHash or Error through DownloadingFile; returns false on any failure, which stops
        /// the remaining downloads of the pass.
        /// </summary>
        protected bool DownloadFile(HttpClient Client, UpdateFileEntry Entry)
        {
            Stream WebFileStream = null;
            FileStream downloadedFileStream = null;

            OnDownloadingFile(Entry, DownloadingFileState.Start);
            OnLog(FileLog_Levels.LL_INFORM, "[Updater] Downloading " + Entry.FileName + "\n");

            string UpdaterPath = Path.Combine(BaseDirectory, UpdaterDir);
            // Entry names may use forward slashes, as URLs do; the local path is converted to
            // backslash separators, while the request below keeps the original name.
            string PathToFiles = Path.Combine(UpdaterPath, Entry.FileName).Replace('/', '\\');

            try
            {
                // Rejects names such as ..\app.exe whose full path leaves the Updater folder; the
                // entry fails and the rejection is reported as an Error event.
                if (!IsInsideDirectory(UpdaterPath, PathToFiles))
                    throw new InvalidDataException("File path is outside the updater directory: " + Entry.FileName);
            }
            catch (Exception ex)
            {
                OnDownloadingFile(Entry, ex);
                return false;
            }

            if (!Directory.Exists(Path.GetDirectoryName(PathToFiles)))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(PathToFiles));
                }
                catch (Exception ex)
                {
                    OnDownloadingFile(Entry, ex);
                    return false;
                }
            }

            string FileHash = string.Empty;

            try
            {
                // A staged file whose hash already matches is reported Done and counts as success
                // without a request.
                if (File.Exists(PathToFiles))
                {
                    FileHash = MD5.ComputeFromFile(PathToFiles);
                    if (FileHash.Equals(Entry.MD5hash, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (!StopChecker)
                            OnDownloadingFile(Entry, DownloadingFileState.Done);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                OnDownloadingFile(Entry, ex);
                return false;
            }

            try
            {
                WebFileStream = Client.GetStreamAsync(Entry.FileName).GetAwaiter().GetResult();
                // Create truncates any earlier partial file; ReadWrite lets the same stream be
                // rewound for hashing.
                downloadedFileStream = new FileStream(PathToFiles, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                Int64 Downloaded = 0;

                // Download the File
                Byte[] Buffer = new Byte[8192];
                int Reads = WebFileStream.Read(Buffer, 0, Buffer.Length);
                while (!StopChecker && Reads > 0)
                {
                    downloadedFileStream.Write(Buffer, 0, Reads);
                    Downloaded += Reads;
                    // Percent of Entry.Size: 8192 of 16384 bytes gives 50; a Size of 0 reports 100
                    // for every chunk.
                    OnDownloadingFile(Entry, Entry.Size > 0 ? Convert.ToInt32(Downloaded / (double)Entry.Size * 100) : 100);
                    Reads = WebFileStream.Read(Buffer, 0, Buffer.Length);
                }
                // Sent once more after the loop, including when stopping interrupted it.
                OnDownloadingFile(Entry, Entry.Size > 0 ? Convert.ToInt32(Downloaded / (double)Entry.Size * 100) : 100);
                OnLog(FileLog_Levels.LL_INFORM, "[Updater] Downloaded " + Entry.FileName + " Size=" + Misc.Bytes2String(Entry.Size) + "\n");

                // When stopping, no new hash is computed and FileHash keeps its value from before
                // the request.
                if (!StopChecker)
                {
                    downloadedFileStream.Position = 0;
                    FileHash = MD5.Compute(downloadedFileStream);
                }

                // A mismatch reports InvalidHash, not Error, and deletes the file; the stream must
                // be closed first because it holds the file open.
                if (!FileHash.Equals(Entry.MD5hash, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!StopChecker)
                        OnDownloadingFile(Entry, DownloadingFileState.InvalidHash);
                    downloadedFileStream.Close();
                    downloadedFileStream = null;
                    try
                    {
                        File.Delete(PathToFiles);
                    }
                    catch
                    {
                    }
                    return false;
                }

                // Moves the verified file from the Updater folder to its place under
                // BaseDirectory; any failure is ignored, leaving the staged copy and still
                // returning true.
                if (Entry.UpdateImmediately)
                {
                    OnLog(FileLog_Levels.LL_INFORM, "[Updater] Downloaded update immediately " + Entry.FileName + "\n");
                    downloadedFileStream.Close();
                    downloadedFileStream = null;
                    try
                    {
                        string fullPathDstFile = Path.Combine(BaseDirectory, Entry.FileName);
                        string dir = Path.GetDirectoryName(fullPathDstFile);
                        // The existing target is deleted only when its folder exists, since a
                        // newly created folder cannot contain it.
                        if (!Directory.Exists(dir))
                            Directory.CreateDirectory(dir);
                        else
                            File.Delete(fullPathDstFile);
                        File.Move(PathToFiles, fullPathDstFile);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                OnDownloadingFile(Entry, ex);
                return false;
            }
            finally
            {
                // Streams nulled after an earlier Close are skipped here.
                if (WebFileStream != null)
                    WebFileStream.Close();

                if (downloadedFileStream != null)
                    downloadedFileStream.Close();
            }

            if (!StopChecker)
            {
                OnDownloadingFile(Entry, DownloadingFileState.Done);
                OnLog(FileLog_Levels.LL_INFORM, "[Updater] Downloaded " + Entry.FileName + " ...\n");
            }
            return true;
        }

        /// <summary>
        /// Appending a separator to the root stops sibling folders from matching by prefix:
        /// App\UpdaterOld\x.dll does not start with App\Updater\. The comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #region IDisposable Members

        /// <summary>
        /// Later calls return at once. The order is: set StopChecker, wake any wait, abort and join
        /// the thread, then close the handle, so the thread has ended before its handle closes.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;

            if (checkerThread != null)
            {
                StopChecker = true;
                // If the thread never started, only the flag is set and the thread is dropped.
                if ((checkerThread.ThreadState & ThreadState.Unstarted) != ThreadState.Unstarted)
                {
                    InterruptWait();
                    checkerThread.Abort();
                    checkerThread.Join();
                }
                checkerThread = null;
            }
            waitHandle.Close();
        }

        #endregion
    }
}
