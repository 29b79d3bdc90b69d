/*
 * Computes a file's MD5 hash as lowercase hex, the form that DownloadWindowViewModel compares,
 * ignoring case, with each item's expected hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LLEAPSimulatorUpdateClient.Helpers
{
    public static class Utilities
    {
        public static string GetMd5String(string filePath)
        {
            string md5String = string.Empty;
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    byte[] md5Data = md5.ComputeHash(stream);
                    StringBuilder builder = new StringBuilder(md5Data.Length * 2);
                    foreach (byte b in md5Data)
                    {
                        // x2 keeps leading zeros, so the 16 hash bytes always give 32 characters;
                        // byte 0x0a becomes "0a".
                        builder.AppendFormat("{0:x2}", b);
                    }
                    md5String = builder.ToString();
                }
            }
            return md5String;
        }
    }
}
