/*
 * Holds the formwork value of each face of an element together with a label for where it came
 * from. It also maps element kinds or category texts to the FinishSide flags of the faces that
 * apply. The flags from KindMapper feed MarginValues.SumFlags, which adds only the flagged faces.
 */
using Autodesk.Revit.DB;
using App.Resources;

namespace Budgeting
{
    // MarginValues — Valor de cada cara de encofrado de un elemento y la fuente
    //        de la que salió.
    public sealed class MarginValues
    {
        public const string FuenteGeometria = "Geometría";
        public const string FuenteNoDisponible = "No disponible";

        // Valor de cada cara.
        public decimal Laterales { get; set; }
        public decimal Fondo { get; set; }
        public decimal Superior { get; set; }

        /// <summary>
        /// The default source label comes from StringTable. EsMedida compares against a different
        /// StringTable entry, not against the constants above.
        /// </summary>
        public string Fuente { get; set; } = StringTable.GetString2383();

        // True cuando el valor de las caras salió de medir la geometría.
        public bool EsMedida
        {
            // Uses plain ordinal string equality, so the label must match exactly.
            get => Fuente == StringTable.GetString2382();
        }

        // Suma del valor de las caras que marca el flag indicado. Las caras no
        // marcadas aportan 0.
        public decimal SumFlags(FinishSide caras)
        {
            // Example: Viga gives Laterales | Fondo, so with Laterales 10, Fondo 4 and Superior 3
            // the sum is 14, with Superior left out. A value with none of the three flags returns
            // 0.
            decimal salida = 0;
            if (caras.HasFlag(FinishSide.Laterales)) salida += Laterales;
            if (caras.HasFlag(FinishSide.Fondo)) salida += Fondo;
            if (caras.HasFlag(FinishSide.Superior)) salida += Superior;
            return salida;
        }

        /// <summary>
        /// A single shared instance with public setters, so a change made through any reference
        /// shows in all of them.
        /// </summary>
        public static readonly MarginValues Vacio = new MarginValues();
    }

    // KindMapper — Mapeo de categoría de elemento a sus caras de encofrado aplicables.
    public static class KindMapper
    {
        // Caras por ElementKind.
        public static FinishSide FlagsForKind(MelmeBex.Models.Metrados.Regional.ElementKind tipo)
        {
            // No kind here includes Superior, and unlisted kinds get Ninguna.
            return tipo switch
            {
                MelmeBex.Models.Metrados.Regional.ElementKind.Columna => FinishSide.Laterales,
                MelmeBex.Models.Metrados.Regional.ElementKind.Viga => FinishSide.Laterales | FinishSide.Fondo,
                MelmeBex.Models.Metrados.Regional.ElementKind.Losa => FinishSide.Laterales | FinishSide.Fondo,
                MelmeBex.Models.Metrados.Regional.ElementKind.Placa => FinishSide.Laterales,
                MelmeBex.Models.Metrados.Regional.ElementKind.Zapata => FinishSide.Laterales,
                MelmeBex.Models.Metrados.Regional.ElementKind.Escalera => FinishSide.Laterales | FinishSide.Fondo,
                _ => FinishSide.Ninguna,
            };
        }

        // Caras por categoría textual del elemento.
        public static FinishSide FlagsForCode(string categoria)
        {
            // Makes exact, case-sensitive comparisons in order, and the first match wins. Any
            // other text, null included, gives Ninguna. The flag sets returned follow the same
            // sequence as FlagsForKind.
            if (categoria == StringTable.GetString1249()) return FinishSide.Laterales;
            if (categoria == StringTable.GetString1250()) return FinishSide.Laterales | FinishSide.Fondo;
            if (categoria == StringTable.DecodedString260()) return FinishSide.Laterales | FinishSide.Fondo;
            if (categoria == StringTable.GetString1387()) return FinishSide.Laterales;
            if (categoria == StringTable.GetCachedString847()) return FinishSide.Laterales;
            if (categoria == StringTable.GetString1388()) return FinishSide.Laterales | FinishSide.Fondo;
            return FinishSide.Ninguna;
        }
    }
}
