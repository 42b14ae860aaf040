namespace Licensing
{
    /// <summary>
    /// Build settings of the sign-in service. The repository holds no API key and no OAuth client
    /// secret, so both are empty: Google sign-in reports itself unconfigured and every cloud call
    /// is refused by the service, which leaves the licence check refusing.
    /// </summary>
    internal static class AppConfig
    {
        internal static string KeyMaterial => string.Empty;
        internal static string GoogleOAuthClientSecret => string.Empty;
        internal static bool GoogleSignInConfigured => !string.IsNullOrEmpty(GoogleOAuthClientSecret);
        /// <summary>False: the three add-ins are one suite, so a whole-suite licence grants each.</summary>
        internal static bool StandaloneProduct => false;
    }
}
