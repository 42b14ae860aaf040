/*
 * Holds editable catalog rows for design rules. Each row stores plain numbers and a source text,
 * and pairs them with *Texto properties that a grid can bind to. Getters format through a
 * StringTable format string in the current culture. Setters parse with NumberStyles.Any in the
 * same culture and keep the old value when the text fails to parse or falls outside the allowed
 * range, so a bad entry never raises. Display labels are looked up through Lang.Get on every read,
 * and SystemNames supplies the system labels that SystemPairRule combines into its title.
 */
using App.Text;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    public sealed class LabeledValue
    {
        public string Etiqueta   { get; set; } = StringTable.GetString56();
        /// <summary>
        /// K stays 0 until it is assigned directly, because the text setter cannot write zero or a
        /// negative value.
        /// </summary>
        public double K          { get; set; }
        public string Fuente     { get; set; } = StringTable.GetString56();

        /// <summary>K como texto editable en el cuadro de parametros. Parsea con
        /// la cultura actual; un valor no numerico o no positivo no altera K.</summary>
        public string KTexto
        {
            get => K.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture);
            set
            {
                // NumberStyles.Any also accepts group separators, currency symbols and exponents,
                // so text can parse to a different number instead of being rejected.
                if (double.TryParse(value, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out double v) && v > 0)
                    K = v;
            }
        }
    }

    public sealed class PipeSizeRow
    {
        public double DiametroMm   { get; set; }
        public double UnidadesMax  { get; set; }
        public double MaxFlowLs    { get; set; }
        public string Fuente       { get; set; } = StringTable.GetString56();

        public string QmaxTexto
        {
            // A flow of zero or below shows StringTable.GetString56() instead of a number, and the
            // setter accepts 0, so entering 0 gives that display.
            get => MaxFlowLs <= 0
                ? StringTable.GetString56()
                : MaxFlowLs.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture);
            set
            {
                if (double.TryParse(value, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out double v) && v >= 0)
                    MaxFlowLs = v;
            }
        }

        /// <summary>Diametro con su sufijo. Texto compuesto, no literal.</summary>
        public string DiametroTexto
        {
            // There is no setter, so the diameter is changed only through DiametroMm and not
            // through the grid text.
            get => DiametroMm.ToString(StringTable.GetString269(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString270();
        }

        public string UnidadesTexto
        {
            get => UnidadesMax.ToString(StringTable.GetString269(), System.Globalization.CultureInfo.CurrentCulture);
            set
            {
                // Units must be strictly positive; 0 keeps the previous value.
                if (double.TryParse(value, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out double v) && v > 0)
                    UnidadesMax = v;
            }
        }
    }

    public sealed class FeederSetting
    {
        public bool EsAlimentador   { get; set; }
        public double MaxPct  { get; set; }
        public string Fuente  { get; set; } = StringTable.GetString56();

        /// <summary>
        /// The flag chooses between the two label keys, and Lang.Get is called on each read so the
        /// label follows the current language.
        /// </summary>
        public string Etiqueta => EsAlimentador ? Lang.Get(StringTable.GetString308()) : Lang.Get(StringTable.GetString307());

        public string MaxTexto
        {
            get => MaxPct.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture);
            set
            {
                // A zero or negative percentage is rejected, so MaxPct keeps its last positive
                // value once one has been set.
                if (double.TryParse(value, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out double v) && v > 0)
                    MaxPct = v;
            }
        }
    }

    public static class SystemNames
    {
        public static string GetSystemLabel(EndpointKind e)
        {
            // Any kind not listed, Otro included, gets the default label.
            switch (e)
            {
                case EndpointKind.AguaPotable:     return Lang.Get(StringTable.GetString410());
                case EndpointKind.Desague:    return Lang.Get(StringTable.GetString411());
                case EndpointKind.Ventilacion:      return Lang.Get(StringTable.GetString412());
                case EndpointKind.ContraIncendios:     return Lang.Get(StringTable.GetString413());
                case EndpointKind.Electrico:     return Lang.Get(StringTable.GetString414());
                case EndpointKind.Mecanico:       return Lang.Get(StringTable.GetString415());
                default:         return Lang.Get(StringTable.GetString416());
            }
        }
    }

    public sealed class SystemPairRule
    {
        public EndpointKind FromSystem { get; set; }
        public EndpointKind ToSystem { get; set; }
        public double MinMm     { get; set; }
        public string Fuente    { get; set; } = StringTable.GetString56();

        public string ATexto => SystemNames.GetSystemLabel(FromSystem);
        public string BTexto => SystemNames.GetSystemLabel(ToSystem);
        /// <summary>
        /// A non-wildcard rule such as Desague to Ventilacion yields Desague's label, then
        /// CachedString417, then Ventilacion's label. The wildcard uses a single fixed label
        /// instead.
        /// </summary>
        public string Titulo => EsComodin ? Lang.Get(StringTable.CachedString418()) : ATexto + StringTable.CachedString417() + BTexto;
        /// <summary>
        /// The rule counts as a wildcard only when both ends are Otro; a rule with only one end set
        /// to Otro still gets a combined title.
        /// </summary>
        public bool EsComodin => FromSystem == EndpointKind.Otro && ToSystem == EndpointKind.Otro;

        public string MinTexto
        {
            get => MinMm.ToString(StringTable.GetString269(), System.Globalization.CultureInfo.CurrentCulture);
            set
            {
                // Zero is accepted as a minimum, unlike most other rows here, which require a
                // positive value.
                if (double.TryParse(value, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out double v) && v >= 0)
                    MinMm = v;
            }
        }
    }


    public sealed class ClearanceRule
    {
        public int CategoriaId { get; set; }
        public Autodesk.Revit.DB.BuiltInCategory Categoria
        {
            // The cast does not check the stored int, so a value with no matching BuiltInCategory
            // member still comes back as a BuiltInCategory.
            get => (Autodesk.Revit.DB.BuiltInCategory)CategoriaId;
            set => CategoriaId = (int)value;
        }
        public string Etiqueta { get; set; } = StringTable.GetString56();
        public double FrenteM  { get; set; }
        public double LadosM   { get; set; }
        public double ArribaM  { get; set; }
        public string Fuente   { get; set; } = StringTable.GetString56();

        /// <summary>
        /// All three clearance texts use the shared Parse method, which accepts zero, so a side can
        /// be set to no clearance.
        /// </summary>
        public string FrenteTexto { get => FrenteM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture); set { if (Parse(value, out double v)) FrenteM = v; } }
        public string LadosTexto  { get => LadosM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture); set { if (Parse(value, out double v)) LadosM = v; } }
        public string ArribaTexto { get => ArribaM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture); set { if (Parse(value, out double v)) ArribaM = v; } }

        private static bool Parse(string s, out double v) => double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out v) && v >= 0;
    }

    /// <summary>HastaDiametroMm = 9999 es el marcador de "resto de diametros", no un tope real.</summary>
    public sealed class DrainSlopeRule
    {
        public double HastaDiametroMm  { get; set; }
        public double PendienteMinPct  { get; set; }
        public string Fuente           { get; set; } = StringTable.GetString56();

        /// <summary>
        /// Values at or above the marker show a fixed label. Otherwise the text is CachedString419,
        /// then the diameter formatted with GetString269, then the GetString270 suffix, as in
        /// DiametroTexto.
        /// </summary>
        public string HastaTexto => HastaDiametroMm >= 9999d ? Lang.Get(StringTable.CachedString420()) : StringTable.CachedString419() + HastaDiametroMm.ToString(StringTable.GetString269(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString270();
        public string MinTexto
        {
            get => PendienteMinPct.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture);
            // Zero slope is accepted, while negative values and unparsable text leave the old
            // value.
            set { if (double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double v) && v >= 0) PendienteMinPct = v; }
        }
    }

    public sealed class SpacingRule
    {
        public SprinklerClass Clase        { get; set; }
        public double AreaMaxM2            { get; set; }
        public double SeparacionMaxM       { get; set; }
        public double SeparacionMinM       { get; set; }
        public string Fuente               { get; set; } = StringTable.GetString56();

        public string ClaseTexto
        {
            get
            {
                switch (Clase)
                {
                    case SprinklerClass.Ligero:  return Lang.Get(StringTable.CachedString421());
                    case SprinklerClass.Ordinario: return Lang.Get(StringTable.CachedString422());
                    // Any class other than Ligero and Ordinario, including values added to the
                    // enum later, gets the third label.
                    default:              return Lang.Get(StringTable.CachedString423());
                }
            }
        }
        public string AreaTexto  { get => AreaMaxM2.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture); set { if (Parse(value, out double v)) AreaMaxM2 = v; } }
        public string MaxTexto   { get => SeparacionMaxM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture); set { if (Parse(value, out double v)) SeparacionMaxM = v; } }
        public string MinTexto   { get => SeparacionMinM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture); set { if (Parse(value, out double v)) SeparacionMinM = v; } }

        /// <summary>
        /// Spacing values must be strictly positive, unlike ClearanceRule's Parse, which also
        /// accepts zero, so entering 0 for area or spacing keeps the previous value.
        /// </summary>
        private static bool Parse(string s, out double v) => double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out v) && v > 0;
    }
}
