/*
 * Creates generic-model DirectShape elements from a piece's solids and tags each one with APP_ID
 * and a module|piece|host key. It then fills the shape's DRAW_ parameters with the module, piece,
 * role, section, host mark, axis, sorted box dimensions, volume, contact area, weight and count.
 * ParaAnfitrion has to run before Crear for each host, because Crear reads the host key, mark and
 * axis that it stores. Each successful Crear adds to running totals of contact area, weight, piece
 * count, per-piece units and created ids. Resumen turns these totals and the collected warnings
 * into report text, and Existentes finds earlier shapes by the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Models.EncofraMetal;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>
    /// Escribe las piezas metálicas como FORMA DIRECTA sólida (DirectShape) en la categoría
    /// Modelo genérico.
    /// </summary>
    public sealed class EscritorMetal
    {
        /// <summary>
        /// Marks every shape written here; Existentes returns only shapes whose ApplicationId
        /// matches this value exactly.
        /// </summary>
        public const string APP_ID = "EVVILIN_ENCOFRADO_METAL";
        private readonly Document _doc;
        private readonly ModuloMetal _modulo;
        private readonly ElementId _categoria = new(BuiltInCategory.OST_GenericModel);
        /// <summary>
        /// Physical units per piece kind, built from each Crear's cantidad (at least 1) and listed
        /// by Resumen from most to fewest.
        /// </summary>
        private readonly Dictionary<PiezaMetal, int> _unidades = new();
        /// <summary>
        /// Ids of the shapes this instance created, stored as long values.
        /// </summary>
        private readonly HashSet<long> _propios = new();
        public double AreaContactoM2 { get; private set; }
        public double PesoKg { get; private set; }
        public int Piezas { get; private set; }
        public IReadOnlyCollection<long> Propios => _propios;

        public EscritorMetal(Document doc, ModuloMetal modulo)
        {
            _doc = doc;
            _modulo = modulo;
        }

        /// <summary>
        /// Host key used as the last segment of ApplicationDataId; it stays "0" until ParaAnfitrion
        /// sets it.
        /// </summary>
        private string _host = "0";
        private string _marca = string.Empty, _eje = string.Empty;

        /// <summary>
        /// Fija el anfitrión actual — el que va después del último <c>|</c> en
        /// <c>ApplicationDataId</c>.
        /// </summary>
        public void ParaAnfitrion(LinkedElementContext ctx)
        {
            _host = ctx.ClaveAnfitrion;
            // La ubicación es leída UNA sola vez por anfitrión, no por elemento.
            _marca = Seguro(() => EncofradoUbicacion.MarcaDe(ctx.Element));
            _eje = Seguro(() => EncofradoUbicacion.EjeDe(_doc, ctx.Element));
        }

        /// <summary>
        /// Runs a lookup and turns a null result into an empty string; any exception is logged and
        /// also gives an empty string, so a failing location read does not stop the host.
        /// </summary>
        private static string Seguro(Func<string> f)
        {
            try { return f() ?? string.Empty; }
            catch (Exception ex) { ErrorLogger.LogException("EncofraMetal", "EscritorMetal.ParaAnfitrion", ex); return string.Empty; }
        }

        private readonly List<string> _avisos = new();
        /// <summary>
        /// Adds only non-blank warnings and ignores exact duplicates, keeping first-seen order;
        /// Resumen appends them at the end.
        /// </summary>
        public void Avisar(string texto) { if (!string.IsNullOrWhiteSpace(texto) && !_avisos.Contains(texto)) _avisos.Add(texto); }

        /// <param name="cantidad">
        /// Piezas físicas REALES que representa este sólido. Por defecto 1.
        /// </param>
        public DirectShape Crear(IList<Solid> solidos, PiezaMetal pieza, string medida, string rol,
            double areaContactoM2 = 0.0, double pesoKg = -1.0, int cantidad = 1, double densidadKgM3 = 7850.0)
        {
            // Null solids and solids of 1e-12 cubic feet or less are dropped; if none remain, no
            // element is created and null is returned.
            var sols = solidos.Where(s => s != null && s.Volume > 1e-12).Cast<GeometryObject>().ToList();
            if (sols.Count == 0) return null;
            DirectShape ds = null;
            // A failure while creating or setting up the shape logs a warning and returns null
            // before any total changes, so the summary counts only shapes that reached this point.
            try
            {
                ds = DirectShape.CreateElement(_doc, _categoria);
                ds.SetShape(sols);
                ds.SetName((Nombre(pieza) + " " + medida).Trim());
                ds.ApplicationId = APP_ID;
                // El anfitrión va al final de la clave: si la clave fuera sólo módulo y pieza,
                // dos anfitriones distintos chocaban en la misma clave y uno borraba al otro.
                ds.ApplicationDataId = CatalogoMetal.ClaveModulo(_modulo) + "|" + CatalogoMetal.Clave(pieza) + "|" + _host;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log("EscritorMetal", $"No se pudo crear {pieza}: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                try { if (ds != null && ds.IsValidObject) _doc.Delete(ds.Id); }
                catch (Exception ex2) { ErrorLogger.LogException("EncofraMetal", "EscritorMetal.Crear", ex2); }
                return null;
            }

            // The volume sums every non-null solid, including the tiny ones that were left out of
            // the shape.
            double vol = solidos.Where(s => s != null).Sum(s => s.Volume);
            // Pies cúbicos (unidades internas) → m³, para el peso por densidad.
            double volPie3 = vol * 0.0283168465920000234;
            // A non-negative pesoKg is used as given; the default -1 means the weight is volume in
            // m³ times densidadKgM3, e.g. 0.01 m³ × 7850 = 78.5 kg.
            double peso = pesoKg >= 0 ? pesoKg : volPie3 * densidadKgM3;
            // El área de contacto nace solo en las piezas que tocan el anfitrión. El peso y
            // el conteo no: la pieza está físicamente ahí aunque no apoye nada.
            double areaPie2 = CatalogoMetal.EsDeContacto(pieza)
                ? System.Math.Max(0.0, areaContactoM2) : 0.0;

            var bb = ds.get_BoundingBox(null);
            // The three box extents are sorted ascending, so the smallest becomes thickness, the
            // middle height and the largest length whatever the orientation; e.g. extents 3, 0.1,
            // 0.5 give 0.1, 0.5, 3. With no box, all three are 0.
            var dims = bb != null ? new[] { bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z }.OrderBy(x => x).ToArray() : new double[3];

            Asignar(ds, "DRAW_ELEMENTO", CatalogoMetal.ClaveModulo(_modulo));
            Asignar(ds, "DRAW_TIPO", CatalogoMetal.Clave(pieza));
            Asignar(ds, "DRAW_SUBTIPO", rol);
            Asignar(ds, "DRAW_SECCION", medida);
            Asignar(ds, "DRAW_ANFITRION", _marca);
            Asignar(ds, "DRAW_EJE", _eje);
            Asignar(ds, "DRAW_ESPESOR", dims[0]);
            Asignar(ds, "DRAW_ALTURA", dims[1]);
            Asignar(ds, "DRAW_LONGITUD", dims[2]);
            Asignar(ds, "DRAW_VOLUMEN", vol);
            // Dividing by 0.09290304 (0.3048 squared) turns square metres into square feet for the
            // parameter.
            Asignar(ds, "DRAW_AREA_CONTACTO", areaPie2 / 0.09290304);
            Asignar(ds, "DRAW_PESO", Math.Round(peso, 2));
            // Conteo físico de las piezas que representa el sólido.
            Asignar(ds, "DRAW_CANTIDAD", (double)Math.Max(1, cantidad));

            // Totals change only after the shape and its parameters have been written.
            _unidades[pieza] = (_unidades.TryGetValue(pieza, out int u) ? u : 0) + Math.Max(1, cantidad);
            _propios.Add(ModelExtensions.ElementIdToLong(ds.Id));
            AreaContactoM2 += areaPie2;
            PesoKg += peso;
            Piezas++;
            return ds;
        }

        /// <summary>
        /// Sets a parameter by name only if it exists and is writable. Strings go only to text
        /// parameters. Doubles go to numeric parameters, rounded for integers (2.6 becomes 3), or
        /// to text with up to three decimals in invariant culture (1.5 becomes "1.5"). Other
        /// combinations are skipped, and errors are logged, not thrown.
        /// </summary>
        private static void Asignar(Element e, string nombre, object valor)
        {
            try
            {
                var p = e.LookupParameter(nombre);
                if (p is null || p.IsReadOnly) return;
                switch (valor)
                {
                    case string s when p.StorageType == StorageType.String: p.Set(s); break;
                    case double d when p.StorageType == StorageType.Double: p.Set(d); break;
                    case double d when p.StorageType == StorageType.Integer: p.Set((int)Math.Round(d)); break;
                    case double d when p.StorageType == StorageType.String: p.Set(d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); break;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraMetal", "EscritorMetal.Asignar " + nombre, ex); }
        }

        /// <summary>
        /// Uses the localized piece name, but falls back to the enum name when the returned text
        /// starts with "[" or with the key prefix.
        /// </summary>
        public static string Nombre(PiezaMetal p)
        {
            var t = Localization.Lang.Get("EncofraMetal_Pieza_" + p);
            return t.StartsWith("[", StringComparison.Ordinal) || t.StartsWith("EncofraMetal_", StringComparison.Ordinal) ? p.ToString() : t;
        }

        /// <summary>
        /// Returns every shape tagged with APP_ID. It can narrow the result to keys that start with
        /// the module key plus a bar, and to keys whose text after the last bar is in hosts. A key
        /// with no bar never matches a host set.
        /// </summary>
        public static List<DirectShape> Existentes(Document doc, ModuloMetal? modulo = null, ISet<string> hosts = null)
        {
            var prefijo = modulo.HasValue ? CatalogoMetal.ClaveModulo(modulo.Value) + "|" : null;
            return new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(ds => string.Equals(ds.ApplicationId, APP_ID, StringComparison.Ordinal))
                .Where(ds =>
                {
                    var clave = ds.ApplicationDataId ?? string.Empty;
                    if (prefijo != null && !clave.StartsWith(prefijo, StringComparison.Ordinal)) return false;
                    if (hosts is null) return true;
                    // La última parte de la clave es el anfitrión.
                    var i = clave.LastIndexOf('|');
                    return i >= 0 && hosts.Contains(clave.Substring(i + 1));
                })
                .ToList();
        }

        /// <summary>
        /// Builds the report as processed and total counts, then area and weight in the current
        /// culture, then the replaced count only when it is positive. After a blank line come the
        /// per-piece units, and each warning follows its own blank line; trailing whitespace is
        /// trimmed.
        /// </summary>
        public string Resumen(int procesados, int total, int reemplazadas)
        {
            var cultura = System.Globalization.CultureInfo.CurrentCulture;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(string.Format(cultura,
                Localization.Lang.Get("EncofraMetal_ResumenElementos"), procesados, total));
            sb.AppendLine(string.Format(cultura,
                Localization.Lang.Get("EncofraMetal_ResumenArea"), AreaContactoM2));
            sb.AppendLine(string.Format(cultura,
                Localization.Lang.Get("EncofraMetal_ResumenPeso"), PesoKg));
            if (reemplazadas > 0)
                sb.AppendLine(string.Format(cultura,
                    Localization.Lang.Get("EncofraMetal_ResumenReemplazadas"), reemplazadas));
            sb.AppendLine();
            foreach (var kv in _unidades.OrderByDescending(k => k.Value))
                sb.AppendLine($"{Nombre(kv.Key)}: {kv.Value}");

            foreach (var av in _avisos) { sb.AppendLine(); sb.Append(av); }
            return sb.ToString().TrimEnd();
        }
    }
}
