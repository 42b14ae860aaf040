/*
 * Builds the reference tables for sizing cold-water piping and provides small functions that query
 * them. VelocidadMaxima picks a velocity limit by walking a table sorted by diameter.
 * FixtureFlowsFor chooses the private or public demand-unit list. LookupPressureHead turns a total
 * of demand units into a flow, by exact match or by linear interpolation on the tank or valve
 * column. FlowVelocity and HeadLoss then take that flow with a pipe diameter to give velocity and
 * Hazen-Williams friction loss. Every table method builds a new list on each call, and no state is
 * shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Electrical.Catalog
{
    /// <summary>
    /// Catálogos normativos MEP de agua fría interior.
    /// </summary>
    public static class PlumbingNorms
    {
        private const string MODULO = "SelreTix";
        /// <summary>
        /// Anything at or below this is treated as zero: diameter, area, roughness coefficient or
        /// flow. The formulas below then return early instead of dividing by zero or a near-zero
        /// value.
        /// </summary>
        private const double EPS = 1e-12;

        // =====================================================================
        // 4.2. Velocidad máxima — RNE IS.010 Art. 7 f)
        // =====================================================================
        public const double VELOCIDAD_MIN_MS = 0.6;
        public const double PRESION_MAX_ESTATICA_M = 50.0;
        public const double PRESION_MIN_SALIDA_M = 2.0;
        /// <summary>
        /// The source citations are kept as strings so that each row can carry the clause it rests
        /// on. FUENTE_UG_PRIVADO and FUENTE_UG_PUBLICO are stamped onto every FixtureLoad row
        /// below.
        /// </summary>
        public const string FUENTE_VELOCIDAD = "RNE IS.010 Art. 7 f)";
        public const string FUENTE_PRESION = "RNE IS.010 Art. 7 c) y d)";
        public const string FUENTE_HUNTER = "RNE IS.010 Anexo 3";
        public const string FUENTE_UG_PRIVADO = "RNE IS.010 Anexo 1";
        public const string FUENTE_UG_PUBLICO = "RNE IS.010 Anexo 2";

        /// <summary>
        /// Gives the velocity limit in m/s for each diameter in mm. VelocidadMaxima sorts the list
        /// itself, so it does not rely on the row order here.
        /// </summary>
        public static List<VelocityLimit> PipeSizeTable()
        {
            return new List<VelocityLimit>
            {
                new VelocityLimit { DiametroMm = 15.0, VmaxMs = 1.9 },
                new VelocityLimit { DiametroMm = 20.0, VmaxMs = 2.2 },
                new VelocityLimit { DiametroMm = 25.0, VmaxMs = 2.48 },
                new VelocityLimit { DiametroMm = 32.0, VmaxMs = 2.85 },
                new VelocityLimit { DiametroMm = 40.0, VmaxMs = 3.00 },
            };
        }

        /// <summary>
        /// Vmax: se toma el valor del mayor diámetro de la tabla que no supera el diámetro dado,
        /// o el menor valor definido.
        /// </summary>
        public static double VelocidadMaxima(double diametroMm, IList<VelocityLimit>? tabla)
        {
            // Sorting into a new list means a caller's table may come in any order and is never
            // reordered itself. A null table falls back to the built-in one.
            List<VelocityLimit> t = (tabla ?? PipeSizeTable()).OrderBy(x => x.DiametroMm).ToList();
            // An empty table yields 0.0 rather than an exception.
            if (t.Count == 0) return 0.0;
            // Starting from the smallest row's value gives diameters below every row a limit too.
            // For example, 12 mm still gets 1.9 m/s.
            double vmax = t[0].VmaxMs;
            foreach (VelocityLimit item in t)
            {
                // Rows are visited in ascending order, so the last match is the largest listed
                // diameter not above the given one. The 1e-9 slack lets a computed 20.0 still
                // match its row. For example, 28 mm passes 15, 20 and 25 but not 32, so it gets
                // 2.48 m/s, and 50 mm gets 3.00.
                if (diametroMm >= item.DiametroMm - 1e-9)
                    vmax = item.VmaxMs;
            }
            return vmax;
        }

        // =====================================================================
        // 4.3. Unidades de gasto — RNE IS.010 Anexos 1 y 2
        // =====================================================================
        public static List<FixtureLoad> PrivateFixtureFlows()
        {
            // Holds the demand units for private buildings, one row per fixture and supply type.
            // Total is the combined figure, and Fria and Caliente are the cold and hot shares
            // where given. Each pair of Aparato and Tipo appears once, so a match on those two keys
            // finds a single row.
            return new List<FixtureLoad>
            {
                new FixtureLoad { Aparato = "Lavatorio", Tipo = "Total", Total = 1.5, Fria = 1.5, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Lavatorio", Tipo = "Frio", Total = 3.0, Fria = 3.0, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Lavatorio", Tipo = "A/F", Total = 6.0, Fria = 6.0, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Lavatorio", Tipo = "Caliente/Frio", Total = 3.0, Fria = 3.0, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Ducha", Tipo = "Unica", Total = 1.0, Fria = 0.75, Caliente = 0.75, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Inodoro", Tipo = "Unica", Total = 1.0, Fria = 0.75, Caliente = 0.75, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Urinario", Tipo = "Unica", Total = 3.0, Fria = 2.0, Caliente = 2.0, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Calentador", Tipo = "Unica", Total = 2.0, Fria = 1.5, Caliente = 1.5, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Tina", Tipo = "Unica", Total = 2.0, Fria = 1.5, Caliente = 1.5, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Fregadero", Tipo = "Frio", Total = 3.0, Fria = 3.0, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Fregadero", Tipo = "A/F", Total = 5.0, Fria = 5.0, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Fregadero", Tipo = "Caliente/Frio", Total = 2.5, Fria = 2.5, Fuente = FUENTE_UG_PRIVADO },
                new FixtureLoad { Aparato = "Fregadero", Tipo = "Lavadero", Total = 3.0, Fria = 3.0, Fuente = FUENTE_UG_PRIVADO },
            };
        }

        public static List<FixtureLoad> PublicFixtureFlows()
        {
            // Has the same shape as the private list but with the public-building figures. The
            // Clau-Sifon rows appear only here.
            return new List<FixtureLoad>
            {
                new FixtureLoad { Aparato = "Lavatorio", Tipo = "Total", Total = 2.5, Fria = 2.5, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Lavatorio", Tipo = "Frio", Total = 5.0, Fria = 5.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Lavatorio", Tipo = "A/F", Total = 8.0, Fria = 8.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Lavatorio", Tipo = "Caliente/Frio", Total = 4.0, Fria = 4.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Inodoro", Tipo = "Grifo", Total = 2.0, Fria = 1.5, Caliente = 1.5, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Inodoro", Tipo = "A/F", Total = 2.0, Fria = 1.5, Caliente = 1.5, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Urinario", Tipo = "A tanque", Total = 4.0, Fria = 3.0, Caliente = 3.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Urinario", Tipo = "Unica", Total = 3.0, Fria = 2.0, Caliente = 2.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Calentador", Tipo = "Unica", Total = 4.0, Fria = 3.0, Caliente = 3.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Tina", Tipo = "Unica", Total = 6.0, Fria = 3.0, Caliente = 3.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Fregadero", Tipo = "Frio", Total = 3.0, Fria = 3.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Fregadero", Tipo = "A/F", Total = 5.0, Fria = 5.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Fregadero", Tipo = "Caliente/Frio", Total = 2.5, Fria = 2.5, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Fregadero", Tipo = "Lavadero", Total = 3.0, Fria = 3.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Clau-Sifon", Tipo = "Jet", Total = 1.0, Fria = 1.0, Fuente = FUENTE_UG_PUBLICO },
                new FixtureLoad { Aparato = "Clau-Sifon", Tipo = "A/F", Total = 1.0, Fria = 1.0, Fuente = FUENTE_UG_PUBLICO },
            };
        }

        /// <summary>
        /// Any UsageKind value other than Publico gets the private table.
        /// </summary>
        public static List<FixtureLoad> FixtureFlowsFor(UsageKind tipo)
        {
            return tipo == UsageKind.Publico
                ? PublicFixtureFlows()
                : PrivateFixtureFlows();
        }

        // =====================================================================
        // 4.4. Curva de calibración Hunter — RNE IS.010 Anexo 3
        // =====================================================================
        public static List<TankValveState> PressureTableRows()
        {
            // Each row maps a count of demand units to a flow, for tank supply and for valve
            // supply. A null cell means the table gives no value: valve flow below 5 units, and
            // tank flow at 7 and 10 units. LookupPressureHead reports those cases as EnRevision
            // instead of filling them in.
            return new List<TankValveState>
            {
                new TankValveState { Unidades = 3, Tanque = 0.12, Valvula = null },
                new TankValveState { Unidades = 4, Tanque = 0.16, Valvula = null },
                new TankValveState { Unidades = 5, Tanque = 0.23, Valvula = 0.91 },
                new TankValveState { Unidades = 6, Tanque = 0.25, Valvula = 0.94 },
                new TankValveState { Unidades = 7, Tanque = null, Valvula = 0.97 },
                new TankValveState { Unidades = 8, Tanque = 0.29, Valvula = 1.00 },
                new TankValveState { Unidades = 9, Tanque = 0.32, Valvula = 1.03 },
                new TankValveState { Unidades = 10, Tanque = null, Valvula = 1.06 },
                new TankValveState { Unidades = 12, Tanque = 0.38, Valvula = 1.12 },
                new TankValveState { Unidades = 14, Tanque = 0.42, Valvula = 1.17 },
                new TankValveState { Unidades = 16, Tanque = 0.46, Valvula = 1.22 },
                new TankValveState { Unidades = 18, Tanque = 0.50, Valvula = 1.27 },
                new TankValveState { Unidades = 20, Tanque = 0.54, Valvula = 1.33 },
                new TankValveState { Unidades = 22, Tanque = 0.58, Valvula = 1.37 },
                new TankValveState { Unidades = 24, Tanque = 0.61, Valvula = 1.42 },
                new TankValveState { Unidades = 26, Tanque = 0.67, Valvula = 1.45 },
                new TankValveState { Unidades = 28, Tanque = 0.71, Valvula = 1.51 },
                new TankValveState { Unidades = 30, Tanque = 0.75, Valvula = 1.55 },
                new TankValveState { Unidades = 32, Tanque = 0.79, Valvula = 1.59 },
                new TankValveState { Unidades = 34, Tanque = 0.82, Valvula = 1.63 },
                new TankValveState { Unidades = 36, Tanque = 0.85, Valvula = 1.67 },
                new TankValveState { Unidades = 38, Tanque = 0.88, Valvula = 1.70 },
                new TankValveState { Unidades = 40, Tanque = 0.91, Valvula = 1.74 },
                new TankValveState { Unidades = 42, Tanque = 0.95, Valvula = 1.78 },
                new TankValveState { Unidades = 44, Tanque = 1.00, Valvula = 1.82 },
                new TankValveState { Unidades = 46, Tanque = 1.03, Valvula = 1.84 },
                new TankValveState { Unidades = 48, Tanque = 1.09, Valvula = 1.92 },
                new TankValveState { Unidades = 50, Tanque = 1.13, Valvula = 1.97 },
                new TankValveState { Unidades = 55, Tanque = 1.19, Valvula = 2.04 },
                new TankValveState { Unidades = 60, Tanque = 1.25, Valvula = 2.11 },
                new TankValveState { Unidades = 65, Tanque = 1.31, Valvula = 2.17 },
                new TankValveState { Unidades = 70, Tanque = 1.36, Valvula = 2.23 },
                new TankValveState { Unidades = 75, Tanque = 1.41, Valvula = 2.29 },
                new TankValveState { Unidades = 80, Tanque = 1.45, Valvula = 2.35 },
                new TankValveState { Unidades = 85, Tanque = 1.50, Valvula = 2.40 },
                new TankValveState { Unidades = 90, Tanque = 1.56, Valvula = 2.45 },
                new TankValveState { Unidades = 95, Tanque = 1.62, Valvula = 2.50 },
                new TankValveState { Unidades = 100, Tanque = 1.67, Valvula = 2.55 },
                new TankValveState { Unidades = 110, Tanque = 1.75, Valvula = 2.60 },
            };
        }

        /// <summary>
        /// Holds the outcome of LookupPressureHead. Ls is null exactly when FueraDeTabla or
        /// EnRevision is set. Interpolado is set only when Ls came from between two rows, and an
        /// exact hit with a value sets no flag.
        /// </summary>
        public sealed class LookupResult
        {
            public double? Ls { get; set; }
            public bool EnRevision { get; set; }
            public bool FueraDeTabla { get; set; }
            public bool Interpolado { get; set; }
        }

        /// <summary>
        /// Reads the flow for a total of demand units from the column chosen by tipo. An exact
        /// row's cell is returned unchanged; otherwise the method interpolates linearly between the
        /// two neighbouring rows.
        /// </summary>
        public static LookupResult LookupPressureHead(double unidades, SupplyKind tipo, IList<TankValveState>? tabla)
        {
            SupplyKind Tipo = tipo;
            double Unidades = unidades;
            var r = new LookupResult();

            // The table is sorted into a new list, so a caller's table is left as given. A null
            // table falls back to PressureTableRows.
            List<TankValveState> t = (tabla ?? PressureTableRows()).OrderBy(x => x.Unidades).ToList();
            if (t.Count == 0) { r.FueraDeTabla = true; return r; }
            // Totals beyond the sorted first and last rows are not extrapolated. With the built-in
            // table, 2 or 120 units return FueraDeTabla with no flow.
            if (Unidades < t[0].Unidades - 1e-9 || Unidades > t[t.Count - 1].Unidades + 1e-9)
            {
                r.FueraDeTabla = true;
                return r;
            }

            // A total within 1e-9 of a row counts as that row, so totals computed as sums of
            // fractional units still hit exact cells.
            TankValveState? exacta = t.FirstOrDefault(x => Math.Abs(x.Unidades - Unidades) < 1e-9);
            if (exacta != null)
            {
                // Only the requested column matters for an exact hit. For example, 7 units by
                // valve gives 0.97, but 7 units by tank gives null with EnRevision.
                r.Ls = Tipo == SupplyKind.Valvula ? exacta.Valvula : exacta.Tanque;
                if (!r.Ls.HasValue) r.EnRevision = true;
                return r;
            }

            TankValveState? inferior = null;
            TankValveState? superior = null;
            // After the loop, inferior is the last row at or below the total and superior is the
            // first row at or above it. Exact hits have already returned, so the two rows differ
            // and the divisor in frac is not zero.
            foreach (TankValveState item in t)
            {
                if (item.Unidades <= Unidades) inferior = item;
                if (item.Unidades >= Unidades && superior == null) superior = item;
            }
            if (inferior == null || superior == null) { r.FueraDeTabla = true; return r; }

            double? yb = Tipo == SupplyKind.Valvula ? inferior.Valvula : inferior.Tanque;
            double? ya = Tipo == SupplyKind.Valvula ? superior.Valvula : superior.Tanque;
            // A blank neighbour stops interpolation. For example, 6.5 units by tank lies between 6
            // and 7, so it is EnRevision even though row 6 has a value.
            if (!yb.HasValue || !ya.HasValue) { r.EnRevision = true; return r; }

            // For example, 13 units by tank lies between 12 (0.38) and 14 (0.42). That gives frac
            // 0.5 and a flow of 0.38 + 0.5 × 0.04 = 0.40.
            double frac = (Unidades - inferior.Unidades) / (superior.Unidades - inferior.Unidades);
            r.Ls = yb.Value + frac * (ya.Value - yb.Value);
            r.Interpolado = true;
            return r;
        }

        // =====================================================================
        // 4.7. Velocidad y fricción
        // =====================================================================
        public static double FlowVelocity(double caudalLps, double diametroInteriorMm)
        {
            // A zero or negative diameter returns 0 instead of dividing.
            if (diametroInteriorMm <= EPS) return 0.0;
            // Converts the diameter from mm to m and takes the circular area πd²/4. The flow is
            // then converted from L/s to m³/s, so the result is in m/s. For example, 0.5 L/s in 20
            // mm gives an area of 0.000314 m² and about 1.59 m/s.
            double a = Math.PI * Math.Pow(diametroInteriorMm / 1000.0, 2.0) / 4.0;
            // This second guard catches tiny diameters that pass the first check but whose squared
            // area still falls under EPS.
            if (a <= EPS) return 0.0;
            return (caudalLps / 1000.0) / a;
        }

        public static double? HeadLoss(double largoM, double caudalLps, double diametroMm, double? c)
        {
            // A missing or non-positive coefficient returns null, meaning the loss cannot be
            // computed. A zero diameter, length or flow returns 0.0 instead.
            if (!c.HasValue || c.Value <= EPS) return null;
            if (diametroMm <= EPS || largoM <= 0.0) return 0.0;
            if (caudalLps <= EPS) return 0.0;
            double q = caudalLps / 1000.0;
            double d = diametroMm / 1000.0;
            // Uses the SI Hazen-Williams form: loss in metres equals 10.674 L Q^1.852 / (C^1.852
            // D^4.871), with Q in m³/s and D in m. For example, 10 m at 0.5 L/s in 20 mm with C
            // 150 gives about 1.45 m.
            return (10.674 * largoM * Math.Pow(q, 1.852)) / (Math.Pow(c.Value, 1.852) * Math.Pow(d, 4.871));
        }
    }
}
