namespace Licensing
{
    /// <summary>Checks on text input: empty means null or "", blank also counts white space.</summary>
    internal static class InputChecks
    {
        internal static bool IsEmpty(string? value) => string.IsNullOrEmpty(value);
        internal static bool IsNullOrEmpty(string? value) => string.IsNullOrEmpty(value);
        internal static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);
        internal static bool IsNullOrWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value);
    }
}
