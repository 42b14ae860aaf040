/*
 * Writes quantity results onto model elements inside one Revit transaction, driven by the
 * categories and filter conditions of the current query. Sellar first reads from the query's
 * equality conditions which origins and which DRAW_ELEMENTO values are wanted. It stamps
 * TELVIVIO_ORIGEN on every recognised candidate and measures only those whose origin is wanted. It
 * then stamps rebar weight, formwork pieces and stair volumes when those were asked for.
 * SellarPartidas stamps the budget item (TELVIVIO_PARTIDA) on a discipline's elements. The write
 * helpers only change a parameter that exists, is writable, has a fitting storage type and holds a
 * different value, so their bool result counts real changes. Any exception rolls everything back
 * and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>Resultados del sellado.</summary>
    public sealed class ResultadoSellado
    {
        /// <summary>
        /// Counts candidates for which OrigenEvvilin.Detectar returned an origin, whether or not
        /// anything was written.
        /// </summary>
        public int Reconocidos { get; set; }

        /// <summary>
        /// Keys use ordinal comparison, so origins that differ only by case are counted separately.
        /// </summary>
        public Dictionary<string, int> PorOrigen { get; } =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Counts recognised elements on which at least one parameter actually changed; each
        /// element counts once.
        /// </summary>
        public int Escritos { get; set; }

        /// <summary>Barras de armadura con peso escrito.</summary>
        public int Barras { get; set; }

        /// <summary>Escaleras con volumen geometrico escrito.</summary>
        public int Escaleras { get; set; }

        /// <summary>Piezas de encofrado con pies tablares o kilos.</summary>
        public int PiezasEncofrado { get; set; }
    }

    /// <summary>
    /// Sellado de las metricas de complementos con su origen.
    ///
    /// - Los elementos reconocidos por su origen reciben TELVIVIO_ORIGEN y, si las
    ///   filas de la consulta piden ese origen, su medida. Los aligerantes
    ///   reciben ademas las constantes de identificacion que les falten.
    ///
    /// - Barras de armadura (TELVIVIO_PESO), escaleras (TELVIVIO_VOLUMEN desde el
    ///   solido geometrico) y piezas de encofrado (TELVIVIO_PIE_TABLAR y
    ///   TELVIVIO_PESO) se sellan cuando su categoria o elemento esta pedido.
    /// </summary>
    public static class SelladoMetrado
    {
        /// <summary>
        /// Si el proyecto tiene modelos genericos reconocidos como aligerantes.
        /// </summary>
        public static bool HayAligerantesDeUsuario(Document doc)
        {
            // Scans generic-model family instances and stops at the first one detected as
            // "ALIGERANTE".
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .OfClass(typeof(FamilyInstance))
                .Any(e => OrigenEvvilin.Detectar(e) == "ALIGERANTE");
        }

        public static ResultadoSellado Sellar(
            Document doc,
            IEnumerable<CategoriaConfig> seleccionadas,
            ILogService log)
        {
            var resultado = new ResultadoSellado();
            // A null selection becomes an empty list, so no origin, element, rebar or stair is
            // requested and only origin stamping and aligerante constants run.
            var cats = seleccionadas?.ToList() ?? new List<CategoriaConfig>();
            var origenesPedidos = OrigenesPedidos(cats);
            var elementosPedidos = ValoresPedidos(cats, "DRAW_ELEMENTO");
            // Compared against the integer value of the BuiltInCategory, since CategoriaConfig
            // stores it as a number.
            bool pedirBarras = cats.Any(c => c.BuiltInCategoryId
                == (int)BuiltInCategory.OST_Rebar);
            bool pedirEscaleras = cats.Any(c => c.BuiltInCategoryId
                == (int)BuiltInCategory.OST_Stairs);

            // All writes share one transaction, so the sealing is applied completely or not at
            // all.
            using (var trans = new Transaction(doc,
                "EVVILIN — Sellar metrado de los complementos"))
            {
                trans.Start();
                try
                {
                    foreach (var e in Candidatos(doc))
                    {
                        // Elements with no detected origin are skipped entirely and are not
                        // counted.
                        if (OrigenEvvilin.Detectar(e) is not { } origen) continue;
                        resultado.Reconocidos++;
                        // Example: two elements detected as "ALIGERANTE" leave
                        // PorOrigen["ALIGERANTE"] = 2.
                        resultado.PorOrigen[origen] = resultado.PorOrigen
                            .TryGetValue(origen, out int n) ? n + 1 : 1;

                        // El origen siempre se escribe; las constantes de
                        // identificacion de la pieza solo cuando estan
                        // vacias.
                        bool cambio = Texto(e, "TELVIVIO_ORIGEN", origen);
                        if (origen == "ALIGERANTE")
                        {
                            cambio |= TextoSiVacio(e, "LAD_ELEMENTO", "ALIGERANTE");
                            // The type text is the family name, " : ", then the type name; it is
                            // skipped when the instance has no symbol.
                            if (e is FamilyInstance fi && fi.Symbol is not null)
                                cambio |= TextoSiVacio(e, "LAD_TIPO",
                                    fi.Symbol.FamilyName + " : " + fi.Symbol.Name);
                        }

                        // Medir runs only for origins the query asks for, and a null measurement
                        // writes nothing. The |= operator on bool does not short-circuit, so every
                        // parameter is still attempted after an earlier one changed.
                        if (origenesPedidos.Contains(origen)
                            && OrigenEvvilin.Medir(e, origen) is { } m)
                        {
                            cambio |= Texto(e, "TELVIVIO_DESCRIPCION", m.Descripcion);
                            cambio |= Entero(e, "TELVIVIO_CANTIDAD", m.Piezas);
                            cambio |= Real(e, "TELVIVIO_LONGITUD", m.LongitudPies);
                            cambio |= Real(e, "TELVIVIO_AREA", m.AreaPies2);
                            cambio |= Real(e, "TELVIVIO_VOLUMEN", m.VolumenPies3);
                            cambio |= Real(e, "TELVIVIO_PESO", m.PesoKg);
                        }
                        if (cambio) resultado.Escritos++;
                    }

                    // Peso de las barras: con la categoria seleccionada se
                    // sella cada barra de armadura.
                    if (pedirBarras)
                    {
                        foreach (var barra in FilteredCollectorHelper.GetElements(
                            doc, BuiltInCategory.OST_Rebar))
                        {
                            // Barras counts only rebars whose weight actually changed; Real skips
                            // a null, NaN or infinite weight.
                            if (Real(barra, "TELVIVIO_PESO",
                                OrigenEvvilin.PesoBarra(barra))) resultado.Barras++;
                        }
                    }

                    // Piezas de encofrado: pie tablar y kilos de cada pieza
                    // cuyo DRAW_ELEMENTO pide la consulta. Lo que queda nulo
                    // no se escribe.
                    if (elementosPedidos.Count > 0)
                    {
                        // This pass is separate from Candidatos. It matches DirectShapes by their
                        // DRAW_ELEMENTO value with ordinal, case-sensitive comparison.
                        foreach (var e in new FilteredElementCollector(doc)
                            .OfClass(typeof(DirectShape)).WhereElementIsNotElementType())
                        {
                            var elemento = e.LookupParameter("DRAW_ELEMENTO")?.AsString();
                            // A piece without the parameter, or with a value the query did not ask
                            // for, is skipped.
                            if (elemento is null || !elementosPedidos.Contains(elemento)) continue;
                            if (!FilteredCollectorHelper.EsCuantificable(e)) continue;
                            var (pieTablar, kilos) = OrigenEvvilin.MaterialDePieza(e);
                            // Both writes are attempted, so a piece with only kilos still gets its
                            // weight and still counts.
                            bool cambio = Real(e, "TELVIVIO_PIE_TABLAR", pieTablar);
                            cambio |= Real(e, "TELVIVIO_PESO", kilos);
                            if (cambio) resultado.PiezasEncofrado++;
                        }
                    }

                    // Escalera: volumen del solido geometrico, en toda
                    // escalera con la categoria seleccionada.
                    if (pedirEscaleras)
                    {
                        foreach (var e in FilteredCollectorHelper.GetElements(
                            doc, BuiltInCategory.OST_Stairs))
                        {
                            if (Real(e, "TELVIVIO_VOLUMEN",
                                OrigenEvvilin.VolumenGeometrico(e)))
                                resultado.Escaleras++;
                        }
                    }

                    // Commit happens only after all four passes finish without an exception.
                    trans.Commit();
                }
                catch
                {
                    // The rollback leaves the model unchanged, and the rethrow passes the original
                    // exception to the caller.
                    if (trans.HasStarted()) trans.RollBack();
                    throw;
                }
            }

            // Logged only after a successful commit; when an exception occurs, nothing is logged
            // here.
            log?.Info($"Sellado de complementos: {resultado.Reconocidos} reconocidos " +
                      $"({string.Join(", ", resultado.PorOrigen.Select(kv => kv.Key + " " + kv.Value))}), " +
                      $"{resultado.Escritos} actualizados, {resultado.Barras} barras con peso, " +
                      $"{resultado.Escaleras} escaleras con volumen, " +
                      $"{resultado.PiezasEncofrado} piezas de encofrado con pies tablares o kilos.");
            return resultado;
        }

        /// <summary>
        /// Sella TELVIVIO_PARTIDA en los elementos de las categorias dadas (las de una
        /// disciplina que envia SelreTix): la partida de la categoria donde el parametro esta
        /// vacio y es escribible, sin pisar la que ya tenga, como al generar las tablas.
        /// Reconocidos cuenta los elementos que quedan con partida, PorOrigen los cuenta por
        /// partida y Escritos los que se sellan ahora.
        /// </summary>
        public static ResultadoSellado SellarPartidas(
            Document doc,
            IEnumerable<CategoriaConfig> categorias,
            ILogService log)
        {
            var resultado = new ResultadoSellado();
            using (var trans = new Transaction(doc, "EVVILIN — Sellar partidas MEP"))
            {
                trans.Start();
                try
                {
                    foreach (var cat in categorias ?? Enumerable.Empty<CategoriaConfig>())
                    {
                        var partida = PartidaResolver.Resolver(cat).DisplayCompleto;
                        foreach (var e in FilteredCollectorHelper.GetElementsWithFilter(
                            doc, (BuiltInCategory)cat.BuiltInCategoryId, cat.FiltroRevit))
                        {
                            if (TextoSiVacio(e, "TELVIVIO_PARTIDA", partida)) resultado.Escritos++;
                            var sello = e.LookupParameter("TELVIVIO_PARTIDA")?.AsString();
                            if (string.IsNullOrEmpty(sello)) continue;
                            resultado.Reconocidos++;
                            resultado.PorOrigen[sello] = resultado.PorOrigen
                                .TryGetValue(sello, out int n) ? n + 1 : 1;
                        }
                    }
                    trans.Commit();
                }
                catch
                {
                    if (trans.HasStarted()) trans.RollBack();
                    throw;
                }
            }

            log?.Info($"Sellado de partidas: {resultado.Reconocidos} elementos con partida " +
                      $"({resultado.PorOrigen.Count} partidas), {resultado.Escritos} sellados ahora.");
            return resultado;
        }

        /// <summary>
        /// Elementos donde puede haber complementos: DirectShape y modelos
        /// genericos cuantificables.
        /// </summary>
        private static IEnumerable<Element> Candidatos(Document doc)
        {
            // A lazy iterator: the collectors run as the foreach in Sellar advances, inside the
            // open transaction. DirectShapes come first, then generic-model family instances, each
            // filtered by EsCuantificable.
            foreach (var e in new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape)).WhereElementIsNotElementType())
            {
                if (FilteredCollectorHelper.EsCuantificable(e)) yield return e;
            }
            foreach (var e in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .OfClass(typeof(FamilyInstance)))
            {
                if (FilteredCollectorHelper.EsCuantificable(e)) yield return e;
            }
        }

        /// <summary>
        /// Origenes que las filas de esta consulta quieren medir, leidos de
        /// la condicion del filtro por igualdad.
        /// </summary>
        private static HashSet<string> OrigenesPedidos(
            IEnumerable<CategoriaConfig> cats) => ValoresPedidos(cats, "TELVIVIO_ORIGEN");

        /// <summary>
        /// Valores de un parametro que las filas de esta consulta quieren,
        /// leidos de la condicion del filtro por igualdad.
        /// </summary>
        private static HashSet<string> ValoresPedidos(
            IEnumerable<CategoriaConfig> cats, string parametro)
        {
            // Conditions with another operator or another parameter are ignored. Parameter names
            // match case-insensitively and values ordinally. Example: a condition TELVIVIO_ORIGEN =
            // "ALIGERANTE" yields {"ALIGERANTE"}.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cat in cats)
            {
                foreach (var c in FiltroCuantificacion.Condiciones(cat.FiltroRevit))
                {
                    if (c.Operador != OperadorFiltro.Igual) continue;
                    if (!string.Equals(c.Parametro, parametro,
                        StringComparison.OrdinalIgnoreCase)) continue;
                    set.Add(c.Valor);
                }
            }
            return set;
        }

        /// <summary>Escribe si el parametro agrega o cambia el valor.</summary>
        private static bool Texto(Element e, string nombre, string? valor)
        {
            var p = e.LookupParameter(nombre);
            if (p is null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
            // A null current value and a null new value both become empty, so writing null over an
            // empty parameter is not a change.
            string actual = p.AsString() ?? string.Empty;
            string nuevo = valor ?? string.Empty;
            if (string.Equals(actual, nuevo, StringComparison.Ordinal)) return false;
            return p.Set(nuevo);
        }

        /// <summary>
        /// Escribe el valor solo si el parametro esta vacio, sin sustituir un
        /// valor que ya tenga.
        /// </summary>
        private static bool TextoSiVacio(Element e, string nombre, string valor)
        {
            var p = e.LookupParameter(nombre);
            if (p is null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
            // Both null and "" count as empty.
            if (!string.IsNullOrEmpty(p.AsString())) return false;
            return p.Set(valor);
        }

        private static bool Entero(Element e, string nombre, int? valor)
        {
            // A null value leaves the parameter untouched.
            if (valor is null) return false;
            var p = e.LookupParameter(nombre);
            if (p is null || p.IsReadOnly) return false;
            // Integer parameters compare exactly. Double parameters take the integer as a double
            // with a 1e-9 tolerance. Other storage types are never written, and a parameter with
            // no value is always written.
            return p.StorageType switch
            {
                StorageType.Integer => (!p.HasValue || p.AsInteger() != valor.Value)
                                       && p.Set(valor.Value),
                StorageType.Double => (!p.HasValue || Math.Abs(p.AsDouble() - valor.Value) > 1e-9)
                                       && p.Set((double)valor.Value),
                _ => false,
            };
        }

        /// <summary>
        /// Escribe un real en un parametro Double, o en Texto con formato
        /// "0.#####".
        /// </summary>
        private static bool Real(Element e, string nombre, double? valor)
        {
            // NaN and infinity are rejected before the lookup, so they never reach the model.
            if (valor is null || double.IsNaN(valor.Value) || double.IsInfinity(valor.Value)) return false;
            var p = e.LookupParameter(nombre);
            if (p is null || p.IsReadOnly) return false;
            switch (p.StorageType)
            {
                case StorageType.Double:
                    // The tolerance is relative with a floor: a value of 1000 allows 1e-6, while
                    // 0.5 allows 1e-9 because of Math.Max with 1.
                    if (p.HasValue && Math.Abs(p.AsDouble() - valor.Value)
                        <= 1e-9 * Math.Max(1, Math.Abs(valor.Value))) return false;
                    return p.Set(valor.Value);
                case StorageType.String:
                    // Invariant culture with at most five decimals: 2.5 gives "2.5", 1.0 gives
                    // "1", and 0.1234567 gives "0.12346".
                    var txt = valor.Value.ToString("0.#####", CultureInfo.InvariantCulture);
                    return !string.Equals(p.AsString(), txt, StringComparison.Ordinal)
                           && p.Set(txt);
                default:
                    return false;
            }
        }
    }
}
