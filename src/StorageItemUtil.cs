/*
 * Splits slash-separated storage paths, where a trailing slash marks a folder, and produces an MD5
 * digest of a string's UTF-8 bytes as hex text, formatted by HexStringFromBytes.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace AzureStorageLight
{
    public static class StorageItemUtil
    {
        public static string GetParent(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "/")
                {
                return null;
            }
            else
            {
                // Dropping trailing slashes first lets folder paths resolve like file paths.
                path = path.TrimEnd('/');
                // Keeps everything before the last slash, e.g. "/a/b/" trims to "/a/b" and gives
                // "/a", returned as "/a/".
                var s = path.Substring(0, path.LastIndexOf("/"));
                if (string.IsNullOrEmpty(s))
                {
                    // A top-level item such as "/a" leaves an empty prefix, so its parent is the
                    // root.
                    return "/";
                }
                else
                {
                    return s + "/";
                }
                    
            }
        }

        public static string GetFileName(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                return "/";
            }
            else
            {
                path = path.TrimEnd('/');
                // Takes the text after the last slash, so "/a/b/" gives "b".
                return path.Substring(path.LastIndexOf("/") + 1);
            }
        }

        public static string Md5HashStringForUtf8String(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);

            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(bytes);
                return HexStringFromBytes(hash);
            }
        }

        // convert a byte array to a hex string
        public static string HexStringFromBytes(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                // Gives two lowercase, zero-padded hex digits per byte, e.g. 10 becomes "0a".
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
