/*
 * Maps a view discipline to display text and a default detail level, and suggests a drawing scale
 * from a width in metres. It also filters and ranks view templates for sections and elevations.
 * Every method is static and stateless, and flags are tested with HasFlag, so a combined
 * discipline is handled by the first test that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.VelteTec.Utilities
{
    /// <summary>
    /// Conocer la disciplina de una vista para no colarle a una sección de estructura
    /// la plantilla de un alzado arquitectónico.
    /// </summary>
    public static class Disciplinas
    {
        /// <summary>Lo que escribir en el desplegable de plantillas y en los avisos.</summary>
        public static string Nombre(ViewDiscipline d)
        {
            // Order matters for combined flags: a value with both Coordination and Structural
            // reads as coordination, and anything unmatched falls back to architecture.
            if (d.HasFlag(ViewDiscipline.Coordination)) return Localization.Lang.Get("SAZ_DiscCoordinacion");
            if (d.HasFlag(ViewDiscipline.Structural)) return Localization.Lang.Get("SAZ_DiscEstructura");
            if (d.HasFlag(ViewDiscipline.Mechanical)) return Localization.Lang.Get("SAZ_DiscMecanica");
            if (d.HasFlag(ViewDiscipline.Electrical)) return Localization.Lang.Get("SAZ_DiscElectrica");
            if (d.HasFlag(ViewDiscipline.Plumbing)) return Localization.Lang.Get("SAZ_DiscFontaneria");
            return Localization.Lang.Get("SAZ_DiscArquitectura");
        }

        /// <summary>
        /// Nivel de detalle por defecto: medio en instalaciones y fino en el resto.
        /// </summary>
        public static ViewDetailLevel Detalle(ViewDiscipline d)
        {
            // Coordination gives Fine; otherwise any building-services flag gives Medium, even when
            // combined with other disciplines.
            if (d.HasFlag(ViewDiscipline.Coordination)) return ViewDetailLevel.Fine;
            if (d.HasFlag(ViewDiscipline.Mechanical) || d.HasFlag(ViewDiscipline.Electrical) || d.HasFlag(ViewDiscipline.Plumbing))
                return ViewDetailLevel.Medium;
            return ViewDetailLevel.Fine;
        }

        /// <summary>
        /// Escala razonable a partir del ancho del encuadre. Si la preferida no está
        /// disponible, la primera disponible.
        /// </summary>
        public static string EscalaSugerida(double anchoMetros, IList<string> disponibles)
        {
            string preferida;
            // Bounds are inclusive: 1.5 m gives 1/20, 4.0 m gives 1/25, 10.0 m gives 1/50 and 10.1
            // m gives 1/100.
            if (anchoMetros <= 1.5) preferida = "1/20";
            else if (anchoMetros <= 4.0) preferida = "1/25";
            else if (anchoMetros <= 10.0) preferida = "1/50";
            else preferida = "1/100";

            if (disponibles != null && disponibles.Contains(preferida)) return preferida;
            // When the list lacks the preferred scale, its first entry is used; a null or empty
            // list returns the preferred text anyway.
            return disponibles != null && disponibles.Count > 0 ? disponibles[0] : preferida;
        }

        /// <summary>Plantilla de vista aplicable a secciones o alzados.</summary>
        public static bool EsCompatible(View t)
        {
            // Only templates are accepted, and only of section or elevation type; null is
            // rejected.
            return t != null && t.IsTemplate && (t.ViewType == ViewType.Section || t.ViewType == ViewType.Elevation);
        }

        /// <summary>
        /// Una plantilla vale si coincide la disciplina, si alguna de las dos es de
        /// coordinación o si comparten alguna disciplina.
        /// </summary>
        public static bool Encaja(View plantilla, ViewDiscipline activa)
        {
            // A null template or a failing Discipline read ends in the catch and counts as no
            // match.
            try
            {
                var d = plantilla.Discipline;
                if (d == activa) return true;
                // Coordination on either side matches everything.
                if (activa.HasFlag(ViewDiscipline.Coordination) || d.HasFlag(ViewDiscipline.Coordination)) return true;
                // Otherwise any shared bit counts; for instance, a template with Mechanical and
                // Plumbing fits an active Plumbing view.
                return (d & activa) != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Matched as substrings of the lower-cased name, which is why both accented and unaccented
        /// forms are listed.
        /// </summary>
        private static readonly string[] ClavesPlantilla = { "detalle", "detail", "alzado", "elevation", "seccion", "sección", "section" };

        /// <summary>
        /// La preferida entre las que encajan: la primera cuyo nombre indique detalle,
        /// alzado o sección. Si ninguna lo indica, la primera.
        /// </summary>
        public static string PlantillaPreferida(List<View> plantillas)
        {
            if (plantillas == null || plantillas.Count == 0) return null;

            // Keeps list order: the first template whose name contains any key wins.
            View t = plantillas.FirstOrDefault(v =>
            {
                string n = (v.Name ?? string.Empty).ToLowerInvariant();
                return ClavesPlantilla.Any(k => n.Contains(k));
            });

            // Returns only the name, so callers must look the template up again by name.
            return (t ?? plantillas[0]).Name;
        }
    }
}
