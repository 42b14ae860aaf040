/*
 * Holds one drain segment's slope check result and turns its numbers and verdict into display text
 * using the current culture's formatting.
 */
using Autodesk.Revit.DB;
using App.Text;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    /// <summary>Fila del informe de pendientes de un tramo de desagüe.</summary>
    public sealed class SlopeCheckRow
    {
        /// <summary>
        /// Stays InvalidElementId until a segment id is assigned; the text properties start at one
        /// shared placeholder string.
        /// </summary>
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = StringTable.GetString56();
        public string Sistema { get; set; } = StringTable.GetString56();
        public string Nivel { get; set; } = StringTable.GetString56();
        public double DiametroMm { get; set; }
        public double PendienteRealPct { get; set; }
        public double PendienteMinPct { get; set; }
        public double LongitudM { get; set; }
        public PendingVerdict Veredicto { get; set; }

        /// <summary>
        /// A diameter of zero or below shows the placeholder instead of a number with its unit
        /// suffix.
        /// </summary>
        public string DiametroTexto => DiametroMm > 0
            ? DiametroMm.ToString(StringTable.GetString266(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString270()
            : StringTable.GetString56();
        /// <summary>
        /// Actual and minimum slope share one format and suffix so both columns read alike; length
        /// uses the same format with no suffix.
        /// </summary>
        public string RealTexto => PendienteRealPct.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString286();
        public string MinTexto => PendienteMinPct.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString286();
        public string LongitudTexto => LongitudM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>
        /// Any verdict value outside the three named cases gets the fallback label.
        /// </summary>
        public string VeredictoTexto => Veredicto switch
        {
            PendingVerdict.Correcta => Lang.Get(StringTable.CachedString639()),
            PendingVerdict.Insuficiente => Lang.Get(StringTable.CachedString640()),
            PendingVerdict.SinPendiente => Lang.Get(StringTable.CachedString641()),
            _ => Lang.Get(StringTable.CachedString642()),
        };
    }
}
