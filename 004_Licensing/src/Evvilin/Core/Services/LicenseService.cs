/*
 * Defines the JSON bodies for an email and password sign-in call: the request sends the
 * credentials and asks for tokens back, and the response carries the user id, the tokens and their
 * lifetime.
 */
using System.Text.Json.Serialization;

namespace Evvilin.Core.Services
{
    internal class FirebaseAuthRequest
    {
        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("password")]
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to true, so a request asks for tokens unless a caller clears it.
        /// </summary>
        [JsonPropertyName("returnSecureToken")]
        public bool ReturnSecureToken { get; set; } = true;
    }

    internal class FirebaseAuthResponse
    {
        [JsonPropertyName("localId")]
        public string LocalId { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("idToken")]
        public string IdToken { get; set; } = string.Empty;

        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; set; } = string.Empty;

        [JsonPropertyName("expiresIn")]
        public string ExpiresIn { get; set; } = string.Empty;
    }
}
