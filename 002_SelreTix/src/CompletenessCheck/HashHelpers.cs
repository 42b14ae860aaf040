/*
 * Computes the SHA-256 digest of a byte array. BitConverter writes bytes as uppercase pairs with
 * separators, and every occurrence of a table string is then removed from that text.
 */
using System;
using App.Text;

namespace CompletenessCheck
{
    static class HashHelpers
    {
        public static byte[] Sha256Hash(byte[] data)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                return sha256.ComputeHash(data);
            }
        }
        public static string ToHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace(StringTable.GetString30(), string.Empty);
        }
    }
}
