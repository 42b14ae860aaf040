/*
 * Computes SHA-256 digests, always 32 bytes long, and turns bytes into BitConverter's uppercase
 * hex text with every occurrence of a string-table entry removed.
 */
using System;
using System.Security.Cryptography;
using App.Resources;

namespace Annotations
{
    internal static class HashUtil
    {
        public static byte[] ComputeSha256(byte[] a)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(a);
            }
        }
        public static string ToHexString(byte[] a)
        {
            return BitConverter.ToString(a).Replace(StringTable.DecodedString177(), string.Empty);
        }
    }
}
