/*
 * Chooses E.020 loads from text. SobrecargaDeAmbiente maps a room name to a live load through the
 * keyword table, and SobrecargaDeLosa takes the largest load among a slab's rooms (or the roof
 * value) in kN/m². PesoUnitarioTabique and CargaTabique turn a partition type and size into a line
 * load. TramoSobreViga finds which fraction of a beam lies under a partition, so that load can be
 * placed. Names are compared in lowercase with accents removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Evvilin.Bridge
{
    /// <summary>
    /// Un terreno lleva dos cargas en el modelo ETABS: las MUERTAS (patr&oacute;n <c>CM</c>) y las
    /// VIVAS (<c>CV</c>). Lo que va en cada una depende del tipo de estructura, y la norma que
    /// aplica es el <b>E.020 CARGAS</b> del RNE.
    ///
    /// Esta clase es <b>pura</b>: nada de COM, solo reglas. Decide cu&aacute;nta sobrecarga lleva
    /// cada losa y cu&aacute;nto pesa un tabique — el mismo cuidado que con
    /// <c>PisosCsi</c> y <c>ApoyosDiafragmas</c>.
    /// </summary>
    public static class CargasE020
    {
        /// <summary>Patr&oacute;n de cargas muertas del modelo.</summary>
        public const string PatronMuerta = "CM";

        /// <summary>Patr&oacute;n de cargas vivas del modelo.</summary>
        public const string PatronViva = "CV";

        /// <summary>Factor de kgf/m2 a kN/m2 (0,00980665).</summary>
        public const double KgfM2AKPa = 0.00980665;

        /// <summary>Tabla 1, carga m&iacute;nima del piso terminado (kgf/m2).</summary>
        public const double PisoTerminadoKgfM2 = 100;

        /// <summary>Tabla 1: cubiertas (inaccesibles) y azoteas.</summary>
        public const double AzoteaKgfM2 = 100;

        /// <summary>Tabla 1: viviendas — categor&iacute;a por defecto cuando el ambiente no dice
        /// otra cosa.</summary>
        public const double ViviendaKgfM2 = 200;

        /// <summary>Tabla 1 del E.020 (kgf/m2) por palabras del nombre del ambiente.
        /// Manda la PRIMERA fila en coincidir (<see cref="SobrecargaDeAmbiente"/>):
        /// as&iacute; "SALA DE USOS MULTIPLES" es lugar de asamblea y no vivienda (sala).</summary>
        private static readonly (string[] Palabras, double Kgf, string Norma)[] Tabla =
        {
            (new[] { "deposit", "almacen", "almacén", "archivo", "storage", "bodega" }, 500, "Almacenaje / archivo"),
            (new[] { "tienda", "comercio", "local comercial", "shop", "retail", "venta" }, 500, "Tiendas"),
            (new[] { "corredor", "pasadizo", "pasillo", "hall", "escalera", "circulac", "corridor", "stair", "lobby" }, 400, "Corredores y escaleras"),
            (new[] { "gimnasio", "gym", "baile" }, 400, "Gimnasio"),
            (new[] { "restaurante", "comedor público", "cafeteria", "cafetería" }, 400, "Restaurante"),
            (new[] { "auditorio", "teatro", "cine", "sala de usos multiples", "usos múltiples" }, 400, "Lugares de asamblea"),
            (new[] { "biblioteca", "lectura", "laboratorio", "lab", "quirofano", "quirófano" }, 300, "Bibliotecas / laboratorios"),
            (new[] { "estacionamiento", "garaje", "garage", "cochera", "parking" }, 250, "Estacionamiento"),
            (new[] { "oficina", "office", "despacho", "aula", "clase", "classroom" }, 250, "Oficinas / aulas"),
            (new[] { "dormitorio", "habitac", "sala", "comedor", "cocina", "baño", "bano", "estar", "vivienda", "departamento", "bedroom", "living", "kitchen", "bath", "estudio", "lavander" }, 200, "Vivienda"),
            (new[] { "azotea", "techo", "roof" }, 100, "Azotea"),
        };

        /// <summary>Sobrecarga (E.020 Tabla 1, kgf/m2) que le toca a un ambiente por su nombre, con la
        /// categor&iacute;a de la norma que la motiv&oacute; para el reporte. Un ambiente sin nombre o de
        /// categor&iacute;a no reconocida lleva el valor de vivienda.</summary>
        public static (double Kgf, string Norma) SobrecargaDeAmbiente(string? nombre)
        {
            // Matching is by substring. Example: "Pasillo del Almacén" becomes "pasillo del
            // almacen" and hits the storage row first (500), even though "pasillo" sits in a later
            // row.
            string s = SinTildes(nombre);
            foreach (var (Palabras, Kgf, Norma) in Tabla)
                if (Palabras.Any(c => s.Contains(SinTildes(c))))
                    return (Kgf, Norma);
            // No row matched, which includes null or empty names, so the vivienda load of 200
            // kgf/m² applies.
            return (ViviendaKgfM2, "Vivienda (por defecto)");
        }

        /// <summary>Min&uacute;sculas y sin tildes: los nombres no siempre las
        /// traen ("Almacén"/"Almacen", "Usos Múltiples"/"Usos Multiples").</summary>
        private static string SinTildes(string? texto)
        {
            // FormD splits an accented letter into its base letter plus a combining mark, and the
            // marks are dropped, so "baño" becomes "bano" and "Almacén" becomes "almacen".
            var quitada = (texto ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(quitada.Length);
            foreach (char c in quitada)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Sobrecarga (kN/m&sup2;) de una losa: la azotea lleva la de azoteas; un piso, la
        /// mayor de las que tocan a sus ambientes, o la de vivienda si no hay ninguno.</summary>
        /// <returns>La sobrecarga propia del espacio y un rotulo para el informe.</returns>
        public static (double Kgf, string Norma) SobrecargaDeLosa(IEnumerable<string> ambientes, bool esAzotea)
        {
            // A roof ignores its rooms: 100 × 0.00980665 = 0.980665 kN/m².
            if (esAzotea) return (AzoteaKgfM2 * KgfM2AKPa, "Azotea");
            // Null rooms count as none.
            var mayor = (ambientes ?? Enumerable.Empty<string>())
                .Select(SobrecargaDeAmbiente).ToList();
            if (mayor.Count == 0) return (ViviendaKgfM2 * KgfM2AKPa, "Vivienda (sin ambientes)");
            // The largest kgf/m² wins; OrderByDescending is stable, so on a tie the first room's
            // label is kept. Example: dormitorio (200) and pasillo (400) give 400 × 0.00980665 =
            // 3.92266 kN/m², labelled Corredores y escaleras. The first returned item is in kN/m².
            var settled = mayor.OrderByDescending(u => u.Kgf).First();
            return (settled.Kgf * KgfM2AKPa, settled.Norma);
        }

        /// <summary>Peso espec&iacute;fico de un tabique en kN/m&sup3; seg&uacute;n su tipo:
        /// ladrillo hueco 1350 kgf/m&sup3;, concreto 2400 kgf/m&sup3; y s&oacute;lido (por defecto)
        /// 1800 kgf/m&sup3;.</summary>
        /// <returns>0 para los tableros ligeros (drywall, superboard, yeso).</returns>
        public static double PesoUnitarioTabique(string? tipo)
        {
            string t = (tipo ?? string.Empty).ToLowerInvariant();
            // Checks run in this order, so a type that names both a light board and a heavier
            // material returns 0.
            if (t.Contains("drywall") || t.Contains("superboard") || t.Contains("yeso") || t.Contains("gypsum"))
                return 0;
            if (t.Contains("pandereta") || t.Contains("hueco") || t.Contains("hollow") || t.Contains("bloqueta"))
                return 1350 * KgfM2AKPa;
            if (t.Contains("concreto") || t.Contains("concrete"))
                return 2400 * KgfM2AKPa;
            // 1800 gives ≈ 17.652 kN/m³, and concrete at 2400 gives ≈ 23.536.
            return 1800 * KgfM2AKPa;      // solido, por defecto
        }

        /// <summary>Carga lineal del tabique sobre la viga sustentadora: peso espec&iacute;fico × espesor ×
        /// altura (kN/m&sup3; × m × m = kN/m).</summary>
        public static double CargaTabique(string? tipo, double espesorM, double alturaM)
        {
            // A non-positive thickness or height means no partition load.
            if (espesorM <= 0 || alturaM <= 0) return 0;
            double d = PesoUnitarioTabique(tipo);
            // Example: a solid wall 0.15 m thick and 2.5 m high gives 17.65197 × 0.15 × 2.5 ≈
            // 6.619 kN/m. A 2.5 m drywall gives 0.5 × 2.5 = 1.25 kN/m whatever its thickness.
            return d > 0 ? d * espesorM * alturaM : 0.5 * alturaM; // tableros ligeros: 0.5 kN/m2 por la altura
        }

        /// <summary>Tramo de la viga (fracciones t1..t2 de su eje) que queda bajo un tabique casi
        /// paralelo a ella y cuyo centro cae a no m&aacute;s de <paramref name="distanciaMaxM"/> del eje;
        /// <c>null</c> si no hay tal tramo o mide menos de 10 cm.</summary>
        public static (double Desde, double Hasta)? TramoSobreViga(
            double vx1, double vy1, double vx2, double vy2,
            double tx1, double ty1, double tx2, double ty2,
            double distanciaMaxM, double angMaxGrados = 10)
        {
            double vx = vx2 - vx1, vy = vy2 - vy1;
            double l2 = vx * vx + vy * vy;
            // A beam whose squared plan length is below 1e-9 has no usable direction.
            if (l2 < 1e-9) return null;
            double l = Math.Sqrt(l2), ux = vx / l, uy = vy / l;
            // Perpendicular distance from a plan point to the infinite line through the beam, from
            // the cross product with the unit direction.
            double Dist(double px, double py) => Math.Abs((px - vx1) * uy - (py - vy1) * ux);

            // Solo cuenta un tabique casi paralelo a la viga y con su centro cerca del eje.
            double tx = tx2 - tx1, ty = ty2 - ty1, tl = Math.Sqrt(tx * tx + ty * ty);
            // A wall of zero plan length is ignored.
            if (tl < 1e-6) return null;
            // The absolute cosine accepts walls drawn in either direction. At 10° the cosine must
            // be at least about 0.985.
            if (Math.Abs((tx * ux + ty * uy) / tl) < Math.Cos(angMaxGrados * Math.PI / 180)) return null;
            if (Dist((tx1 + tx2) / 2, (ty1 + ty2) / 2) > distanciaMaxM) return null;

            // Both wall ends are projected onto the beam as fractions of its length, then clipped
            // to 0..1. A wall lying wholly past one end gives t1 > t2, and the negative length
            // then fails the 10 cm test.
            double u1 = ((tx1 - vx1) * ux + (ty1 - vy1) * uy) / l;
            double u2 = ((tx2 - vx1) * ux + (ty2 - vy1) * uy) / l;
            double t1 = Math.Max(0, Math.Min(u1, u2)), t2 = Math.Min(1, Math.Max(u1, u2));
            // Example: beam (0,0)–(5,0), wall (1,0.1)–(3.5,0.1), limit 0.2 m. The centre is 0.1 m
            // from the axis and the fractions are 0.2 and 0.7, covering 2.5 m, so the result is
            // (0.2, 0.7).
            return (t2 - t1) * l < 0.10 ? ((double, double)?)null : (t1, t2); // menos de 10 cm: no cuenta
        }

        /// <summary>Kilonewtons por metro con el redondeo que se escribe al modelo.</summary>
        public static string Texto(double v)
            => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
