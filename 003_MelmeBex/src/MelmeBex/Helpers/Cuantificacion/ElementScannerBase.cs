/*
 * Provides the shared scanning loop for one discipline. A subclass supplies the discipline and the
 * category list; Escanear counts the elements and distinct types of each category in the open
 * document and writes the results into each CategoriaConfig it returns. The static Cat,
 * CatFiltrada and Origen helpers let subclasses declare entries compactly, and CatFiltrada and
 * Origen only add a FiltroRevit on top of Cat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    public abstract class ElementScannerBase : IElementScanner
    {
        protected readonly Document _doc;
        protected readonly ILogService _logger;

        public abstract DisciplinaType Disciplina { get; }
        protected abstract List<CategoriaConfig> GetCategoriasDefinidas();

        protected ElementScannerBase(Document doc, ILogService logger)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public List<CategoriaConfig> Escanear(IProgress<string> progress = null, CancellationToken cancellation = default)
            => Escanear(null, progress, cancellation);

        /// <summary>
        /// Returns only the entries accepted by solo, when a predicate is given, each with
        /// Disciplina set and fresh counts. Cancellation propagates; any other failure is logged
        /// and leaves that entry at zero elements and zero types, so the remaining categories still
        /// get scanned.
        /// </summary>
        public List<CategoriaConfig> Escanear(Func<CategoriaConfig, bool> solo, IProgress<string> progress, CancellationToken cancellation)
        {
            var categorias = GetCategoriasDefinidas();
            if (solo != null)
                categorias = categorias.Where(solo).ToList();
            // Varias categorías definidas (con filtro por origen) comparten la misma
            // categoría de Autodesk: se recolectan una vez y cada una filtra desde esa memoria.
            var recoleccionPorBic = new Dictionary<int, List<Element>>();

            foreach (var cat in categorias)
            {
                // The token is checked once per category and is not passed into the collection, so
                // a cancel during a long collection takes effect only when that category finishes.
                cancellation.ThrowIfCancellationRequested();
                cat.Disciplina = Disciplina;
                try
                {
                    var builtInCategory = (BuiltInCategory)cat.BuiltInCategoryId;
                    if (!recoleccionPorBic.TryGetValue(cat.BuiltInCategoryId, out var recoleccion))
                    {
                        // Only the first entry with a given id pays for the document query. The
                        // cache lives for this call alone, so the next scan queries the document
                        // again.
                        recoleccion = FilteredCollectorHelper.GetElements(_doc, builtInCategory);
                        recoleccionPorBic[cat.BuiltInCategoryId] = recoleccion;
                    }
                    // Filtro por origen: varias categorías definidas tributan de una misma BuiltInCategory.
                    var elementos = string.IsNullOrEmpty(cat.FiltroRevit)
                        ? recoleccion
                        : recoleccion.Where(e => FilteredCollectorHelper.CumpleFiltro(e, cat.FiltroRevit)).ToList();
                    cat.CantidadElementos = elementos.Count;
                    // Counts distinct type ids and skips InvalidElementId. Revit ElementId
                    // equality compares id values, so ten fixtures of two types give 2.
                    cat.CantidadTipos = elementos.Select(e => e.GetTypeId()).Where(id => id != null && id != ElementId.InvalidElementId).Distinct().Count();

                    progress?.Report($"{Disciplina} · {cat.Nombre}: {cat.CantidadElementos:N0}");
                    _logger.Debug($"{cat.Nombre}: {cat.CantidadElementos} elem., {cat.CantidadTipos} tipos");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    _logger.Error($"Error escaneando categoria {cat.Nombre}", ex);
                    cat.CantidadElementos = 0;
                    cat.CantidadTipos = 0;
                }
            }

            return categorias;
        }

        /// <summary>
        /// Copies campos into a new list, so the params array is not shared with the entry. The
        /// partida code, description and unit are then handed to ConPartida, and its result is
        /// returned.
        /// </summary>
        protected static CategoriaConfig Cat(string nombre, string nombreRevit, int bic,
                                             string partidaCodigo, string partidaDescripcion, string unidad,
                                             params CampoConfig[] campos)
        {
            return new CategoriaConfig
            {
                Nombre = nombre,
                NombreRevit = nombreRevit,
                BuiltInCategoryId = bic,
                Campos = new List<CampoConfig>(campos)
            }.ConPartida(partidaCodigo, partidaDescripcion, unidad);
        }

        protected static CategoriaConfig CatFiltrada(string nombre, string nombreRevit, int bic,
                                                     string filtroRevit,
                                                     string partidaCodigo, string partidaDescripcion, string unidad,
                                                     params CampoConfig[] campos)
        {
            // Builds the plain entry first and sets FiltroRevit afterwards, so Escanear narrows
            // the shared category collection for this entry only.
            var c = Cat(nombre, nombreRevit, bic, partidaCodigo, partidaDescripcion, unidad, campos);
            c.FiltroRevit = filtroRevit;
            return c;
        }

        /// <summary>Categoría que recolecta los elementos creados por un origen (TELVIVIO_ORIGEN).</summary>
        protected static CategoriaConfig Origen(string nombre, string nombreRevit, int bic, string origen,
                                                string partidaCodigo, string partidaDescripcion, string unidad,
                                                params CampoConfig[] campos)
            => CatFiltrada(nombre, nombreRevit, bic, "TELVIVIO_ORIGEN|" + origen,
                           partidaCodigo, partidaDescripcion, unidad, campos);
    }
}
