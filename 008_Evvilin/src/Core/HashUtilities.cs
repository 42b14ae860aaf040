/*
 * Hashes bytes with SHA-256 and formats bytes as uppercase hex; for example, {0x0A, 0xFF} becomes
 * "0AFF" once BitConverter's dashes are removed.
 */
using System;
using System.Security.Cryptography;

namespace Core
{
    internal static class HashUtilities
    {
        public static byte[] ComputeSha256(byte[] data)
        {
            return SHA256.Create().ComputeHash(data);
        }

        public static string ToHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", string.Empty);
        }
    }
}
