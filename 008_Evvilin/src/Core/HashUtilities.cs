using System;
using System.Security.Cryptography;

namespace Core
{
    internal static class HashUtilities
    {
        public static byte[] ComputeSha256(byte[] data)
        {
            byte[] hash = SHA256.Create().ComputeHash(data);
            return hash;
        }

        public static string ToHexString(byte[] data)
        {
            string hex = BitConverter.ToString(data).Replace("-", string.Empty);
            return hex;
        }
    }
}
