/*
 * MD5 hashing as lowercase hex for streams and files, plus two folder helpers: one creates a
 * folder only when it is missing, the other empties a folder by deleting it and creating it again.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TaldeRia {
    public static class HashUtil {
        // 从流的当前位置开始计算MD5，小写十六进制
        public static string GetMD5Hash(Stream stream) {
            using (MD5 md5 = MD5.Create()) {
                // ComputeHash reads from the current position to the end, so the caller's stream
                // is left at its end afterwards.
                byte[] hash = md5.ComputeHash(stream);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash) {
                    // "x2" writes two lowercase digits per byte, so the 16-byte MD5 becomes a
                    // 32-character string.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string GetMD5Hash(string path) {
            using (FileStream stream = File.OpenRead(path)) {
                return GetMD5Hash(stream);
            }
        }

        public static void CreateDirIfNotExist(string dir) {
            if (!Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// The recursive delete removes everything inside before the empty folder is created again.
        /// </summary>
        public static void DelAndCreateDir(string dir) {
            if (Directory.Exists(dir)) {
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(dir);
        }
    }
}
