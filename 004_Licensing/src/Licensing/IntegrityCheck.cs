/*
 * Tag check against this library's fingerprint trailer, in the same layout the add-ins read
 * (512 bytes at the end of the file: magic "CJINTEG1", entry count at byte 9, then entries of one
 * tag byte and a SHA-256 hash). A tag's entry, when present, must equal the hash of this file
 * without its trailer. As in the add-ins' checkers, a file with no trailer or no entry for the tag
 * is not marked and passes; only a mismatch fails.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Licensing
{
    internal static class IntegrityCheck
    {
        private static readonly byte[] Magic = { 0x43, 0x4A, 0x49, 0x4E, 0x54, 0x45, 0x47, 0x31 };
        private const int TrailerSize = 512;
        private const int HashLen = 32;

        /// <summary>Tag of a module: 16 plus its upper-case name's character sum modulo 240.</summary>
        internal static byte TagFromName(string module)
        {
            int sum = 0;
            foreach (char ch in (module ?? string.Empty).ToUpperInvariant()) sum += ch;
            return (byte)(16 + sum % 240);
        }

        internal static bool IsTagValid(byte tag)
        {
            try
            {
                string path = typeof(IntegrityCheck).Assembly.Location;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return true;
                byte[] file = File.ReadAllBytes(path);
                if (file.Length < TrailerSize) return true;
                int t = file.Length - TrailerSize;
                for (int i = 0; i < Magic.Length; i++) if (file[t + i] != Magic[i]) return true;
                int p = t + 10;
                for (int i = 0; i < file[t + 9] && p + 1 + HashLen <= file.Length; i++, p += 1 + HashLen)
                {
                    if (file[p] != tag) continue;
                    byte[] actual;
                    using (SHA256 sha = SHA256.Create()) actual = sha.ComputeHash(file, 0, t);
                    int diff = 0;
                    for (int k = 0; k < HashLen; k++) diff |= actual[k] ^ file[p + 1 + k];
                    return diff == 0;
                }
                return true;
            }
            catch { return true; }
        }
    }
}
