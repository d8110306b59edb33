using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Xunit;

namespace UpdateLib.Tests {
    public class UpdateFileListTests {
        readonly string dir = TestFiles.NewDir();

        string WriteList(params string[] entries) {
            string path = Path.Combine(dir, "updater.xml");
            File.WriteAllText(path, "<FileListDetails>" + string.Concat(entries.Select(entry => "<File " + entry + " />")) + "</FileListDetails>");
            return path;
        }

        static string Entry(string name, string version, string md5) {
            return string.Format("FilePath=\"{0}\" FileSize=\"1\" FileMD5=\"{1}\" FileVersion=\"{2}\"", name, md5, version);
        }

        [Fact]
        public void CheckFilesReturnsMissingNewerAndChangedFilesOnly() {
            string assembly = typeof(UpdateFileList).Assembly.Location;
            string own = FileVersionInfo.GetVersionInfo(assembly).FileVersion;
            string md5 = TestFiles.Md5(assembly);
            foreach (string name in new[] { "same.dll", "newer.dll", "older.dll", "changed.dll" })
                File.Copy(assembly, Path.Combine(dir, name));
            string plain = TestFiles.Md5(Path.Combine(dir, TestFiles.Write(dir, "plain.txt", "text")));
            TestFiles.Write(dir, "edited.txt", "text");
            WriteList(Entry("missing.txt", "1.0.0.0", md5), Entry("same.dll", own, md5.ToUpperInvariant()), Entry("newer.dll", "99.0.0.0", md5),
                Entry("older.dll", "0.0.0.1", "0"), Entry("changed.dll", own, "0"), Entry("plain.txt", "", plain), Entry("edited.txt", "", "0"));

            UpdateFileList list = new UpdateFileList(dir, "updater.xml");

            Assert.Equal(7, list.Count);
            Assert.Equal(new[] { "changed.dll", "edited.txt", "missing.txt", "newer.dll" }, list.CheckFiles().Select(e => e.FileName).OrderBy(n => n));
        }

        [Fact]
        public void AddReplacesAnEntryOfTheSameNameInAnyCase() {
            UpdateFileList list = new UpdateFileList(dir, null);
            UpdateFileEntry other = new UpdateFileEntry() { FileName = "readme.txt" };
            UpdateFileEntry replacement = new UpdateFileEntry() { FileName = "sub/app.EXE" };
            list.Add(new UpdateFileEntry() { FileName = "Sub/App.exe" });
            list.Add(other);
            list.Add(replacement);

            Assert.Equal(2, list.Count);
            Assert.Same(replacement, list.FindEntry("SUB/APP.exe"));
            Assert.True(list.Remove(replacement));
            Assert.False(list.Remove(replacement));
            Assert.Null(list.FindEntry("sub/app.exe"));
            Assert.Equal(new[] { other }, list.ToArray());
        }

        [Fact]
        public void PublishedListCarriesTheFilesHashSizeAndRaisedRevision() {
            UpdateFileList list = new UpdateFileList(dir, null);
            list.Add(new UpdateFileEntry() { FileName = TestFiles.Write(dir, "a.txt", "first") });
            list.Add(new UpdateFileEntry() { FileName = TestFiles.Write(dir, "sub/b.txt", "second file") });
            list.FileListUpdate();
            list.Save();

            UpdateFileEntry saved = new UpdateFileList(dir, "updater.xml").FindEntry("sub/b.txt");
            Assert.Equal(TestFiles.Md5(Path.Combine(dir, "sub/b.txt")), saved.MD5hash);
            Assert.Equal(11, saved.Size);
            Assert.False(string.IsNullOrEmpty(saved.Guid));

            Version first = list.FindEntry("a.txt").Version;
            TestFiles.Write(dir, "a.txt", "changed");
            list.FileListUpdate();
            list.Save(Path.Combine(dir, "copy.xml"));

            UpdateFileList copy = new UpdateFileList(dir, "copy.xml");
            Assert.Equal(new Version(first.Major, first.Minor, first.Build, first.Revision + 1), copy.FindEntry("a.txt").Version);
            Assert.Equal(saved.Version, copy.FindEntry("sub/b.txt").Version);
        }

        [Fact]
        public void UpdateFileVersionAndRemoveFileEditTheSavedList() {
            string path = WriteList(Entry("a.txt", "1.0.0.0", "0"), Entry("b.txt", "1.0.0.0", "0"));

            Assert.True(UpdateFileList.UpdateFileVersion(path, "A.TXT", new Version(2, 1, 0, 0)));
            Assert.Equal(new Version(2, 1, 0, 0), new UpdateFileList(dir, "updater.xml").FindEntry("a.txt").Version);
            Assert.True(UpdateFileList.RemoveFile(path, "a.txt"));
            Assert.Equal(new[] { "b.txt" }, new UpdateFileList(dir, "updater.xml").Select(e => e.FileName));

            string kept = File.ReadAllText(path);
            Assert.False(UpdateFileList.UpdateFileVersion(path, "a.txt", new Version(3, 0)));
            Assert.False(UpdateFileList.RemoveFile(path, "a.txt"));
            Assert.Equal(kept, File.ReadAllText(path));
            Assert.Throws<ArgumentNullException>(() => UpdateFileList.UpdateFileVersion(path, "b.txt", null));
            Assert.Throws<ArgumentNullException>(() => UpdateFileList.RemoveFile(null, "b.txt"));
        }
    }
}
