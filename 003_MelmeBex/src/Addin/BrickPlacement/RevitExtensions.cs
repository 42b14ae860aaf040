/*
 * Null-tolerant helpers for strings, sequences, Revit documents, parameters, grids and clamping.
 * No method keeps state. Missing parameter or grid names fall back to one shared StringTable text
 * instead of null. DistinctBy and Batch are lazy iterators; the rest return at once.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace Addin.BrickPlacement
{
    public static class RevitExtensions
    {
        public static bool IsBlank(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool HasText(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Null, empty and strings no longer than maxLength come back unchanged. A longer string
        /// keeps maxLength minus the suffix length, then gets the suffix, so "Revit model" with
        /// maxLength 8 becomes "Revit...", exactly 8 characters.
        /// </summary>
        public static string Truncate(this string value, int maxLength, string suffix = "...")
        {
            if (string.IsNullOrEmpty(value) || !(value.Length > maxLength)) return value;
            return value.Substring(0, maxLength - suffix.Length) + suffix;
        }

        /// <summary>
        /// Removes every trailing copy of the character, not just one: "A--" with '-' gives "A".
        /// </summary>
        public static string TrimTrailing(this string value, char character)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.TrimEnd(new char[] { character });
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        public static bool HasItems<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null || action == null) return;
            foreach (T item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Yields the first item for each key, in source order, and drops later items with an equal
        /// key. Because this is an iterator, the null checks run when enumeration starts, not at
        /// the call.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            if (source == null)
            {
                throw new ArgumentNullException(StringTable.CachedStringAt7115());
            }
            if (keySelector == null)
            {
                throw new ArgumentNullException(StringTable.GetString9160());
            }
            HashSet<TKey> seen = new HashSet<TKey>();
            foreach (T item in source)
            {
                if (seen.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Splits the sequence into consecutive lists of size items, with a shorter last list for
        /// the remainder: five items with size 2 give lists of 2, 2 and 1. As an iterator, it
        /// checks its arguments only when enumeration starts.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size)
        {
            if (source == null)
            {
                throw new ArgumentNullException(StringTable.CachedStringAt7115());
            }
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.CachedStringAt7338());
            }
            List<T> batch = new List<T>(size);
            foreach (T item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    // A new list follows each yield, so a batch already handed out never changes.
                    batch = new List<T>(size);
                }
            }
            // An empty source, or one whose length is a multiple of size, adds no empty final
            // batch.
            if (batch.Any())
            {
                yield return batch;
            }
        }

        public static bool IsEditable(this Document doc)
        {
            return doc != null && !doc.IsReadOnly;
        }

        public static string GetTitleWithoutExtension(this Document doc)
        {
            if (doc == null) return string.Empty;
            string title = doc.Title;
            if (HasText(title))
            {
                // Cuts only at the last dot, and only when that dot is not the first character:
                // "Tower.A.rvt" gives "Tower.A", while ".rvt" stays whole.
                int dot = title.LastIndexOf('.');
                if (dot > 0) return title.Substring(0, dot);
            }
            return title ?? string.Empty;
        }

        public static string GetDefinitionName(this Parameter parameter)
        {
            return parameter?.Definition?.Name ?? StringTable.CachedText3360();
        }

        public static string GetGridName(this Grid grid)
        {
            string? name = grid != null ? ((Element)grid).Name : null;
            if (name == null)
            {
                name = StringTable.CachedText3360();
            }
            return name;
        }

        /// <summary>
        /// When min exceeds max, the min check wins, so Clamp(5, 10, 3) returns 10.
        /// </summary>
        public static int Clamp(this int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        public static double Clamp(this double value, double min, double max)
        {
            // A NaN value fails both comparisons and is returned unchanged.
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
