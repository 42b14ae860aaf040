/*
 * Dictionary lookup with a fallback, as newer frameworks' CollectionExtensions give it; the add-in
 * targets .NET Framework 4.8, which lacks it.
 */
namespace System.Collections.Generic
{
    internal static class CollectionExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
            => dictionary.TryGetValue(key, out var value) ? value : defaultValue;

        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
            => dictionary.TryGetValue(key, out var value) ? value : defaultValue;
    }
}
