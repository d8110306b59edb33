using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using MiscLib.FileLogs;
using Xunit;

namespace UpdateLib.Tests {
    public class UpdaterTests {
        readonly string baseDir = TestFiles.NewDir();
        readonly List<string> states = new List<string>();
        readonly List<string> log = new List<string>();
        readonly ManualResetEvent finished = new ManualResetEvent(false);
        bool? success;
        Exception raised;
        int checks;

        Updater NewUpdater(string url) {
            Updater updater = new Updater(url, baseDir) { AutomaticDownload = true };
            updater.BeforeUpdateFileList += (s, e) => Interlocked.Increment(ref checks);
            updater.Event_ColorLog += (color, text) => log.Add(color.Name + " " + text);
            updater.DownloadingFile += (s, e) => {
                if (e.State != DownloadingFileState.Progress)
                    states.Add(e.FileEntry.FileName + " " + e.State);
            };
            updater.AfterDownload += (s, e) => { success = e.Download; finished.Set(); };
            updater.Exception += (s, e) => { raised = e.Exception; finished.Set(); };
            return updater;
        }

        void RunCycle(Updater updater) {
            updater.StartUpdate();
            Assert.True(finished.WaitOne(20000), "the cycle did not finish");
        }

        void RecheckUntil(Updater updater, int count) {
            for (int i = 0; i < 200 && checks < count; i++) {
                updater.StartUpdate();
                Thread.Sleep(50);
            }
            Assert.True(checks >= count, "no check " + count);
        }

        string InUpdaterDir(string name) {
            return Path.Combine(baseDir, Updater.UpdaterDir, name);
        }

        [Fact]
        public void CycleDownloadsEveryListedFileIntoTheUpdaterFolder() {
            using (FileServer server = FileServer.Publish("a.txt", "first file", "sub/b.txt", "second file"))
            using (Updater updater = NewUpdater(server.Url)) {
                server.Files["updater.xml"] = Encoding.UTF8.GetBytes(Regex.Replace(Encoding.UTF8.GetString(server.Files["updater.xml"]),
                    "(?<=FileMD5=\")[0-9a-f]+", m => m.Value.ToUpperInvariant()));
                RunCycle(updater);
            }
            Assert.True(success);
            Assert.Equal("first file", File.ReadAllText(InUpdaterDir("a.txt")));
            Assert.Equal("second file", File.ReadAllText(InUpdaterDir("sub/b.txt")));
            Assert.Equal(new[] { "a.txt Start", "a.txt Done", "sub/b.txt Start", "sub/b.txt Done" }, states);
        }

        [Fact]
        public void EntrySetToUpdateImmediatelyIsMovedIntoTheBaseFolder() {
            using (FileServer server = FileServer.Publish("sub/a.txt", "content"))
            using (Updater updater = NewUpdater(server.Url)) {
                updater.BeforeDownload += (s, e) => e.Files[0].UpdateImmediately = true;
                RunCycle(updater);
            }
            Assert.True(success);
            Assert.Equal("content", File.ReadAllText(Path.Combine(baseDir, "sub", "a.txt")));
            Assert.False(File.Exists(InUpdaterDir("sub/a.txt")));
        }

        [Fact]
        public void FileWhoseBytesDoNotMatchItsHashIsDeletedAndTheCycleFails() {
            using (FileServer server = FileServer.Publish("a.txt", "published", "b.txt", "never fetched"))
            using (Updater updater = NewUpdater(server.Url)) {
                server.Files["a.txt"] = Encoding.ASCII.GetBytes("tampered");
                RunCycle(updater);
            }
            Assert.False(success);
            Assert.Equal(new[] { "a.txt Start", "a.txt InvalidHash" }, states);
            Assert.False(File.Exists(InUpdaterDir("a.txt")));
        }

