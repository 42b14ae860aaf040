/*
 * Extension wrappers over string.IsNullOrEmpty and IsNullOrWhiteSpace; NotNullWhen(false) tells
 * nullable analysis the string is non-null after a false result.
 */
using System.Diagnostics.CodeAnalysis;

namespace Core
{
    internal static class StringExtensions
    {
        internal static bool IsNullOrEmptyText([NotNullWhen(false)] this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        internal static bool IsNullOrWhiteSpaceText([NotNullWhen(false)] this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
