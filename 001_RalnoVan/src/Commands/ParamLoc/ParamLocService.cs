/*
 * Writes each element's location, its level and its grid label ("A / 3"), into the project's level
 * and grid parameters, as LiveLocationReader detects them. The parameters are project parameters
 * the model must carry (CJ_NIVEL, CJ_EJE): they are not created here, and a run over a selection
 * whose elements lack them reports it. A whole-model run skips elements without the parameters.
 * Writing happens in one transaction per run; the automatic mode's updater writes without one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.Commands.ParamLoc
{
    public static class ParamLocService
    {
        public const string ParametroNivel = "CJ_NIVEL";
        public const string ParametroEje = "CJ_EJE";
        /// <summary>Código de partida que deja ParamGen.</summary>
        public const string ParametroPartida = "CJ_PARTIDA";

        /// <summary>Categorías que se ubican cuando no se dan otras.</summary>
        internal static readonly BuiltInCategory[] CategoriasMarcables =
        {
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Rebar,
        };

        /// <summary>Elementos del modelo (no tipos) de las categorías dadas, o de las marcables.</summary>
        public static List<ElementId> ElementosMarcables(Document doc, IEnumerable<BuiltInCategory>? categorias)
        {
            var cats = new List<BuiltInCategory>(categorias ?? CategoriasMarcables);
            return new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(cats))
                .WhereElementIsNotElementType()
                .Where(e => !e.ViewSpecific)
                .Select(e => e.Id)
                .ToList();
        }

        /// <summary>
        /// Detecta y escribe la ubicación de los elementos. <paramref name="todoElModelo"/>: la
        /// lista es el modelo entero, así que los elementos sin los parámetros no son errores.
        /// </summary>
        internal static ParamLocResultado ClasificarEscribir(Document doc,
            Autodesk.Revit.ApplicationServices.Application app, List<ElementId> ids, Bitacora bit,
            Action<int, int>? progreso, bool todoElModelo)
        {
            var res = new ParamLocResultado { Elementos = ids.Count };
            var elementos = ids.Select(doc.GetElement).Where(e => e != null).Cast<Element>().ToList();
            res.ParametrosReutilizados = new[] { ParametroNivel, ParametroEje }
                .Count(n => elementos.Any(e => e.LookupParameter(n) != null));
            if (res.ParametrosReutilizados == 0)
            {
                res.Errores.Add(string.Format(Lang.Get("ParamLoc_NoParams"), ParametroNivel, ParametroEje));
                return res;
            }

            var lector = new LiveLocationReader(doc);
            using (var t = new Transaction(doc, Lang.Get("ParamLoc_Title")))
            {
                t.Start();
                int i = 0;
                foreach (Element el in elementos)
                {
                    Escribir(lector, el, res, bit, todoElModelo);
                    progreso?.Invoke(++i, elementos.Count);
                }
                t.Commit();
            }
            return res;
        }

        /// <summary>Escribe el nivel y el eje dados en cada elemento; devuelve cuántos los recibieron.</summary>
        internal static int ClasificarEscribir(Document doc,
            Autodesk.Revit.ApplicationServices.Application app, List<ElementId> ids,
            string nivel, string eje, Bitacora bit)
        {
            int n = 0;
            using (var t = new Transaction(doc, Lang.Get("ParamLoc_Title")))
            {
                t.Start();
                foreach (Element el in ids.Select(doc.GetElement).Where(e => e != null))
                {
                    bool a = Poner(el, ParametroNivel, nivel), b = Poner(el, ParametroEje, eje);
                    if (a || b) { n++; bit.Linea($"{el.Id.Value}\t{nivel}\t{eje}"); }
                    else bit.Fallo($"{el.Id.Value}\t{Lang.Get("ParamLoc_NoParamsElement")}");
                }
                t.Commit();
            }
            return n;
        }

        /// <summary>Detecta y escribe la ubicación de un elemento (dentro de una transacción o del actualizador).</summary>
        internal static void Escribir(LiveLocationReader lector, Element el, ParamLocResultado res, Bitacora? bit, bool omitirSinParametros)
        {
            FichaElemento? ficha = lector.LeerFicha(el.Id);
            if (ficha == null) return;
            if (ficha.Nivel.Length == 0 && ficha.Ejes.Etiqueta.Length == 0)
            {
                res.SinUbicacion++;
                bit?.Fallo($"{el.Id.Value}\t{Lang.Get("ParamLoc_NoLocation")}");
                return;
            }
            bool tiene = el.LookupParameter(ParametroNivel) != null || el.LookupParameter(ParametroEje) != null;
            if (!tiene)
            {
                if (!omitirSinParametros) res.Errores.Add($"{el.Id.Value}: {Lang.Get("ParamLoc_NoParamsElement")}");
                return;
            }
            bool cambio = false;
            if (ficha.NivelDifiere) cambio |= Poner(el, ParametroNivel, ficha.Nivel);
            if (ficha.EjeDifiere) cambio |= Poner(el, ParametroEje, ficha.Ejes.Etiqueta);
            if (cambio)
            {
                res.Escritos++;
                bit?.Linea($"{el.Id.Value}\t{ficha.Nivel}\t{ficha.Ejes.Etiqueta}");
            }
        }

        private static bool Poner(Element el, string nombre, string valor)
        {
            Parameter? p = el.LookupParameter(nombre);
            return p != null && !p.IsReadOnly && p.StorageType == StorageType.String && p.Set(valor ?? string.Empty);
        }
    }
}
