/*
 * Supplies PDFsharp with font data read from installed font files. RegisterOnce installs one
 * SystemFontResolver as the global resolver. PDFsharp then calls ResolveTypeface to turn a family
 * name and bold or italic flags into a face name, and passes that face name to GetFont. GetFont
 * searches _fontPaths for a matching file, then for a fixed fallback file, then for any matching
 * file. Call RegisterOnce before fonts are first resolved so that lookups go through this class.
 */
using System;
using System.IO;
using System.Linq;
using App.Resources;
using Diagnostics2;
using PdfSharp.Fonts;

namespace ContractDocuments
{
    public class SystemFontResolver : IFontResolver
    {
        private static bool _registered;

        public static void RegisterOnce()
        {
            // Double check: the unlocked test skips the lock once registration is done, and the
            // test inside the lock stops two racing threads from both registering.
            if (_registered) return;
            lock (_lock)
            {
                if (_registered) return;
                try
                {
                    // An existing SystemFontResolver is left in place, so repeated setup never
                    // replaces it.
                    if (!(GlobalFontSettings.FontResolver is SystemFontResolver))
                        GlobalFontSettings.FontResolver = new SystemFontResolver();
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.CachedText3381(), ex);
                }
                // This is set even after a logged failure, so a failed assignment is not retried
                // on later calls.
                _registered = true;
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // A null name becomes empty, then the name is lowercased invariantly and one substring
            // is replaced, so matching ignores case.
            string key = (familyName ?? string.Empty).ToLowerInvariant()
                .Replace(StringTable.DecodedString199(), StringTable.DecodedString195());

            string faceName;
            // Each branch maps a group of accepted family keys to four face names picked by bold
            // and italic; in most groups the regular face is the key string itself.
            if (key == StringTable.CachedText3382() || key == StringTable.CachedText3383()
                || key == StringTable.CachedText3384() || key == StringTable.CachedText3385())
            {
                faceName = isBold
                    ? (isItalic ? StringTable.CachedText3401() : StringTable.CachedText3400())
                    : (isItalic ? StringTable.CachedText3399() : StringTable.CachedText3382());
            }
            else if (key == StringTable.CachedText3390() || key == StringTable.CachedText3391()
                || key == StringTable.CachedText3392())
            {
                faceName = isBold
                    ? (isItalic ? StringTable.CachedText3407() : StringTable.CachedText3406())
                    : (isItalic ? StringTable.CachedText3405() : StringTable.CachedText3390());
            }
            else if (key == StringTable.CachedText3393())
            {
                faceName = isBold
                    ? (isItalic ? StringTable.CachedText3410() : StringTable.CachedText3409())
                    : (isItalic ? StringTable.CachedText3408() : StringTable.CachedText3393());
            }
            else if (key == StringTable.CachedText3394())
            {
                // This family has only two faces, so isItalic is ignored and only isBold picks
                // between them.
                faceName = isBold ? StringTable.CachedText3411() : StringTable.CachedText3394();
            }
            else if (key == StringTable.CachedText3395())
            {
                faceName = isBold
                    ? (isItalic ? StringTable.CachedText3414() : StringTable.CachedText3413())
                    : (isItalic ? StringTable.CachedText3412() : StringTable.CachedText3395());
            }
            else if (key == StringTable.CachedText3396() || key == StringTable.CachedText3397()
                || key == StringTable.CachedText3398())
            {
                faceName = isBold
                    ? (isItalic ? StringTable.CachedText3418() : StringTable.CachedText3417())
                    : (isItalic ? StringTable.CachedText3416() : StringTable.CachedText3415());
            }
            else
            {
                // Unknown families, including an empty name, fall back to this default set of
                // faces.
                faceName = isBold
                    ? (isItalic ? StringTable.CachedText3404() : StringTable.CachedText3403())
                    : (isItalic ? StringTable.CachedText3402() : StringTable.CachedText3386());
            }

            return new FontResolverInfo(faceName);
        }

        public byte[]? GetFont(string faceName)
        {
            try
            {
                // First pass tries the exact face name with each of three extensions, across every
                // directory, before any fallback is considered.
                foreach (string dir in _fontPaths)
                {
                    foreach (string ext in new[] { StringTable.CachedText3419(), StringTable.CachedText3420(), StringTable.CachedText3421() })
                    {
                        string path = Path.Combine(dir, faceName + ext);
                        if (File.Exists(path)) return File.ReadAllBytes(path);
                    }
                }

                foreach (string dir in _fontPaths)
                {
                    // Second pass looks for one fixed fallback file, directory by directory.
                    string fallback = Path.Combine(dir, StringTable.CachedText3422());
                    if (File.Exists(fallback)) return File.ReadAllBytes(fallback);
                }

                foreach (string dir in _fontPaths)
                {
                    // Last resort takes the first file matching a pattern in any existing
                    // directory; the existence check avoids an exception from enumerating a
                    // missing folder.
                    if (Directory.Exists(dir))
                    {
                        string? anyFont = Directory.EnumerateFiles(dir, StringTable.CachedText3423()).FirstOrDefault();
                        if (anyFont != null) return File.ReadAllBytes(anyFont);
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Search order is the system Fonts folder, then a second directory; earlier entries win in
        /// every pass.
        /// </summary>
        private static readonly string[] _fontPaths =
        {
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts),
            StringTable.CachedText3424()
        };

        private static readonly object _lock = new();
    }
}
