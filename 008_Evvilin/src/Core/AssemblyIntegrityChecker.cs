using System;
using System.IO;
using System.Security.Cryptography;
using App.Resources;

namespace Core
{
    // Tamper check against a fingerprint trailer. A release build carries a 512-byte trailer:
    //   byte[0..7]    magic "CJINTEG1"
    //   byte[9]       entry count
    //   entries of 33 bytes each from byte[10]: byte tag, byte[32] sha256 raw
    // Reading is defensive — anything unexpected means "not tampered".
    internal static class AssemblyIntegrityChecker
    {
        private enum IntegrityStatus
        {
            NotMarked,
            Missing,
            Clean,
            Tampered
        }

        private static readonly byte[] Magic = { 0x43, 0x4A, 0x49, 0x4E, 0x54, 0x45, 0x47, 0x31 }; // "CJINTEG1"
        private const byte TagCoreServices = 0x01;
        private const int TrailerSize = 512;
        private const int HashLen = 32;

        private static readonly TimeSpan MemoTtl = TimeSpan.FromMinutes(5);
        private static readonly object _lock = new object();
        private static DateTime _stamp;
        private static bool _tampered;

        /// <summary>True if the companion library's hash differs from the reference in this assembly's trailer.</summary>
        internal static bool IsTampered()
        {
            lock (_lock)
                if (_stamp != default(DateTime) && (DateTime.UtcNow - _stamp) < MemoTtl)
                    return _tampered;
            bool tampered;
            try { tampered = GetStatus() == IntegrityStatus.Tampered; }
            catch { tampered = false; }
            lock (_lock) { _stamp = DateTime.UtcNow; _tampered = tampered; }
            return tampered;
        }

        /// <summary>
        /// Re-hash the companion library and compare to the reference in this DLL's own trailer.
        /// Equal → Clean; unequal → Tampered; library missing → Missing; no valid trailer → NotMarked.
        /// </summary>
        private static IntegrityStatus GetStatus()
        {
            string location = AssemblyLocation();
            if (location == null) return IntegrityStatus.NotMarked;

            byte[] mine = ReadBytes(location);
            byte[] reference = HashFromTrailer(mine, TagCoreServices);
            if (reference == null) return IntegrityStatus.NotMarked;

            string dir = Path.GetDirectoryName(location);
            if (dir == null) return IntegrityStatus.NotMarked;

            byte[] sidecar = ReadBytes(Path.Combine(dir, ResourceStrings.GetString1()));
            if (sidecar == null) return IntegrityStatus.Missing;

            byte[] actual = Sha256(StripTrailer(sidecar));
            return ConstantTimeEquals(actual, reference) ? IntegrityStatus.Clean : IntegrityStatus.Tampered;
        }

        /// <summary>Pull the tagged 32-byte sha256 out of the trailer; null unless a valid trailer is present.</summary>
        private static byte[] HashFromTrailer(byte[] file, byte tag)
        {
            if (!HasTrailer(file)) return null;
            int trailerStart = file.Length - TrailerSize;
            int count = file[trailerStart + 9];
            int pos = trailerStart + 10;
            for (int i = 0; i < count; i++)
            {
                if (pos + 1 + HashLen > file.Length) break;                      // malformed — bail out
                if (file[pos] == tag)
                {
                    byte[] h = new byte[HashLen];
                    Array.Copy(file, pos + 1, h, 0, HashLen);
                    return h;
                }
                pos += 1 + HashLen;                                              // 33 bytes per entry
            }
            return null;                                                         // tag not present
        }

        /// <summary>Magic sits at trailerStart+0..7.</summary>
        private static bool HasTrailer(byte[] file)
        {
            if (file == null || file.Length < TrailerSize) return false;
            int trailerStart = file.Length - TrailerSize;
            for (int i = 0; i < Magic.Length; i++)
                if (file[trailerStart + i] != Magic[i]) return false;
            return true;
        }

        /// <summary>Drop the trailer; if none, return as-is.</summary>
        private static byte[] StripTrailer(byte[] file)
        {
            if (!HasTrailer(file)) return file;
            byte[] clean = new byte[file.Length - TrailerSize];
            Array.Copy(file, 0, clean, 0, clean.Length);
            return clean;
        }

        /// <summary>This assembly's on-disk path, or null if unavailable.</summary>
        private static string AssemblyLocation()
        {
            try
            {
                string loc = typeof(AssemblyIntegrityChecker).Assembly.Location;
                return string.IsNullOrEmpty(loc) ? null : loc;
            }
            catch { return null; }
        }

        /// <summary>Read a file's bytes; null on any error / missing file.</summary>
        private static byte[] ReadBytes(string path)
        {
            try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
            catch { return null; }
        }

        /// <summary>sha256 of bytes (raw 32).</summary>
        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }

        /// <summary>Constant-time byte[] comparison; length mismatch → false.</summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
