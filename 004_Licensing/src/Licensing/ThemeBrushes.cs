/*
 * Keeps a table of named colours, each with two hex strings, and writes one SolidColorBrush per
 * entry into a view's resources according to a dark or light flag. IsDarkTheme reads one of those
 * brushes back and judges darkness from its weighted brightness, so its answer follows whatever
 * ApplyPalette last wrote for that key. Both methods catch every exception, log it, and never
 * throw to the caller.
 */
using System;
using System.Windows;
using System.Windows.Media;
using App.Text;
namespace Licensing
{
    public static class ThemeBrushes
    {
        /// <summary>
        /// Each row holds a resource key and two hex colour strings, one per look. Some hex strings
        /// are shared by several rows. The row keyed by StringAt605 is the one IsDarkTheme reads.
        /// </summary>
        private static readonly (string resourceName, string darkHex, string lightHex)[] Paleta = new[]
        {
            (StringTable.StringAt607(), StringTable.StringAt608(), StringTable.StringAt609()),
            (StringTable.StringAt610(), StringTable.StringAt611(), StringTable.StringAt612()),
            (StringTable.StringAt613(), StringTable.StringAt614(), StringTable.StringAt615()),
            (StringTable.StringAt616(), StringTable.StringAt617(), StringTable.StringAt618()),
            (StringTable.StringAt619(), StringTable.StringAt620(), StringTable.StringAt621()),
            (StringTable.StringAt622(), StringTable.StringAt623(), StringTable.StringAt624()),
            (StringTable.StringAt625(), StringTable.StringAt480(), StringTable.StringAt483()),
            (StringTable.StringAt626(), StringTable.StringAt481(), StringTable.StringAt627()),
            (StringTable.StringAt628(), StringTable.StringAt629(), StringTable.StringAt630()),
            (StringTable.StringAt631(), StringTable.StringAt632(), StringTable.StringAt633()),
            (StringTable.StringAt634(), StringTable.StringAt483(), StringTable.StringAt635()),
            (StringTable.StringAt605(), StringTable.StringAt636(), StringTable.StringAt635()),
            (StringTable.StringAt637(), StringTable.StringAt638(), StringTable.StringAt639()),
            (StringTable.StringAt640(), StringTable.StringAt641(), StringTable.StringAt642()),
            (StringTable.StringAt643(), StringTable.StringAt636(), StringTable.StringAt644()),
            (StringTable.StringAt645(), StringTable.StringAt646(), StringTable.StringAt647()),
            (StringTable.StringAt648(), StringTable.StringAt649(), StringTable.StringAt642()),
            (StringTable.StringAt650(), StringTable.StringAt636(), StringTable.StringAt644()),
            (StringTable.StringAt651(), StringTable.StringAt652(), StringTable.StringAt642()),
            (StringTable.StringAt653(), StringTable.StringAt654(), StringTable.StringAt647()),
            (StringTable.StringAt655(), StringTable.StringAt636(), StringTable.StringAt642()),
            (StringTable.StringAt555(), StringTable.StringAt480(), StringTable.StringAt483()),
            (StringTable.StringAt556(), StringTable.StringAt481(), StringTable.StringAt630()),
            (StringTable.StringAt656(), StringTable.StringAt636(), StringTable.StringAt644()),
            (StringTable.StringAt657(), StringTable.StringAt658(), StringTable.StringAt642()),
            (StringTable.StringAt659(), StringTable.StringAt660(), StringTable.StringAt661()),
            (StringTable.StringAt662(), StringTable.StringAt663(), StringTable.StringAt664()),
            (StringTable.StringAt665(), StringTable.StringAt666(), StringTable.StringAt667()),
            (StringTable.StringAt668(), StringTable.StringAt669(), StringTable.StringAt670()),
            (StringTable.StringAt671(), StringTable.GetString78(), StringTable.StringAt672()),
            (StringTable.StringAt673(), StringTable.StringAt674(), StringTable.StringAt675()),
            (StringTable.StringAt676(), StringTable.StringAt677(), StringTable.StringAt642()),
            (StringTable.StringAt678(), StringTable.StringAt636(), StringTable.StringAt642()),
            (StringTable.StringAt679(), StringTable.StringAt632(), StringTable.StringAt633()),
            (StringTable.StringAt680(), StringTable.StringAt681(), StringTable.StringAt682()),
            (StringTable.StringAt683(), StringTable.StringAt684(), StringTable.StringAt685()),
            (StringTable.StringAt686(), StringTable.StringAt687(), StringTable.StringAt675()),
            (StringTable.StringAt688(), StringTable.StringAt689(), StringTable.StringAt690()),
            (StringTable.StringAt691(), StringTable.StringAt692(), StringTable.StringAt483())
        };

        /// <summary>
        /// The flag selects which of the two hex columns is parsed for every row. The chosen string
        /// is converted to a Color, then wrapped in a fresh brush that overwrites any existing
        /// entry under the same key.
        /// </summary>
        public static void ApplyPalette(FrameworkElement view, bool darkTheme)
        {
            try
            {
                // Rows are written in table order. If a parse fails partway through, the rows
                // before it already hold new brushes and the rest keep their previous values,
                // because the catch sits outside the loop.
                foreach (var (res, dh, lh) in Paleta)
                    view.Resources[res] = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(darkTheme ? lh : dh));
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString7(), StringTable.StringAt604(), ex);
            }
        }

        /// <summary>
        /// The method answers false when the brush cannot be found, is not a SolidColorBrush, or an
        /// exception occurs.
        /// </summary>
        public static bool IsDarkTheme(FrameworkElement view)
        {
            try
            {
                // TryFindResource searches beyond the view's own dictionary, so a brush from an
                // ancestor or the application can answer. It yields null instead of throwing when
                // the key is absent.
                var brush = view.TryFindResource(StringTable.StringAt605()) as SolidColorBrush;
                // The weights sum to 1, so the result stays between 0 and 255. For example,
                // (30,30,30) scores 30 and counts as dark, (200,200,200) scores 200 and does not,
                // and (128,128,128) scores exactly 128, which is not below 128, so it does not
                // count as dark.
                if (brush != null)
                    return (0.299 * brush.Color.R + 0.587 * brush.Color.G + 0.114 * brush.Color.B) < 128;
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString7(), StringTable.StringAt606(), ex);
            }
            // Reached when the brush is null or after a logged exception.
            return false;
        }
    }
}