        [Fact]
        public void LockedLocalCopyIsAnErrorOfThatFile() {
            string local = InUpdaterDir(TestFiles.Write(Path.Combine(baseDir, Updater.UpdaterDir), "a.txt", "old"));
            using (FileServer server = FileServer.Publish("a.txt", "new"))
            using (Updater updater = NewUpdater(server.Url))
            using (new FileStream(local, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                RunCycle(updater);
            }
            Assert.False(success);
            Assert.Equal(new[] { "a.txt Start", "a.txt Error" }, states);
        }

        [Fact]
        public void FilePathLeadingOutsideTheUpdaterFolderIsAnError() {
            using (FileServer server = new FileServer())
            using (Updater updater = NewUpdater(server.Url)) {
                server.Files["updater.xml"] = Encoding.ASCII.GetBytes(
                    "<FileListDetails><File FilePath=\"../escaped.txt\" FileSize=\"1\" FileMD5=\"00\" FileVersion=\"\" /></FileListDetails>");
                RunCycle(updater);
            }
            Assert.False(success);
            Assert.Equal(new[] { "../escaped.txt Start", "../escaped.txt Error" }, states);
            Assert.False(File.Exists(Path.Combine(baseDir, "escaped.txt")));
        }

        [Fact]
        public void UnreachableSourceRaisesExceptionAndLogsOnlyTheErrorInRed() {
            using (Updater updater = NewUpdater("http://127.0.0.1:" + TestFiles.FreePort() + "/")) {
                RunCycle(updater);
            }
            Assert.NotNull(raised);
            Assert.StartsWith("Red [Updater] UpdateFileList Ex=", Assert.Single(log));
        }

        [Fact]
        public void MalformedListRaisesException() {
            using (FileServer server = new FileServer())
            using (Updater updater = NewUpdater(server.Url)) {
                server.Files["updater.xml"] = Encoding.ASCII.GetBytes("<FileListDetails>");
                RunCycle(updater);
            }
            Assert.IsType<XmlException>(raised);
            Assert.StartsWith("Red [Updater] UpdateFileList Ex=", Assert.Single(log));
        }

        [Fact]
        public void InformLevelLogsTheWholeCycle() {
            using (FileServer server = FileServer.Publish("a.txt", "content"))
            using (Updater updater = NewUpdater(server.Url)) {
                updater.LogLevel = FileLog_Levels.LL_INFORM;
                RunCycle(updater);
            }
            Assert.Contains("SaddleBrown [Updater] Downloaded a.txt ...\n", log);
            Assert.Contains("SaddleBrown [Updater] AfterDownload 1 file(s)\n", log);
        }

        [Fact]
        public void BeforeDownloadHandlerCanRefuseTheDownload() {
            using (FileServer server = FileServer.Publish("a.txt", "content"))
            using (Updater updater = NewUpdater(server.Url)) {
                updater.BeforeDownload += (s, e) => e.Download = false;
                RecheckUntil(updater, 2);
            }
            Assert.Null(success);
            Assert.Empty(states);
            Assert.False(File.Exists(InUpdaterDir("a.txt")));
        }

        [Fact]
        public void StartUpdateChecksAgainAtOnceAndCloseStopsTheChecks() {
            using (FileServer server = FileServer.Publish("a.txt", "content"))
            using (Updater updater = NewUpdater(server.Url)) {
                RunCycle(updater);
                RecheckUntil(updater, 2);
                updater.WaitInterval = TimeSpan.FromMilliseconds(20);
                RecheckUntil(updater, 6);
                updater.Close();
                int closedAt = checks;
                Thread.Sleep(500);
                Assert.Equal(closedAt, checks);
            }
        }

        [Fact]
        public async Task EveryRequestGoesThroughTheCallersProxy() {
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            try {
                using (Updater updater = NewUpdater("http://updates.invalid/")) {
                    updater.WebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
                    Task<TcpClient> accepted = proxy.AcceptTcpClientAsync();
                    updater.StartUpdate();
                    Assert.Same(accepted, await Task.WhenAny(accepted, Task.Delay(20000)));
                    using (TcpClient client = await accepted) {
                        client.ReceiveTimeout = 20000;
                        Assert.Equal("GET http://updates.invalid/updater.xml HTTP/1.1", new StreamReader(client.GetStream()).ReadLine());
                    }
                }
            }
            finally {
                proxy.Stop();
            }
        }
    }
}
