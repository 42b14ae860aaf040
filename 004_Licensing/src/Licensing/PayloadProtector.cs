/*
 * Encrypts short strings with AES-256 under a random IV and appends an HMAC-SHA256 tag; on read it
 * checks the length, header and tag before decrypting. Both keys come from one 64-byte PBKDF2
 * output, derived once per process from MachineFingerprint.GetSeed(), the machine name and the
 * user name, so blobs made under another machine or user fail the tag check. Encrypt and Decrypt
 * share no state except that lazily derived key, and CachePath only builds a folder path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Text;

namespace Licensing {

internal static class PayloadProtector {

    private const int MinimumBlobSize = 17;
    /// <summary>
    /// Header 4 + IV 16 + tag 32, so a shorter blob cannot hold even an empty ciphertext.
    /// </summary>
    private const int MinimumValidatedEnvelopeSize = 52;
    private const int MinimumEncryptedStringPayloadSize = 17;

    /// <summary>
    /// Local application data folder joined with two string-table segments; it is rebuilt on each
    /// get, and the folder is not created here.
    /// </summary>
    internal static string CachePath {
        get {
            string os = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(os, StringTable.GetString165(),
                                    StringTable.GetString166());
        }
    }

    /// <summary>
    /// Each get returns a new copy of the first 32 bytes, so a caller that changes it cannot alter
    /// the shared derived key.
    /// </summary>
    private static byte[] _encKey {
        get {
            byte[] key = new byte[32];
            Array.Copy(_derivedKey.Value, 0, key, 0, 32);
            return key;
        }
    }

    /// <summary>
    /// Second half of the derived key, so the tag never uses the same key bytes as the cipher.
    /// </summary>
    private static byte[] _hmacKey {
        get {
            byte[] key = new byte[32];
            Array.Copy(_derivedKey.Value, 32, key, 0, 32);
            return key;
        }
    }

    /// <summary>
    /// Layout is header, IV, ciphertext, then a tag over all three. For "abc", 3 bytes pad to 16 of
    /// ciphertext, giving 4+16+16+32 = 68 bytes.
    /// </summary>
    internal static byte[] Encrypt(string plainText) {
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

        using Aes aes = Aes.Create();

        aes.Key = _encKey;
        // A fresh IV on every call means equal inputs give different blobs.
        aes.GenerateIV();

        using ICryptoTransform encryptor = aes.CreateEncryptor();
        byte[] cipher = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        byte[] envelope = new byte[Magic.Length + 16 + cipher.Length];
        Array.Copy(Magic, 0, envelope, 0, Magic.Length);
        Array.Copy(aes.IV, 0, envelope, Magic.Length, 16);
        Array.Copy(cipher, 0, envelope, Magic.Length + 16, cipher.Length);

        byte[] tag;
        using (HMACSHA256 hmac = new HMACSHA256(_hmacKey))
            tag = hmac.ComputeHash(envelope);

        byte[] result = new byte[envelope.Length + 32];
        Array.Copy(envelope, 0, result, 0, envelope.Length);
        Array.Copy(tag, 0, result, envelope.Length, 32);
        return result;
    }

    /// <summary>
    /// Null or short input and a wrong header each raise CryptographicException before any key is
    /// derived.
    /// </summary>
    internal static string Decrypt(byte[] data) {
        if (data == null || data.Length < MinimumBlobSize)
            throw new CryptographicException(StringTable.GetString167());

        if (!_hasMagicHeader(data))
            throw new CryptographicException(StringTable.GetString168());

        return _readValidatedEnvelope(data);
    }

    private static bool _hasMagicHeader(byte[] data) {
        if (data.Length < Magic.Length)
            return false;

        for (int i = 0; i < Magic.Length; i++)
            if (data[i] != Magic[i])
                return false;

        return true;
    }

    private static string _readValidatedEnvelope(byte[] data) {
        if (data.Length < MinimumValidatedEnvelopeSize)
            throw new CryptographicException(StringTable.GetString167());

        // The last 32 bytes are the tag, and everything before it, header included, is
        // authenticated; for a 68-byte blob, payloadLength is 36.
        int payloadLength = data.Length - 32;
        byte[] expectedTag;

        using (HMACSHA256 hmac = new HMACSHA256(_hmacKey)) {
            byte[] payload = new byte[payloadLength];
            Array.Copy(data, 0, payload, 0, payloadLength);
            expectedTag = hmac.ComputeHash(payload);
        }

        // The tag is checked before decryption, so altered or foreign data is rejected without
        // reaching AES.
        if (!_tagMatches(data, payloadLength, expectedTag))
            throw new CryptographicException(StringTable.GetString169());

        // Skips the 4-byte header; for 68 bytes, count is 32: 16 of IV and 16 of ciphertext.
        return _decryptStoredStringPayload(data, 4, payloadLength - 4);
    }

    /// <summary>
    /// ORs every byte difference with no early exit, so the time taken does not depend on where the
    /// first mismatch is.
    /// </summary>
    private static bool _tagMatches(byte[] data, int payloadLength, byte[] expectedTag) {
        int diff = 0;
        for (int i = 0; i < expectedTag.Length; i++)
            diff |= data[payloadLength + i] ^ expectedTag[i];

        return diff == 0;
    }

    private static string _decryptStoredStringPayload(byte[] data, int offset, int count) {
        if (count < MinimumEncryptedStringPayloadSize)
            throw new CryptographicException(StringTable.GetString167());

        byte[] iv = new byte[16];
        byte[] encrypted = new byte[count - 16];
        Array.Copy(data, offset, iv, 0, 16);
        Array.Copy(data, offset + 16, encrypted, 0, encrypted.Length);

        using Aes aes = Aes.Create();

        aes.Key = _encKey;
        aes.IV = iv;

        using ICryptoTransform decryptor = aes.CreateDecryptor();
        // Throws CryptographicException if the padding does not check out.
        byte[] plain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
        return Encoding.UTF8.GetString(plain);
    }

    private static readonly byte[] Magic = { (byte)'C', (byte)'J', 0x02, 0x00 };

    /// <summary>
    /// PBKDF2 with SHA-256 and 100,000 iterations runs once, on first use, and its 64 bytes are
    /// split into the two keys.
    /// </summary>
    private static readonly Lazy<byte[]> _derivedKey = new Lazy<byte[]>(
            () => {
                string password =
                    MachineFingerprint.GetSeed() + StringTable.StringAt965() + Environment.MachineName
                    + StringTable.StringAt965() + Environment.UserName;
                byte[] sal = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
                using Rfc2898DeriveBytes deriveBytes =
                    new Rfc2898DeriveBytes(
                            password: password,
                            salt: sal,
                            iterations: 100_000,
                            hashAlgorithm: HashAlgorithmName.SHA256
                    );
                return deriveBytes.GetBytes(64);
            });
}

}
