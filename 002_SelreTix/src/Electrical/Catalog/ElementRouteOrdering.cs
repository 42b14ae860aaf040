/*
 * Orders plan elements for numbering and supplies the default category rules behind that
 * numbering. OrderElements splits elements into those with a center point and those without. It
 * hands the located ones either to a greedy nearest-neighbor walk or to a serpentine sweep over
 * horizontal bands of Y, then appends the unlocated ones at the end. ToBuiltInCategories turns the
 * rule list into a category filter holding only the active rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Text;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    public static partial class ElementRouteOrdering
    {
        private const string MODULO = "SelreTix";
        // Ancho de banda sobre el eje Y, en pies (unos 3 m)
        private const double BANDA_PIES = 9.8;

        /// <summary>Categorías por defecto.</summary>
        public static List<CategoryLabelSetting> DefaultCategoryRules() => new List<CategoryLabelSetting>
        {
            new CategoryLabelSetting { Categoria = BuiltInCategory.OST_ElectricalFixtures, Etiqueta = Lang.Get(StringTable.CachedString615()), Prefijo = StringTable.CachedString616() },
            new CategoryLabelSetting { Categoria = BuiltInCategory.OST_LightingFixtures, Etiqueta = Lang.Get(StringTable.CachedString617()), Prefijo = StringTable.CachedString618() },
            new CategoryLabelSetting { Categoria = BuiltInCategory.OST_LightingDevices, Etiqueta = Lang.Get(StringTable.CachedString619()), Prefijo = StringTable.CachedString620() },
            new CategoryLabelSetting { Categoria = BuiltInCategory.OST_DataDevices, Etiqueta = Lang.Get(StringTable.CachedString621()), Prefijo = StringTable.CachedString622() },
            new CategoryLabelSetting { Categoria = BuiltInCategory.OST_CommunicationDevices, Etiqueta = Lang.Get(StringTable.CachedString623()), Prefijo = StringTable.GetString302() },
            new CategoryLabelSetting { Categoria = BuiltInCategory.OST_FireAlarmDevices, Etiqueta = Lang.Get(StringTable.CachedString624()), Prefijo = StringTable.GetString300() },
            new CategoryLabelSetting { Categoria = BuiltInCategory.OST_SecurityDevices, Etiqueta = Lang.Get(StringTable.CachedString625()), Prefijo = StringTable.CachedString626() },
        };

        /// <summary>
        /// Keeps only active rules, in their given order; duplicate categories are not merged, and
        /// an empty or all-inactive list gives an empty array.
        /// </summary>
        public static BuiltInCategory[] ToBuiltInCategories(IEnumerable<CategoryLabelSetting> reglas)
        {
            return reglas.Where(c => c.Activo).Select(c => c.Categoria).ToArray();
        }

        /// <summary>
        /// Ordena los elementos por recorrido (vecino más cercano) o por bandas sobre Y.
        /// Los elementos sin punto de ubicación quedan al final, en su orden original.
        /// </summary>
        /// <summary>
        /// La propuesta de numeración: por cada grupo activo, sus elementos en el orden pedido
        /// (y por nivel, reiniciando el contador, si se pide), numerados como prefijo + separador +
        /// número con los dígitos pedidos desde el inicial. La marca actual se guarda al lado para
        /// ver qué cambia y qué se pisa.
        /// </summary>
        public static List<ParameterUpdate> Propose(Document doc, IEnumerable<Element> elementos, IEnumerable<CategoryLabelSetting> grupos,
            string separador, int digitos, int desde, bool porNivel, RouteOrder orden)
        {
            var propuesta = new List<ParameterUpdate>();
            List<Element> todos = (elementos ?? Enumerable.Empty<Element>()).Where(e => e?.Category != null).ToList();
            string formato = new string('0', Math.Max(1, digitos));
            foreach (CategoryLabelSetting grupo in (grupos ?? Enumerable.Empty<CategoryLabelSetting>()).Where(g => g.Activo))
            {
                List<Element> delGrupo = todos.Where(e => e.Category.Id.IntegerValue == (int)grupo.Categoria).ToList();
                IEnumerable<IGrouping<long, Element>> tandas = porNivel
                    ? delGrupo.GroupBy(e => e.LevelId?.Value ?? -1L).OrderBy(g => (doc?.GetElement(new ElementId(g.Key)) as Level)?.Elevation ?? double.MinValue)
                    : delGrupo.GroupBy(e => 0L);
                foreach (IGrouping<long, Element> tanda in tandas)
                {
                    int numero = desde;
                    foreach (Element e in OrderElements(tanda.ToList(), orden))
                    {
                        propuesta.Add(new ParameterUpdate
                        {
                            TargetId = e.Id,
                            Nombre = e.Name,
                            Categoria = e.Category.Name,
                            Nivel = (doc?.GetElement(e.LevelId) as Level)?.Name ?? StringTable.GetString56(),
                            Actual = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty,
                            Nuevo = grupo.Prefijo + separador + numero.ToString(formato, System.Globalization.CultureInfo.InvariantCulture)
                        });
                        numero++;
                    }
                }
            }
            return propuesta;
        }

        /// <summary>Escribe la marca nueva de cada elemento que cambia; cuenta los que no se pudo.</summary>
        public static ApplyResult Apply(Document doc, IEnumerable<ParameterUpdate> propuesta)
        {
            var resultado = new ApplyResult();
            foreach (ParameterUpdate p in (propuesta ?? Enumerable.Empty<ParameterUpdate>()).Where(p => p.Cambia))
            {
                Parameter marca = doc.GetElement(p.TargetId)?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (marca != null && !marca.IsReadOnly && marca.Set(p.Nuevo)) resultado.Agregados++;
                else { resultado.Fallidos++; resultado.Errores.Add(p.Nombre); }
            }
            return resultado;
        }

        /// <summary>
        /// Punto de ubicación del elemento: su punto, el centro de su curva o el centro de su caja;
        /// null si no tiene ninguno.
        /// </summary>
        private static XYZ GetCenterPoint(Element e)
        {
            if (e?.Location is LocationPoint lp && lp.Point != null) return lp.Point;
            if (e?.Location is LocationCurve lc && lc.Curve != null) return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) / 2.0;
            BoundingBoxXYZ caja = e?.get_BoundingBox(null);
            return caja == null ? null : (caja.Min + caja.Max) / 2.0;
        }

        private static List<Element> OrderElements(List<Element> elementos, RouteOrder orden)
        {
            // Elements whose center is null are dropped here and gathered by the next statement in
            // their original order, so each element lands in exactly one of the two lists.
            List<(Element, XYZ)> conCentro = elementos.Select(x => (x, GetCenterPoint(x))).Where(x => x.Item2 != null).ToList();
            List<Element> sinCentro = elementos.Where(x => GetCenterPoint(x) == null).ToList();
            // Any order other than Recorrido falls through to the band sweep.
            List<Element> ordenados = orden == RouteOrder.Recorrido ? OrderByNearestNeighbor(conCentro) : OrderInBands(conCentro);
            ordenados.AddRange(sinCentro);
            return ordenados;
        }

        /// <summary>
        /// Math.Floor keeps negative Y in a band of its own: with 9.8 ft bands, Y = 10 gives band
        /// 1, Y = 5 gives band 0 and Y = -1 gives band -1, where truncation toward zero would have
        /// merged -1 into band 0.
        /// </summary>
        private static List<Element> OrderInBands(List<(Element elem, XYZ centro)> puntos)
        {
            List<Element> ordenados = new List<Element>();

            // Bandas de mayor a menor Y; dentro de cada banda se alterna el sentido sobre X.
            List<IGrouping<int, (Element elem, XYZ centro)>> bandas =
                puntos.GroupBy(x => (int)Math.Floor(x.centro.Y / BANDA_PIES))
                      .OrderByDescending(g => g.Key)
                      .ToList();

            // The topmost band runs toward increasing X and each following band flips direction,
            // giving a serpentine path; elements that share a band and an X keep their input order
            // because OrderBy is stable.
            bool ascendente = true;
            foreach (IGrouping<int, (Element elem, XYZ centro)> banda in bandas)
            {
                IOrderedEnumerable<(Element elem, XYZ centro)> enBanda = ascendente
                    ? banda.OrderBy(x => x.centro.X)
                    : banda.OrderByDescending(x => x.centro.X);
                ordenados.AddRange(enBanda.Select(x => x.elem));
                ascendente = !ascendente;
            }
            return ordenados;
        }

        /// <summary>
        /// Starts at the point with the smallest X + Y and repeatedly jumps to the closest
        /// unvisited point, which takes quadratic time in the number of points.
        /// </summary>
        private static List<Element> OrderByNearestNeighbor(List<(Element elem, XYZ centro)> puntos)
        {
            List<Element> ordenados = new List<Element>();
            if (puntos.Count == 0) return ordenados;

            // Works on a copy so the removals below leave the caller's list untouched.
            List<(Element elem, XYZ centro)> pendientes = new List<(Element, XYZ)>(puntos);

            int inicio = 0;
            for (int i = 1; i < pendientes.Count; i++)
            {
                // Strict less-than makes the earliest point win a tie on X + Y.
                if (pendientes[i].centro.X + pendientes[i].centro.Y < pendientes[inicio].centro.X + pendientes[inicio].centro.Y)
                    inicio = i;
            }

            var actual = pendientes[inicio];
            ordenados.Add(actual.elem);
            pendientes.RemoveAt(inicio);

            while (pendientes.Count > 0)
            {
                int cercano = 0;
                double menorDistancia = double.MaxValue;
                for (int i = 0; i < pendientes.Count; i++)
                {
                    // DistanceTo measures in 3D, so a difference in Z also counts; ties go to the
                    // earliest remaining point.
                    double distancia = actual.centro.DistanceTo(pendientes[i].centro);
                    if (distancia < menorDistancia)
                    {
                        menorDistancia = distancia;
                        cercano = i;
                    }
                }
                actual = pendientes[cercano];
                ordenados.Add(actual.elem);
                pendientes.RemoveAt(cercano);
            }

            return ordenados;
        }
    }
}
