/*
 * Source-generated System.Text.Json metadata for the sign-in bodies and the local licence cache.
 */
using System.Text.Json.Serialization;
using Evvilin.Core.Services.Models;

namespace Evvilin.Core.Services
{
    [JsonSerializable(typeof(FirebaseAuthRequest))]
    [JsonSerializable(typeof(FirebaseAuthResponse))]
    internal partial class FirebaseJsonContext : JsonSerializerContext { }

    [JsonSerializable(typeof(LocalCache))]
    internal partial class CoreJsonContext : JsonSerializerContext { }
}
