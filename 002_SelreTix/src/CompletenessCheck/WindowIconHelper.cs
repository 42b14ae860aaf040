/*
 * Holds four small helpers. The first sets a shared default icon on this add-in's WPF windows,
 * once per AppDomain. The second tidies text into single-spaced and upper-snake forms, and the
 * third adds Revit task dialog command links with sanitized text. The fourth reports whether a
 * companion library no longer matches the hash recorded in this assembly's trailer, caching the
 * answer for five minutes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using App.Text;

namespace CompletenessCheck
{
    static partial class WindowIconManager
    {
        const string Clave = "Evvilin.IconoVentanas";

        /// <summary>
        /// Set only by Initialize. It stays null when no icon is found, and then ApplyIcon does
        /// nothing.
        /// </summary>
        static ImageSource? _icono;

        internal static void Initialize()
        {
            // Doble registro idempotente: si otro ensambladlo ya lo instaló, no
            // reemplazar el handler para no cambiar el ícono con el que se arrancó.
            if (System.AppDomain.CurrentDomain.GetData(StringTable.GetString47()) != null)
                return;

            // When no icon is found, no marker is written, so a later call from this assembly or
            // another one can still register the handlers.
            var icono = IconoDelEnsamblado();
            if (icono == null)
                return;

            _icono = icono;
            // The marker value is this assembly's name, and any non-null value stops every later
            // Initialize in the same AppDomain.
            System.AppDomain.CurrentDomain.SetData(StringTable.GetString47(), typeof(WindowIconManager).Assembly.GetName().Name);
            // Both handlers are registered with handledEventsToo set to true, so the icon is still
            // applied when another handler has already marked the event handled.
            System.Windows.EventManager.RegisterClassHandler(
                typeof(System.Windows.Window),
                FrameworkElement.SizeChangedEvent,
                new System.Windows.SizeChangedEventHandler(OnWindowSizeChanged),
                true);
            System.Windows.EventManager.RegisterClassHandler(
                typeof(System.Windows.Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnWindowLoaded),
                true);
        }

        /// <summary>
        /// The first .ico packed in this assembly, decoded once; null when the assembly packs none.
        /// </summary>
        private static ImageSource? IconoDelEnsamblado()
        {
            var ensamblado = typeof(WindowIconManager).Assembly;
            var nombre = ensamblado.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase));
            if (nombre == null) return null;
            using (var flujo = ensamblado.GetManifestResourceStream(nombre))
            {
                var marco = System.Windows.Media.Imaging.BitmapDecoder.Create(flujo, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                marco.Freeze();
                return marco;
            }
        }

        private static void OnWindowSizeChanged(object origen, System.Windows.SizeChangedEventArgs evento)
        {
            if (origen is Window ventana)
                ApplyIcon(ventana);
        }

        private static void OnWindowLoaded(object source, System.Windows.RoutedEventArgs e)
        {
            if (source is Window w)
                ApplyIcon(w);
        }

        private static void ApplyIcon(Window w)
        {
            // Never overwrites an icon the window set for itself. Once the icon is set, later
            // Loaded and SizeChanged events return here immediately.
            if (_icono == null || w.Icon != null)
                return;

            var ensamblado = w.GetType().Assembly.GetName().Name;
            // Only windows whose class lives in an assembly whose name starts with the table
            // prefix get the icon, so windows from other assemblies keep their own.
            if (ensamblado == null || !ensamblado.StartsWith(StringTable.GetString48(), StringComparison.Ordinal))
                return;

            w.Icon = _icono;
        }
    }

    static class StringFormatter
    {
        /// <summary>
        /// Null or whitespace-only text gives respaldo. Any other text is split on spaces, CR, LF
        /// and tabs with empty pieces dropped, and the pieces are joined with a table string.
        /// </summary>
        private static string NormalizeWhitespace(string? texto, string respaldo)
            => string.IsNullOrWhiteSpace(texto)
                ? respaldo
                : string.Join(StringTable.GetString60(), texto.Split(new[] { ' ', '\r', '\n', '\t' }, System.StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// Drops the first three characters when nombre starts with the table prefix. It then
        /// inserts an underscore before each uppercase letter that follows a non-uppercase
        /// character and upper-cases the rest. For example, "maxValue2" becomes "MAX_VALUE2" when
        /// the prefix does not match, and "HTTPServer" becomes "HTTPSERVER" because consecutive
        /// capitals are not split.
        /// </summary>
        private static string ToUpperSnakeId(string nombre)
        {
            var limpio = nombre.StartsWith(StringTable.GetString61(), System.StringComparison.Ordinal) ? nombre.Substring(3) : nombre;
            var sb = new System.Text.StringBuilder(limpio.Length + 8);
            for (int i = 0; i < limpio.Length; i++)
            {
                char c = limpio[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(limpio[i - 1]))
                    sb.Append('_');
                // Any character that is neither a letter nor a digit becomes an underscore, so the
                // result holds only letters, digits and underscores.
                sb.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : '_');
            }
            return sb.ToString();
        }
    }

    static class TaskDialogExtensions
    {
        /// <summary>
        /// A null dialog is ignored. An empty main text after sanitizing is replaced by a table
        /// string. A note that is empty after sanitizing uses the one-argument overload, so the
        /// link shows no empty supporting line.
        /// </summary>
        public static void AddCommandLinkWithNote(this Autodesk.Revit.UI.TaskDialog dlg, Autodesk.Revit.UI.TaskDialogCommandLinkId id, string texto, string? apoyo = null)
        {
            if (dlg == null) return;
            string t = Sanitize(texto);
            if (t.Length == 0) t = StringTable.GetString60();
            string a = Sanitize(apoyo ?? StringTable.GetString56());
            if (a.Length == 0) dlg.AddCommandLink(id, t);
            else dlg.AddCommandLink(id, t, a);
        }
        /// <summary>
        /// Null becomes a table string. Then one table string is replaced by another, CR and LF
        /// become spaces, and the ends are trimmed, so each link stays on one line.
        /// </summary>
        private static string Sanitize(string? s) => (s ?? StringTable.GetString56()).Replace(StringTable.GetString62(), StringTable.GetString60()).Replace('\n', ' ').Replace('\r', ' ').Trim();
    }

    /// <summary>
    /// The assembly file ends with a 512-byte trailer that starts with Magic. Byte 9 of the trailer
    /// holds the entry count, and entries start at byte 10, each made of one tag byte followed by a
    /// 32-byte SHA-256 hash.
    /// </summary>
    static class IntegrityChecker
    {
        private const byte TagCoreServices = 1;
        private const int TrailerSize = 512;
        private const int HashLen = 32;
        private static readonly byte[] Magic = new byte[] { 0x43, 0x4A, 0x49, 0x4E, 0x54, 0x45, 0x47, 0x31 }; // "CJINTEG1"
        /// <summary>
        /// One evaluation is reused for five minutes, so repeated checks do not read and hash both
        /// files each time.
        /// </summary>
        private static readonly System.TimeSpan MemoTtl = TimeSpan.FromMinutes(5);
        private static readonly object _lock = new object();

        /// <summary>
        /// A default _stamp means the check has never run, and _tampered is valid only while _stamp
        /// is within MemoTtl.
        /// </summary>
        private static System.DateTime _stamp; private static bool _tampered;

        internal static bool IsTamperedCached()
        {
            // Only the cache read and the cache write hold the lock, so two callers whose cache
            // has expired may both evaluate, and the last one to finish sets the cached value.
            lock (_lock) { if (_stamp != default(System.DateTime) && System.DateTime.UtcNow - _stamp < MemoTtl) return _tampered; }
            // Only a definite mismatch, code 3, counts as tampered. An exception, or a missing
            // file, trailer or slot, which gives 0, is cached as not tampered.
            bool t; try { t = EvaluateIntegrity() == 3; } catch { t = false; } lock (_lock) { _stamp = System.DateTime.UtcNow; _tampered = t; }
            return t;
        }

        /// <summary>
        /// Returns 0 when the assembly path, its bytes, the tagged slot, the directory or the
        /// companion file is unavailable. It returns 2 when the companion's hash equals the slot
        /// and 3 when it differs.
        /// </summary>
        private static int EvaluateIntegrity()
        {
            string? path = GetAssemblyPath(); if (path == null) return 0;
            byte[]? image = ReadFileBytes(path); if (image == null) return 0;
            byte[]? slot = FindHashSlot(image, TagCoreServices); if (slot == null) return 0;
            string? dir = System.IO.Path.GetDirectoryName(path); if (dir == null) return 0;
            byte[]? core = ReadFileBytes(System.IO.Path.Combine(dir, StringTable.GetString63())); if (core == null) return 0;
            // The companion's own trailer, if it has one, is removed before hashing, so a trailer
            // appended to it does not change the hash it is compared with.
            byte[] computed = ComputeSha256(StripTrailer(core));
            return ConstantTimeEquals(computed, slot) ? 2 : 3;
        }

        private static byte[]? FindHashSlot(byte[] a, byte c)
        {
            if (!HasTrailer(a)) return null;
            // For example, in a 10,000-byte file the trailer starts at 9,488, the count is at
            // 9,497 and the first entry's tag is at 9,498. That tag's hash fills 9,499 to 9,530,
            // and the next entry starts at 9,531.
            int t = a.Length - TrailerSize;
            int n = a[t + 9];
            int p = t + 10;
            for (int i = 0; i < n; i++)
            {
                // Stops before reading past the end of the array, even when the count byte is
                // larger than the number of entries that fit.
                if (p + 1 + HashLen > a.Length) break;
                // Returns a copy of the first entry with a matching tag, and any later duplicates
                // of that tag are ignored.
                if (a[p] == c) { byte[] h = new byte[HashLen]; System.Array.Copy(a, p + 1, h, 0, HashLen); return h; }
                p += 1 + HashLen;
            }
            return null;
        }

        private static bool HasTrailer(byte[] a)
        {
            // A null array or one shorter than 512 bytes has no trailer. Otherwise only the 8
            // Magic bytes at the trailer's start are compared.
            if (a == null || a.Length < TrailerSize) return false;
            int o = a.Length - TrailerSize;
            for (int i = 0; i < Magic.Length; i++) if (a[o + i] != Magic[i]) return false;
            return true;
        }

        private static byte[] StripTrailer(byte[] a)
        {
            // An array without a trailer is returned as the same instance. Otherwise a new array
            // of length minus 512 is returned.
            if (!HasTrailer(a)) return a;
            byte[] x = new byte[a.Length - TrailerSize];
            System.Array.Copy(a, 0, x, 0, x.Length);
            return x;
        }

        private static string? GetAssemblyPath()
        {
            // An empty Location, as with an assembly loaded from bytes, gives null, so the
            // evaluation ends with 0.
            try { string loc = typeof(IntegrityChecker).Assembly.Location; return string.IsNullOrEmpty(loc) ? null : loc; }
            catch { return null; }
        }

        /// <summary>
        /// A missing or unreadable file gives null and never throws.
        /// </summary>
        private static byte[]? ReadFileBytes(string p) { try { return System.IO.File.Exists(p) ? System.IO.File.ReadAllBytes(p) : null; } catch { return null; } }

        private static byte[] ComputeSha256(byte[] a)
        {
            using (System.Security.Cryptography.SHA256 s = System.Security.Cryptography.SHA256.Create()) return s.ComputeHash(a);
        }

        /// <summary>
        /// Arrays of different lengths return false at once. For equal lengths, XOR differences are
        /// ORed over every byte, so the loop always runs to the end whatever the position of the
        /// first differing byte.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }
    }
}
