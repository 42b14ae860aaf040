/*
 * Pipe take-off by system: reads each pipe element's MEP system (classification, then system type
 * and system name) and sorts it into a SistemaMep, and groups the pipe runs of a model by system,
 * category, diameter and level, summing their lengths in metres. The callers are the schedule
 * export (TuberiasPorSistema), the quantity filter (EsContraIncendio) and the cost extractor
 * (PartidaSanitaria).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Services.Cuantificacion
{
    public static class MetradoTuberiasService
    {
        /// <summary>Metres per internal foot.</summary>
        private const double M_POR_PIE = 0.3048;

        /// <summary>Un grupo de tramos del mismo sistema, categoría, diámetro y nivel.</summary>
        public sealed class GrupoTuberia
        {
            public string Sistema { get; set; } = string.Empty;
            public SistemaMep Clase { get; set; }
            public ClaseRiesgo Riesgo { get; set; }
            public int CategoriaId { get; set; }
            public string Categoria { get; set; } = string.Empty;
            public string Diametro { get; set; } = string.Empty;
            public string Nivel { get; set; } = string.Empty;
            public int Elementos { get; set; }
            /// <summary>Longitud total en metros.</summary>
            public double Longitud { get; set; }

            /// <summary>Partida del grupo: la de contra incendios por clase de riesgo, o la de su sistema.</summary>
            public PartidaInfo Partida() =>
                (Clase == SistemaMep.ContraIncendio
                    ? PartidaResolver.ResolverContraIncendios(CategoriaId, Categoria, Riesgo)
                    : PartidaResolver.Resolver(CategoriaId, Categoria, Clase))
                ?? PartidaResolver.Resolver(CategoriaId, Categoria);
        }

        /// <summary>¿El elemento pertenece a un sistema de protección contra incendios?</summary>
        public static bool EsContraIncendios(Document doc, Element elem) => SistemaDe(doc, elem) == SistemaMep.ContraIncendio;

        /// <summary>
        /// Sistema MEP del elemento, por su clasificación de sistema, su tipo de sistema o el nombre
        /// del sistema (en ese orden); NoDeterminado si ninguno lo dice.
        /// </summary>
        public static SistemaMep SistemaDe(Document doc, Element elem)
        {
            if (elem == null) return SistemaMep.NoDeterminado;
            foreach (var texto in TextosDeSistema(doc, elem))
            {
                var s = Clasificar(texto);
                if (s != SistemaMep.NoDeterminado) return s;
            }
            return SistemaMep.NoDeterminado;
        }

        /// <summary>Agrupa los tramos por sistema, categoría, diámetro y nivel; las longitudes en metros.</summary>
        public static List<GrupoTuberia> Agrupar(Document doc, IEnumerable<Element> elementos)
        {
            var grupos = new Dictionary<string, GrupoTuberia>(StringComparer.Ordinal);
            foreach (var e in elementos ?? Enumerable.Empty<Element>())
            {
                if (e == null) continue;
                string sistema = NombreDeSistema(doc, e);
                var clase = SistemaDe(doc, e);
                int catId = e.Category == null ? 0 : (int)e.Category.Id.Value;
                string categoria = e.Category?.Name ?? string.Empty;
                string diametro = Texto(e, BuiltInParameter.RBS_CALCULATED_SIZE) ?? Texto(e, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM) ?? string.Empty;
                string nivel = NombreDeNivel(doc, e);
                string clave = string.Join("|", sistema, catId.ToString(), diametro, nivel);
                if (!grupos.TryGetValue(clave, out var g))
                {
                    g = new GrupoTuberia
                    {
                        Sistema = sistema,
                        Clase = clase,
                        Riesgo = clase == SistemaMep.ContraIncendio ? RiesgoDe(sistema) : ClaseRiesgo.NoDeterminada,
                        CategoriaId = catId,
                        Categoria = categoria,
                        Diametro = diametro,
                        Nivel = nivel
                    };
                    grupos.Add(clave, g);
                }
                g.Elementos++;
                var largo = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (largo != null && largo.HasValue) g.Longitud += largo.AsDouble() * M_POR_PIE;
            }
            return grupos.Values
                .OrderBy(g => g.Sistema, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Categoria, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Diametro, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Nivel, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Sistema por palabras clave (español o inglés) del texto de sistema.</summary>
        internal static SistemaMep Clasificar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return SistemaMep.NoDeterminado;
            string t = texto.ToUpperInvariant();
            if (t.Contains("INCENDIO") || t.Contains("FIRE") || t.Contains("SPRINKLER") || t.Contains("ROCIADOR")) return SistemaMep.ContraIncendio;
            if (t.Contains("PLUVIAL") || t.Contains("STORM") || t.Contains("LLUVIA")) return SistemaMep.Pluvial;
            if (t.Contains("VENT")) return SistemaMep.Ventilacion;
            if (t.Contains("CALIENTE") || t.Contains("HOT")) return SistemaMep.AguaCaliente;
            if (t.Contains("DESAG") || t.Contains("SANITARY") || t.Contains("SANITARI") || t.Contains("DRENAJE")) return SistemaMep.Desague;
            if (t.Contains("FRIA") || t.Contains("FRÍA") || t.Contains("COLD") || t.Contains("DOMESTIC") || t.Contains("AGUA")) return SistemaMep.AguaFria;
            return SistemaMep.NoDeterminado;
        }

        /// <summary>Clase de riesgo escrita en el nombre del sistema contra incendios.</summary>
        private static ClaseRiesgo RiesgoDe(string sistema)
        {
            string t = (sistema ?? string.Empty).ToUpperInvariant();
            if (t.Contains("ORDINARIO") || t.Contains("ORDINARY")) return ClaseRiesgo.Ordinario;
            if (t.Contains("LIGERO") || t.Contains("LIGHT")) return ClaseRiesgo.Ligero;
            return ClaseRiesgo.NoDeterminada;
        }

        private static IEnumerable<string> TextosDeSistema(Document doc, Element e)
        {
            yield return Texto(e, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            yield return Texto(e, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            yield return Texto(e, BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
        }

        private static string NombreDeSistema(Document doc, Element e) =>
            Texto(e, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)
            ?? Texto(e, BuiltInParameter.RBS_SYSTEM_NAME_PARAM)
            ?? Texto(e, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)
            ?? "Sin sistema";

        private static string NombreDeNivel(Document doc, Element e)
        {
            var id = e.LevelId;
            if (id == null || id == ElementId.InvalidElementId)
            {
                var p = e.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
                id = p != null && p.HasValue ? p.AsElementId() : ElementId.InvalidElementId;
            }
            return id != null && id != ElementId.InvalidElementId ? (doc?.GetElement(id)?.Name ?? string.Empty) : string.Empty;
        }

        /// <summary>Texto del parámetro (su valor como texto, o el texto guardado); null si está vacío.</summary>
        private static string Texto(Element e, BuiltInParameter bip)
        {
            var p = e.get_Parameter(bip);
            if (p == null || !p.HasValue) return null;
            string s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
    }
}
