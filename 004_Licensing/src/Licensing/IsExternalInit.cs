namespace System.Runtime.CompilerServices
{
    /// <summary>Lets records and init accessors compile on net48, which lacks this type.</summary>
    internal static class IsExternalInit { }
}
