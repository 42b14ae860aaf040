/*
 * Holds the formwork options the user picks, each with a default, and fills them from the
 * dictionary decoded from the ribbon's JSON. Leer starts from a default instance and overwrites
 * only the keys that are present and convert cleanly, so a partial or malformed dictionary still
 * gives a usable object. Condiciones then packs the pour settings and the tie and prop settings
 * into a CondicionesMetal, deriving the tie capacity from the bar diameter. Catalogo looks up the
 * catalogue for the current Familia on every read.
 */
namespace MelmeBex.Models.EncofraMetal
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Opciones que escoge el usuario (se rellenan en la cinta, paso a paso).
    /// </summary>
    public sealed class OpcionesMetal
    {
        // ---- sistema -------------------------------------------------------
        public SistemaMetal Sistema { get; set; } = SistemaMetal.Modular;
        public FamiliaPanel Familia { get; set; } = FamiliaPanel.Panelon;
        public ColorPanel   Color   { get; set; } = ColorPanel.Azul;

        /// <summary>null = elegirlo él solo; true/false = forzarlo.</summary>
        public bool? Tumbados { get; set; }

        /// <summary>Nivel de modelado: paneles enteros o mosaico pieza a pieza.</summary>
        public ModuloMetal Modulo { get; set; }
        /// <summary>
        /// Read from the key "ModeladoCompleto", not "Completo"; it defaults to false.
        /// </summary>
        public bool Completo { get; set; }

        /// <summary>
        /// Computed on each access, so it always follows the current Familia.
        /// </summary>
        public FamiliaCatalogo Catalogo => CatalogoMetal.De(Familia);

        // ---- accesorios que SÍ se estructuran -----------------------------
        public bool Nervios  { get; set; } = true;
        public bool Uniones  { get; set; } = true;
        public bool Esquinas { get; set; } = true;
        public bool Amarres  { get; set; } = true;
        /// <summary>
        /// Only used to choose the tie capacity step in Condiciones, not passed on as a diameter.
        /// </summary>
        public double DiametroBarraMm { get; set; } = 15;
        public double SeparacionAmarreM { get; set; } = 1.2;

        public bool   Correas        { get; set; } = true;
        public bool   Yugos          { get; set; } = true;  public double SeparacionYugoM { get; set; } = 0.9;
        public bool   Aplomadores    { get; set; } = true;
        public bool   Puntales       { get; set; } = true;
        public double SeparacionPuntalM { get; set; } = 1.5;
        public double CapacidadPuntalKN { get; set; } = 20; // el usuario la da
        public double VanoSopandaM      { get; set; } = 2.0;

        public bool   FrentesLosa  { get; set; } = true;
        public bool   Estacas      { get; set; } = true;  public double SeparacionEstacaM { get; set; } = 1.0;
        public double HincadoM     { get; set; } = 0.50;
        public bool   Tabicas      { get; set; } = true;
        public bool   Costados     { get; set; } = true;

        // ---- hipótesis de diseño -------------------------------------------
        public double VelocidadMH  { get; set; } = 2.0;
        public double TemperaturaC { get; set; } = 20;
        public double DensidadKgM3 { get; set; } = 2400;

        /// <summary>
        /// Builds a new object on every call. Tie capacity follows the bar diameter in steps: 20 mm
        /// or more gives 160 kN, 17 to under 20 gives 120, and anything smaller gives 90, so the
        /// default 15 mm gives 90. The user's spacings are passed on as maximum spacings.
        /// </summary>
        public CondicionesMetal Condiciones() => new CondicionesMetal
        {
            VelocidadMH = VelocidadMH,
            TemperaturaC = TemperaturaC,
            DensidadKgM3 = DensidadKgM3,
            CapacidadAmarreKN = DiametroBarraMm >= 20 ? 160 : DiametroBarraMm >= 17 ? 120 : 90,
            CapacidadPuntalKN = CapacidadPuntalKN,
            SeparacionMaxAmarreM = SeparacionAmarreM,
            SeparacionMaxPuntalM = SeparacionPuntalM,
            SeparacionMaxYugoM = SeparacionYugoM,
        };

        /// <summary>Lee las opciones desde el diccionario del JSON que viene de la cinta.</summary>
        public static OpcionesMetal Leer(ModuloMetal modulo, IReadOnlyDictionary<string, object> d)
        {
            // Modulo comes from the caller, never from the dictionary; every other property keeps
            // its default unless its key converts.
            var o = new OpcionesMetal { Modulo = modulo };
            o.Sistema  = Enum(d, "Sistema",  o.Sistema);
            o.Familia  = Enum(d, "Familia",  o.Familia);
            o.Color    = Enum(d, "Color",    o.Color);
            o.Completo = Bool(d, "ModeladoCompleto", o.Completo);
            // An absent key keeps the default null (choose automatically). If the key is present,
            // only the exact, case-sensitive strings "Tumbados" and "DePie" force true or false;
            // any other value, including null, also resolves to null.
            o.Tumbados = d.TryGetValue("Orientacion", out object v)
                ? (v as string == "Tumbados" ? (bool?)true : v as string == "DePie" ? (bool?)false : null)
                : o.Tumbados;
            // Booleans are taken only when the value is already a bool; a string "true" or the
            // number 1 leaves the default in place.
            o.Nervios   = Bool(d, "Nervios",   o.Nervios); o.Uniones = Bool(d, "Uniones", o.Uniones);
            o.Esquinas  = Bool(d, "Esquinas",  o.Esquinas); o.Amarres = Bool(d, "Amarres", o.Amarres);
            o.DiametroBarraMm   = Num(d, "DiametroBarraMm",   o.DiametroBarraMm);
            o.SeparacionAmarreM = Num(d, "SeparacionAmarreM", o.SeparacionAmarreM);
            o.Correas = Bool(d, "Correas", o.Correas);
            o.Yugos   = Bool(d, "Yugos",   o.Yugos); o.SeparacionYugoM  = Num(d, "SeparacionYugoM",  o.SeparacionYugoM);
            o.Aplomadores = Bool(d, "Aplomadores", o.Aplomadores);
            o.Puntales = Bool(d, "Puntales", o.Puntales); o.SeparacionPuntalM = Num(d, "SeparacionPuntalM", o.SeparacionPuntalM);
            o.CapacidadPuntalKN = Num(d, "CapacidadPuntalKN", o.CapacidadPuntalKN);
            o.VanoSopandaM      = Num(d, "VanoSopandaM",      o.VanoSopandaM);
            o.FrentesLosa = Bool(d, "FrentesLosa", o.FrentesLosa);
            o.Estacas = Bool(d, "Estacas", o.Estacas);
            o.SeparacionEstacaM = Num(d, "SeparacionEstacaM", o.SeparacionEstacaM);
            o.HincadoM   = Num(d, "HincadoM",   o.HincadoM);
            o.Tabicas    = Bool(d, "Tabicas",   o.Tabicas); o.Costados = Bool(d, "Costados", o.Costados);
            o.VelocidadMH  = Num(d, "VelocidadMH",  o.VelocidadMH);
            o.TemperaturaC = Num(d, "TemperaturaC", o.TemperaturaC);
            o.DensidadKgM3 = Num(d, "DensidadKgM3", o.DensidadKgM3);
            return o;
        }

        /// <summary>
        /// Missing or null keys return the default, and a value already of type T is used as is.
        /// Anything else is parsed from its ToString case-insensitively, which also accepts numeric
        /// strings such as "1". A failed parse keeps the default.
        /// </summary>
        private static T Enum<T>(IReadOnlyDictionary<string,object> d, string k, T def) where T : struct
        {
            if (!d.TryGetValue(k, out object v) || v == null) return def;
            if (v is T t) return t;
            return System.Enum.TryParse(v.ToString(), true, out T r) ? r : def;
        }
        /// <summary>
        /// Same rule as Enum for missing keys, but it does no parsing.
        /// </summary>
        private static bool Bool(IReadOnlyDictionary<string,object> d, string k, bool def)
            => d.TryGetValue(k, out object v) && v is bool b ? b : def;
        /// <summary>
        /// Accepts a boxed double or int, or a string with either decimal separator: "1,5" becomes
        /// "1.5" and parses invariantly to 1.5. A string like "1.200,5" turns into "1.200.5", fails
        /// to parse and keeps the default. Any other boxed type, such as long, also yields NaN and
        /// so the default.
        /// </summary>
        private static double Num(IReadOnlyDictionary<string,object> d, string k, double def)
        {
            if (!d.TryGetValue(k, out object v) || v == null) return def;
            double x = v is double db ? db : v is int i ? i
                : (v as string) != null && double.TryParse(
                    ((string)v).Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double q) ? q : double.NaN;
            // Rejects NaN and infinities, including an invariant-parsed "Infinity" string.
            return double.IsNaN(x) || double.IsInfinity(x) ? def : x;
        }
    }
}
