/*
 * Opens data sealed under a 32-byte key: IV (16) + AES-256-CBC ciphertext + HMAC-SHA256 tag (32)
 * over the additional data, IV and ciphertext. The cipher and tag keys are derived from the key
 * with HMAC-SHA256, so the key bytes are never used for both.
 */
using System;
using System.Security.Cryptography;

namespace Licensing
{
    internal static class SealedBox
    {
        internal static byte[] Decrypt(byte[] data, byte[] key, byte[]? aad)
        {
            if (data == null || data.Length < 16 + 16 + 32) throw new CryptographicException();
            byte[] encKey, macKey;
            using (var kdf = new HMACSHA256(key))
            {
                encKey = kdf.ComputeHash(new byte[] { 1 });
                macKey = kdf.ComputeHash(new byte[] { 2 });
            }
            int bodyLength = data.Length - 32;
            byte[] expected;
            using (var hmac = new HMACSHA256(macKey))
            {
                if (aad != null) hmac.TransformBlock(aad, 0, aad.Length, null, 0);
                hmac.TransformFinalBlock(data, 0, bodyLength);
                expected = hmac.Hash;
            }
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= data[bodyLength + i] ^ expected[i];
            if (diff != 0) throw new CryptographicException();

            byte[] iv = new byte[16];
            Array.Copy(data, 0, iv, 0, 16);
            using Aes aes = Aes.Create();
            aes.Key = encKey;
            aes.IV = iv;
            using ICryptoTransform decryptor = aes.CreateDecryptor();
            return decryptor.TransformFinalBlock(data, 16, bodyLength - 16);
        }
    }
}
