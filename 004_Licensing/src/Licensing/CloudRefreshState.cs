namespace Licensing;

/// <summary>
/// Outcome of restoring a session from a saved refresh token: Restored (new tokens), Revoked (the
/// server refused the token) or Offline (no usable answer).
/// </summary>
internal enum CloudRefreshState
{
    Restored,
    Revoked,
    Offline
}
