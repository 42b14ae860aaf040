/*
 * The three checks of the MEP completeness audit: elements that belong to no system, elements with
 * open connectors, and required parameters left empty. Each returns one finding per problem, in
 * the order the elements come.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using SelreTix.Localization;

namespace CompletenessCheck
{
    public static partial class CompletenessChecker
    {
        /// <summary>
        /// Elementos con conectores que no pertenecen a ningún sistema. Conduit y bandejas quedan
        /// fuera (Revit no les asigna sistema); una familia sin conectores sale como aviso.
        /// </summary>
        public static IReadOnlyList<ValidationFinding> ElementosSinSistema(Document doc, IList<Element> elementos)
        {
            var hallazgos = new List<ValidationFinding>();
            foreach (Element e in elementos ?? new List<Element>())
            {
                if (e?.Category != null && SinSistemaPorDiseño.Contains((BuiltInCategory)e.Category.Id.IntegerValue)) continue;
                List<Connector> conectores = ConectoresDe(e);
                if (conectores.Count == 0)
                {
                    hallazgos.Add(Hallazgo(doc, e, Lang.Get("Aud_SinConectores"), Lang.Get("Aud_GrupoSinConectores"), IssueSeverity.Aviso));
                    continue;
                }
                bool conSistema = (e as MEPCurve)?.MEPSystem != null || conectores.Any(c => c.MEPSystem != null);
                if (!conSistema)
                    hallazgos.Add(Hallazgo(doc, e, Lang.Get("Aud_SinSistemaDetalle"), Lang.Get("Aud_GrupoSinSistema"), IssueSeverity.Error));
            }
            return hallazgos;
        }

        /// <summary>Elementos con extremos abiertos: conectores físicos que no enganchan con nada.</summary>
        public static IReadOnlyList<ValidationFinding> ElementosSinConexion(Document doc, IList<Element> elementos)
        {
            var hallazgos = new List<ValidationFinding>();
            foreach (Element e in elementos ?? new List<Element>())
            {
                List<Connector> abiertos = ConectoresDe(e).Where(c => c.ConnectorType != ConnectorType.Logical && !c.IsConnected).ToList();
                if (abiertos.Count == 0) continue;
                string donde = string.Join("; ", abiertos.Select(c => Punto(c.Origin)));
                var hallazgo = Hallazgo(doc, e, string.Format(Lang.Get("Aud_ExtremosAbiertos"), abiertos.Count, donde),
                    Lang.Get(abiertos.Count == 1 ? "Aud_GrupoUnExtremo" : "Aud_GrupoVariosExtremos"), IssueSeverity.Error);
                hallazgo.Conteo = abiertos.Count;
                hallazgos.Add(hallazgo);
            }
            return hallazgos;
        }

        /// <summary>
        /// Parámetros indispensables de la categoría de cada elemento: vacío es error; el que la
        /// familia no tiene, aviso. Se agrupan por parámetro.
        /// </summary>
        public static IReadOnlyList<ValidationFinding> ParametrosVacios(Document doc, IList<Element> elementos)
        {
            var hallazgos = new List<ValidationFinding>();
            foreach (Element e in elementos ?? new List<Element>())
            {
                if (e?.Category == null) continue;
                var categoria = (BuiltInCategory)e.Category.Id.IntegerValue;
                foreach (var (categorias, parametros) in ParametrosRequeridos)
                {
                    if (!categorias.Contains(categoria)) continue;
                    foreach (BuiltInParameter bip in parametros)
                    {
                        Parameter p = e.get_Parameter(bip);
                        string nombre = p?.Definition?.Name;
                        if (string.IsNullOrEmpty(nombre)) nombre = bip.ToString();
                        if (p == null)
                            hallazgos.Add(Hallazgo(doc, e, string.Format(Lang.Get("Aud_ParamNoDisponible"), nombre), nombre, IssueSeverity.Aviso));
                        else if (ParametroVacio(p))
                            hallazgos.Add(Hallazgo(doc, e, string.Format(Lang.Get("Aud_ParamVacio"), nombre), nombre, IssueSeverity.Error));
                    }
                }
            }
            return hallazgos;
        }

        /// <summary>Conectores de un tramo (tubo, ducto, conduit...) o de una familia MEP; vacío si no tiene.</summary>
        private static List<Connector> ConectoresDe(Element e)
        {
            ConnectorManager gestor = (e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
            return gestor?.Connectors.Cast<Connector>().ToList() ?? new List<Connector>();
        }

        private static string Punto(XYZ p) => p == null ? "" : string.Format(CultureInfo.CurrentCulture, "({0:0.00}, {1:0.00}, {2:0.00})",
            UnitConverter.FeetToMeters(p.X), UnitConverter.FeetToMeters(p.Y), UnitConverter.FeetToMeters(p.Z));

        /// <summary>Lee un texto del modelo; si la lectura falla o no hay texto, el de "sin nombre".</summary>
        private static string Seguro(Func<string> leer)
        {
            try
            {
                string valor = leer();
                return string.IsNullOrWhiteSpace(valor) ? Lang.Get("Aud_SinNombre") : valor;
            }
            catch (Exception)
            {
                return Lang.Get("Aud_SinNombre");
            }
        }
    }
}
