/*
 * Reads the active document and returns sorted lists of names — levels, view templates, views,
 * sheets, families, shared parameters, element categories and inferred disciplines — to use as
 * text context for the AI. Every method returns an empty list for a null document and only reads,
 * so none of them opens a transaction. ObtenerDisciplinas builds on ObtenerCategorias by matching
 * keywords against the category names. Each call runs a new collector, so the results reflect the
 * document at the moment of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Helper para extraer datos de Revit para enriquecer contexto de IA.
    ///
    /// Datos extraídos:
    /// - Niveles (levels)
    /// - Plantillas de vista (view templates)
    /// - Familias cargadas
    /// - Parámetros compartidos
    /// - Categorías del modelo
    /// - Disciplinas disponibles
    /// </summary>
    public static class RevitHelper
    {
        /// <summary>
        /// Obtiene nombres de niveles en orden ascendente.
        /// </summary>
        public static List<string> ObtenerNiveles(Document doc)
        {
            if (doc == null)
                return new List<string>();

            // Sorted alphabetically by name, not by elevation, so "Level 10" comes before "Level
            // 2". Duplicate names are kept.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Select(n => n.Name)
                .OrderBy(name => name)
                .ToList();
        }

        /// <summary>
        /// Obtiene todas las plantillas de vista disponibles.
        /// </summary>
        public static List<string> ObtenerPlantillasVista(Document doc)
        {
            if (doc == null)
                return new List<string>();

            // Only template views; ObtenerVistas returns the other views.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate)
                .Select(v => v.Name)
                .OrderBy(name => name)
                .ToList();
        }

        /// <summary>
        /// Obtiene familias cargadas en el modelo.
        /// </summary>
        public static List<string> ObtenerFamilias(Document doc)
        {
            if (doc == null)
                return new List<string>();

            // Distinct removes repeated family names before sorting.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Select(f => f.Name)
                .Distinct()
                .OrderBy(name => name)
                .ToList();
        }

        /// <summary>
        /// Obtiene parámetros compartidos del modelo.
        /// </summary>
        public static List<string> ObtenerParametrosCompartidos(Document doc)
        {
            if (doc == null)
                return new List<string>();

            // The set ignores case, so "Mark" and "mark" are stored once, under whichever spelling
            // appears first.
            var parametros = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Obtener parámetros de elementos típicos
            var collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

            int count = 0;
            foreach (var element in collector)
            {
                // The counter is incremented before the check, so exactly 500 instance elements
                // are scanned. Shared parameters that appear only on later elements are not
                // listed.
                if (++count > 500) break; // Limitar búsqueda para no ser lento

                // Obtener parámetros compartidos
                foreach (Parameter param in element.Parameters)
                {
                    if (param.IsShared)
                    {
                        parametros.Add(param.Definition.Name);
                    }
                }
            }

            return parametros.OrderBy(p => p).ToList();
        }

        /// <summary>
        /// Obtiene categorías de elementos en el modelo.
        /// </summary>
        public static List<string> ObtenerCategorias(Document doc)
        {
            if (doc == null)
                return new List<string>();

            var categorias = new HashSet<string>();

            var collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

            // Agrupar por categoría
            var elems = collector.ToList();
            // Elements without a category are grouped under "Sin categoría". Category names come
            // in the document's language, so the result depends on it.
            var grouped = elems.GroupBy(e => e.Category?.Name ?? "Sin categoría");

            foreach (var grupo in grouped)
            {
                categorias.Add(grupo.Key);
            }

            return categorias.Distinct().OrderBy(c => c).ToList();
        }

        /// <summary>
        /// Obtiene disciplinas comunes inferidas de categorías.
        /// </summary>
        public static List<string> ObtenerDisciplinas(Document doc)
        {
            if (doc == null)
                return new List<string>();

            var disciplinas = new HashSet<string>();
            // Keywords are lowercase and mostly Spanish, matched against lowercased category
            // names.
            var categorias = ObtenerCategorias(doc);

            // Mapear categorías a disciplinas
            var mapeoDisciplinas = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Arquitectura", new[] { "muro", "ventana", "puerta", "techo", "piso", "room", "habitación" }.ToList() },
                { "Estructura", new[] { "columna", "viga", "losa", "zapata", "fundación", "armadura" }.ToList() },
                { "MEP (Instalaciones)", new[] { "tubería", "conducto", "cable", "bandeja", "luminaria", "equipamiento" }.ToList() }
            };

            foreach (var categoria in categorias)
            {
                foreach (var disciplina in mapeoDisciplinas)
                {
                    foreach (var keyword in disciplina.Value)
                    {
                        // Substring match: "Muros" becomes "muros", which contains "muro", giving
                        // "Arquitectura". One category can match several disciplines, and the set
                        // keeps each discipline once.
                        if (categoria.ToLowerInvariant().Contains(keyword))
                        {
                            disciplinas.Add(disciplina.Key);
                        }
                    }
                }
            }

            // When nothing matches, the list always contains "General", so it is never empty for a
            // non-null document.
            if (disciplinas.Count == 0)
                disciplinas.Add("General");

            return disciplinas.OrderBy(d => d).ToList();
        }

        /// <summary>
        /// Obtiene vistas del proyecto.
        /// </summary>
        public static List<string> ObtenerVistas(Document doc)
        {
            if (doc == null)
                return new List<string>();

            // Excludes templates, but sheets are views too, so sheet names also appear here and in
            // ObtenerHojas.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate)
                .Select(v => v.Name)
                .OrderBy(name => name)
                .ToList();
        }

        /// <summary>
        /// Obtiene hojas ("sheets") del proyecto.
        /// </summary>
        public static List<string> ObtenerHojas(Document doc)
        {
            if (doc == null)
                return new List<string>();

            // Returns sheet names only, not sheet numbers, sorted alphabetically.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Select(s => s.Name)
                .OrderBy(name => name)
                .ToList();
        }
    }
}
