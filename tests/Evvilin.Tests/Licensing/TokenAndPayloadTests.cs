/*
 * Pins the two crypto pieces of the licence code. PayloadProtector seals text into a byte blob and
 * opens it again. It throws CryptographicException with a separate message for a changed byte, a
 * foreign header and a blob too short to be one. TokenVerifier checks a two-part token: base64url
 * JSON claims plus an RSA SHA-256 PKCS#1 signature over the first part's ASCII text. It checks
 * that token against a given modulus and exponent, a machine id and the current time, and these
 * tests sign their own tokens with a key made for the run.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Licensing;
using Xunit;
using StringTable = App.Text.StringTable;

namespace Evvilin.Tests.Licensing
{
    [Collection("Licensing")]
    public class PayloadProtectorTests
    {
        [Fact]
        public void SealedTextReadsBack()
        {
            Assert.Equal("abc", PayloadProtector.Decrypt(PayloadProtector.Encrypt("abc")));
        }

        [Fact]
        public void AlteredByteFailsTheTagCheck()
        {
            byte[] blob = PayloadProtector.Encrypt("abc");
            // Flipping one bit at offset 30, past the header, must fail the tag check rather than
            // yield altered text.
            blob[30] ^= 1;
            var ex = Assert.Throws<CryptographicException>(() => PayloadProtector.Decrypt(blob));
            Assert.Equal(StringTable.GetString169(), ex.Message);
        }

        [Fact]
        public void ForeignHeaderAndShortBlobAreRejected()
        {
            byte[] blob = PayloadProtector.Encrypt("abc");
            // The first byte belongs to the header, and changing it fails with a different message
            // than the tag check.
            blob[0] = (byte)'X';
            Assert.Equal(StringTable.GetString168(), Assert.Throws<CryptographicException>(() => PayloadProtector.Decrypt(blob)).Message);
            // Ten zero bytes are too short to be a blob and fail with a third message.
            Assert.Equal(StringTable.GetString167(), Assert.Throws<CryptographicException>(() => PayloadProtector.Decrypt(new byte[10])).Message);
        }
    }

    [Collection("Licensing")]
    public class TokenVerifierTests
    {
        /// <summary>
        /// One 2048-bit key for the whole run; its tokens pass only when its own modulus and
        /// exponent are passed to the verifier.
        /// </summary>
        private static readonly RSA Key = RSA.Create(2048);

        // Padded base64 in url alphabet: the verifier maps '-' and '_' back and needs no padding.
        private static string B64(byte[] b) => Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Only the public parts, in the same base64url text that the verifier decodes.
        /// </summary>
        private static string Modulus => B64(Key.ExportParameters(false).Modulus);
        private static string Exponent => B64(Key.ExportParameters(false).Exponent);

        /// <summary>
        /// Builds the JSON by hand with claim names from the string table: uid, hwid, the current
        /// Unix time and the given exp, both times in Unix seconds.
        /// </summary>
        private static string Token(long exp, string hwid = "PC-1", string uid = "u1")
        {
            string json = "{\"" + StringTable.GetString374() + "\":\"" + uid + "\",\"" + StringTable.StringAt501() + "\":\"" + hwid
                + "\",\"" + StringTable.StringAt503() + "\":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                + ",\"" + StringTable.StringAt504() + "\":" + exp + "}";
            string payload = B64(Encoding.UTF8.GetBytes(json));
            // The signature covers the encoded payload text as ASCII bytes, not the decoded JSON.
            byte[] sig = Key.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return payload + "." + B64(sig);
        }

        private static long InOneDay => DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();

        [Fact]
        public void SignedCurrentTokenForThisMachineIsAccepted()
        {
            // The reason doubles as the assert message, so a failure shows why.
            var r = TokenVerifier.ValidateTokenWithKeys(Token(InOneDay), "PC-1", Modulus, Exponent);
            Assert.True(r.Valid, r.Reason);
            Assert.Equal("u1", r.Payload.Uid);
        }

        [Fact]
        public void TamperedPayloadFailsTheSignature()
        {
            string token = Token(InOneDay);
            string other = Token(InOneDay, uid: "u2");
            // The payload of a token for u2 is joined to the signature of u1's token. Each part is
            // genuine, but they do not belong together, so the signature fails and no payload is
            // returned.
            string forged = other.Split('.')[0] + "." + token.Split('.')[1];
            var r = TokenVerifier.ValidateTokenWithKeys(forged, "PC-1", Modulus, Exponent);
            Assert.False(r.Valid);
            Assert.Equal(StringTable.StringAt495(), r.Reason);
            Assert.Null(r.Payload);
        }

        [Fact]
        public void ExpiredTokenIsRejected()
        {
            // A token whose exp passed one minute ago is already rejected.
            var r = TokenVerifier.ValidateTokenWithKeys(Token(DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds()), "PC-1", Modulus, Exponent);
            Assert.False(r.Valid);
            Assert.Equal(StringTable.GetString225(), r.Reason);
        }

        [Fact]
        public void TokenOfAnotherMachineIsRejected()
        {
            // A good signature does not help when the hwid claim differs from the machine id
            // passed in.
            var r = TokenVerifier.ValidateTokenWithKeys(Token(InOneDay, hwid: "PC-2"), "PC-1", Modulus, Exponent);
            Assert.False(r.Valid);
            Assert.Equal(StringTable.StringAt499(), r.Reason);
        }

        [Fact]
        public void TokenSignedByAnotherKeyIsRejected()
        {
            using (RSA other = RSA.Create(2048))
            {
                var p = other.ExportParameters(false);
                // The right token checked with the wrong public key fails with the same reason as
                // a tampered payload.
                var r = TokenVerifier.ValidateTokenWithKeys(Token(InOneDay), "PC-1", B64(p.Modulus), B64(p.Exponent));
                Assert.False(r.Valid);
                Assert.Equal(StringTable.StringAt495(), r.Reason);
            }
        }

        [Fact]
        public void MalformedTokensAreRejected()
        {
            // A blank token, a token with three parts, and an empty modulus each get their own
            // reason.
            Assert.Equal(StringTable.StringAt493(), TokenVerifier.ValidateTokenWithKeys(" ", "PC-1", Modulus, Exponent).Reason);
            Assert.Equal(StringTable.StringAt494(), TokenVerifier.ValidateTokenWithKeys("a.b.c", "PC-1", Modulus, Exponent).Reason);
            Assert.Equal(StringTable.StringAt492(), TokenVerifier.ValidateTokenWithKeys(Token(InOneDay), "PC-1", "", Exponent).Reason);
        }

        [Fact]
        public void BuiltInKeyOfThisBuildAcceptsNoToken()
        {
            // The repository holds no real verifying key, so no token passes the licence check.
            Assert.False(TokenVerifier.ValidateToken(Token(InOneDay), "PC-1").Valid);
        }
    }
}
