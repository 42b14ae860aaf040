/*
 * Turns a completed takeoff result into an export report: the static Create method copies the
 * project data, re-sorts each trade's element list through OrdenPartidas.Ordenar using the level
 * order and a per-trade type key, and condenses unmeasured elements into counted approximation
 * notes. EnumerateElements then walks every trade list as ElementoBase in a fixed order. A report
 * built with Create has all trade lists set, while one built with new leaves them null, which
 * EnumerateElements tolerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Metrados;

namespace Excavation
{
    /// <summary>
    /// Plain data holder with settable properties; Create is the only place that fills it
    /// consistently from one MetradosCompletoDto.
    /// </summary>
    public class TakeoffReport
    {
        /// <summary>
        /// Defaults to empty; Create uses its nombreProyecto argument unless that is null or
        /// whitespace, in which case it falls back to the source's own name.
        /// </summary>
        public string NombreProyecto
        {
            get;
            set;
        } = string.Empty;
        /// <summary>
        /// Create fills this with a new list built by ToList, so the report keeps its own list of
        /// levels rather than sharing the source's.
        /// </summary>
        public List<string> NivelesEnOrden
        {
            get;
            set;
        } = new List<string>();
        /// <summary>
        /// The DateTime.Now default holds only for reports built with new; Create replaces it with
        /// the extraction time from the source.
        /// </summary>
        public DateTime FechaExportacion
        {
            get;
            set;
        } = DateTime.Now;
        /// <summary>
        /// Unlike the scalar and dictionary properties, the trade lists have no initializer and
        /// stay null until assigned, which is why EnumerateElements guards each one.
        /// </summary>
        public List<ElementoConcreto> Concreto
        {
            get;
            set;
        }
        public List<ElementoAcero> Acero
        {
            get;
            set;
        }
        public List<ElementoEncofrado> Encofrado
        {
            get;
            set;
        }
        public List<ElementoAlbanileria> Albanileria
        {
            get;
            set;
        }
        public List<ElementoTarrajeo> Tarrajeo
        {
            get;
            set;
        }
        public List<ElementoPintura> Pintura
        {
            get;
            set;
        }
        public List<ElementoPiso> Pisos
        {
            get;
            set;
        }
        /// <summary>
        /// Doors, windows and furniture share ElementoCarpinteria and differ only by the list they
        /// sit in; Create sorts doors and windows by Material but furniture by TipoCarpinteria.
        /// </summary>
        public List<ElementoCarpinteria> Puertas
        {
            get;
            set;
        }
        public List<ElementoCarpinteria> Ventanas
        {
            get;
            set;
        }
        public List<ElementoCarpinteria> Muebles
        {
            get;
            set;
        }
        public List<ElementoSanitario> Sanitarios
        {
            get;
            set;
        }
        public List<ElementoElectrico> Electricos
        {
            get;
            set;
        }
        /// <summary>
        /// The trade summaries are taken as given from the source and are not recomputed from the
        /// sorted lists.
        /// </summary>
        public ResumenConcretoDto ResumenConcreto
        {
            get;
            set;
        }
        public ResumenAceroDto ResumenAcero
        {
            get;
            set;
        }
        public ResumenEncofradoDto ResumenEncofrado
        {
            get;
            set;
        }
        public ResumenAlbanileriaDto ResumenAlbanileria
        {
            get;
            set;
        }
        public ResumenAcabadosDto ResumenAcabados
        {
            get;
            set;
        }
        public ResumenCarpinteriaDto ResumenCarpinteria
        {
            get;
            set;
        }
        public ResumenInstalacionesDto ResumenInstalaciones
        {
            get;
            set;
        }
        public TimeSpan TiempoExtraccion
        {
            get;
            set;
        }
        /// <summary>
        /// Extraction counters copied straight from the source, kept for reporting alongside
        /// TiempoExtraccion.
        /// </summary>
        public int TotalElementos
        {
            get;
            set;
        }
        public int VinculosLeidos
        {
            get;
            set;
        }
        public int DescartadosPorOpcion
        {
            get;
            set;
        }
        public int DescartadosPorDemolicion
        {
            get;
            set;
        }
        /// <summary>
        /// Keyed by chapter; Create fills it entry by entry from the source dictionary.
        /// </summary>
        public Dictionary<string, CalidadDatoDto> CalidadPorCapitulo
        {
            get;
            set;
        } = new Dictionary<string, CalidadDatoDto>();
        public CalidadDatoDto Calidad
        {
            get;
            set;
        } = new CalidadDatoDto();
        /// <summary>
        /// Each entry reads like "3 aproximados: note text", ordered from the most frequent note to
        /// the least.
        /// </summary>
        public List<string> Supuestos
        {
            get;
            set;
        } = new List<string>();
        /// <summary>
        /// Lazy iterator that yields every element as ElementoBase in a fixed trade order, from
        /// concrete through electrical. A null list is replaced by an empty one, so it contributes
        /// nothing and nothing throws. Doors, windows and furniture are yielded separately, so an
        /// element sitting in two of those lists would appear twice.
        /// </summary>
        public IEnumerable<ElementoBase> EnumerateElements()
        {
            foreach (ElementoConcreto item in Concreto ?? new List<ElementoConcreto>())
            {
                yield return item;
            }
            foreach (ElementoAcero item in Acero ?? new List<ElementoAcero>())
            {
                yield return item;
            }
            foreach (ElementoEncofrado item in Encofrado ?? new List<ElementoEncofrado>())
            {
                yield return item;
            }
            foreach (ElementoAlbanileria item in Albanileria ?? new List<ElementoAlbanileria>())
            {
                yield return item;
            }
            foreach (ElementoTarrajeo item in Tarrajeo ?? new List<ElementoTarrajeo>())
            {
                yield return item;
            }
            foreach (ElementoPintura item in Pintura ?? new List<ElementoPintura>())
            {
                yield return item;
            }
            foreach (ElementoPiso item in Pisos ?? new List<ElementoPiso>())
            {
                yield return item;
            }
            foreach (ElementoCarpinteria item in Puertas ?? new List<ElementoCarpinteria>())
            {
                yield return item;
            }
            foreach (ElementoCarpinteria item in Ventanas ?? new List<ElementoCarpinteria>())
            {
                yield return item;
            }
            foreach (ElementoCarpinteria item in Muebles ?? new List<ElementoCarpinteria>())
            {
                yield return item;
            }
            foreach (ElementoSanitario item in Sanitarios ?? new List<ElementoSanitario>())
            {
                yield return item;
            }
            foreach (ElementoElectrico item in Electricos ?? new List<ElementoElectrico>())
            {
                yield return item;
            }
        }

        public static TakeoffReport Create(MetradosCompletoDto metrados, string nombreProyecto = null)
        {
            TakeoffReport report = new TakeoffReport
            {
                NombreProyecto = (string.IsNullOrWhiteSpace(nombreProyecto) ? metrados.NombreProyecto : nombreProyecto),
                FechaExportacion = metrados.FechaExtraccion,
                NivelesEnOrden = metrados.NivelesEnOrden.ToList(),
                Concreto = OrdenPartidas.Ordenar(metrados.Concreto, (ElementoConcreto x) => x.TipoEstructura, metrados.NivelesEnOrden),
                Acero = OrdenPartidas.Ordenar(metrados.Acero, (ElementoAcero x) => x.ElementoHost ?? x.TipoAcero, metrados.NivelesEnOrden),
                Encofrado = OrdenPartidas.Ordenar(metrados.Encofrado, (ElementoEncofrado x) => x.TipoEstructura, metrados.NivelesEnOrden),
                Albanileria = OrdenPartidas.Ordenar(metrados.Albanileria, (ElementoAlbanileria x) => x.TipoLadrillo + "  " + x.Aparejo, metrados.NivelesEnOrden),
                Tarrajeo = OrdenPartidas.Ordenar(metrados.Tarrajeo, (ElementoTarrajeo x) => x.TipoTarrajeo + "  " + x.Superficie, metrados.NivelesEnOrden),
                Pintura = OrdenPartidas.Ordenar(metrados.Pintura, (ElementoPintura x) => x.TipoPintura + "  " + x.Superficie, metrados.NivelesEnOrden),
                Pisos = OrdenPartidas.Ordenar(metrados.Pisos, (ElementoPiso x) => x.TipoPiso + "  " + x.Superficie, metrados.NivelesEnOrden),
                Puertas = OrdenPartidas.Ordenar(metrados.Puertas, (ElementoCarpinteria x) => x.Material, metrados.NivelesEnOrden),
                Ventanas = OrdenPartidas.Ordenar(metrados.Ventanas, (ElementoCarpinteria x) => x.Material, metrados.NivelesEnOrden),
                Muebles = OrdenPartidas.Ordenar(metrados.Muebles, (ElementoCarpinteria x) => x.TipoCarpinteria, metrados.NivelesEnOrden),
                Sanitarios = OrdenPartidas.Ordenar(metrados.Sanitarios, (ElementoSanitario x) => x.TipoElemento + "  " + x.Sistema + "  " + x.Diametro, metrados.NivelesEnOrden),
                Electricos = OrdenPartidas.Ordenar(metrados.Electricos, (ElementoElectrico x) => x.TipoElemento + "  " + x.Sistema + "  " + x.Diametro, metrados.NivelesEnOrden),
                ResumenConcreto = metrados.ResumenConcreto,
                ResumenAcero = metrados.ResumenAcero,
                ResumenEncofrado = metrados.ResumenEncofrado,
                ResumenAlbanileria = metrados.ResumenAlbanileria,
                ResumenAcabados = metrados.ResumenAcabados,
                ResumenCarpinteria = metrados.ResumenCarpinteria,
                ResumenInstalaciones = metrados.ResumenInstalaciones,
                TiempoExtraccion = metrados.TiempoExtraccion,
                TotalElementos = metrados.TotalElementos,
                VinculosLeidos = metrados.VinculosLeidos,
                DescartadosPorOpcion = metrados.DescartadosPorOpcion,
                DescartadosPorDemolicion = metrados.DescartadosPorDemolicion,
                Calidad = metrados.CalidadGlobal
            };
            // Uses the indexer rather than Add, so writing a key that is already present replaces
            // its value instead of throwing.
            foreach (KeyValuePair<string, CalidadDatoDto> item in metrados.CalidadPorCapitulo)
            {
                report.CalidadPorCapitulo[item.Key] = item.Value;
            }
            report.Supuestos = metrados.TodosLosElementos.Where((ElementoBase x) => !x.EsMedido && !string.IsNullOrEmpty(x.NotaCalidad)).GroupBy((ElementoBase x) => x.NotaCalidad).OrderByDescending((IGrouping<string, ElementoBase> g) => g.Count())
                .Select((IGrouping<string, ElementoBase> g) => g.Count() + " aproximados: " + g.Key)
                .ToList();
            return report;
        }
    }
}
