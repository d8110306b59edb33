using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UpdateLib.Tests {
    /// <summary>
    /// Temporary folders and a small HTTP server on 127.0.0.1 that serves a published folder
    /// </summary>
    sealed class FileServer : IDisposable {
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Url;

        public FileServer() {
            Url = "http://127.0.0.1:" + TestFiles.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        /// <summary>
        /// Writes the files into a new folder, publishes its updater.xml with UpdateFileList and serves them all
        /// </summary>
        public static FileServer Publish(params string[] namesAndContents) {
            string dir = TestFiles.NewDir();
            UpdateFileList list = new UpdateFileList(dir, null);
            for (int i = 0; i < namesAndContents.Length; i += 2)
                list.Add(new UpdateFileEntry() { FileName = TestFiles.Write(dir, namesAndContents[i], namesAndContents[i + 1]) });
            list.FileListUpdate();
            list.Save();

            FileServer server = new FileServer();
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                server.Files[file.Substring(dir.Length + 1)] = File.ReadAllBytes(file);
            return server;
        }

        void Serve(IAsyncResult result) {
            HttpListenerContext context;
            try {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Serve, null);
            }
            catch {
                return;
            }
            if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out byte[] data))
                context.Response.OutputStream.Write(data, 0, data.Length);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }

        public void Dispose() {
            listener.Close();
        }
    }

    static class TestFiles {
        public static string NewDir() {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "UpdateLibTests", Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string Write(string dir, string name, string content) {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content, Encoding.ASCII);
            return name;
        }

        public static string Md5(string path) {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        public static int FreePort() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
