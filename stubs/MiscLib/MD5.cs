// Stand-in for the maker's MiscLib library (not served by any registry): only what UpdateLib calls.
using System.IO;
using System.Text;

namespace MiscLib.Encryption {
    public static class MD5 {
        public static string ComputeFromFile(string path) {
            using (FileStream stream = File.OpenRead(path)) {
                return Compute(stream);
            }
        }

        public static string Compute(Stream stream) {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create()) {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(stream))
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
