using System;
using System.IO;
using System.Threading;

using MiscLib.FileLogs;
using UpdateLib;

namespace Example {
    /// <summary>
    /// Publishes a folder's updater.xml, or runs one update cycle of a base folder from a served folder
    /// </summary>
    static class Program {
        static int Main(string[] args) {
            if (args.Length >= 2 && args[0] == "publish")
                return Publish(args[1], args);
            if (args.Length == 2)
                return Update(args[0], args[1]);
            Console.WriteLine("Usage: Example.exe publish DIR FILE...\n       Example.exe URL BASEDIR");
            return 2;
        }

        static int Publish(string dir, string[] args) {
            UpdateFileList list = new UpdateFileList(dir, File.Exists(Path.Combine(dir, Updater.UpdaterFile)) ? Updater.UpdaterFile : null);
            for (int i = 2; i < args.Length; i++)
                if (list.FindEntry(args[i]) == null)
                    list.Add(new UpdateFileEntry() { FileName = args[i] });
            list.FileListUpdate();
            list.Save();
            foreach (UpdateFileEntry entry in list)
                Console.WriteLine("{0} MD5={1}", entry, entry.MD5hash);
            return 0;
        }

        static int Update(string url, string baseDir) {
            bool success = false;
            ManualResetEvent finished = new ManualResetEvent(false);
            using (Updater updater = new Updater(url, Path.GetFullPath(baseDir)) { AutomaticDownload = true, LogLevel = FileLog_Levels.LL_INFORM }) {
                updater.Event_ColorLog += (color, text) => Console.Write("log {0}: {1}", color.Name, text);
                updater.AfterFilesCheck += (s, e) => Console.WriteLine("files to update: {0}", e.Files.Length);
                updater.DownloadingFile += (s, e) => Console.WriteLine("{0} {1} {2}", e.FileEntry.FileName, e.State,
                    e.State == DownloadingFileState.Progress ? e.Progress + "%" : e.Exception?.Message);
                updater.Exception += (s, e) => { Console.WriteLine("exception: {0}", e.Exception.Message); finished.Set(); };
                updater.AfterDownload += (s, e) => { Console.WriteLine("after download: {0}", e.Download); success = e.Download; finished.Set(); };
                updater.StartUpdate();
                finished.WaitOne(TimeSpan.FromMinutes(2));
            }
            return success ? 0 : 1;
        }
    }
}
