using System;
using System.Collections.Generic;
namespace MelmeBex.Models.Metrados
{
    // ==========================================
    // ESTRUCTURA PRINCIPAL DEL METRADO
    // ==========================================

    public class MetradosCompletoDto
    {
        public string NombreProyecto { get; set; } = string.Empty;
        public System.TimeSpan TiempoExtraccion { get; set; }
        /// <summary>
        /// Defaults to the local time this object is constructed; each ElementoBase stamps its own
        /// FechaExtraccion the same way, so the two can differ slightly.
        /// </summary>
        public System.DateTime FechaExtraccion { get; set; } = System.DateTime.Now;
        public System.Collections.Generic.List<string> NivelesEnOrden { get; set; } = new();

        public System.Collections.Generic.List<ElementoConcreto> Concreto { get; set; } = new();
        public System.Collections.Generic.List<ElementoAcero> Acero { get; set; } = new();
        public System.Collections.Generic.List<ElementoEncofrado> Encofrado { get; set; } = new();
        public System.Collections.Generic.List<ElementoAlbanileria> Albanileria { get; set; } = new();
        public System.Collections.Generic.List<ElementoTarrajeo> Tarrajeo { get; set; } = new();
        public System.Collections.Generic.List<ElementoPintura> Pintura { get; set; } = new();
        public System.Collections.Generic.List<ElementoPiso> Pisos { get; set; } = new();
        /// <summary>
        /// Puertas, Ventanas and Muebles share ElementoCarpinteria, so only the list an element
        /// sits in tells which chapter it belongs to.
        /// </summary>
        public System.Collections.Generic.List<ElementoCarpinteria> Puertas { get; set; } = new();
        public System.Collections.Generic.List<ElementoCarpinteria> Ventanas { get; set; } = new();
        public System.Collections.Generic.List<ElementoCarpinteria> Muebles { get; set; } = new();
        public System.Collections.Generic.List<ElementoSanitario> Sanitarios { get; set; } = new();
        public System.Collections.Generic.List<ElementoElectrico> Electricos { get; set; } = new();

        // Resúmenes por capítulo (opcionales)
        public ResumenConcretoDto ResumenConcreto { get; set; }
        public ResumenAceroDto ResumenAcero { get; set; }
        public ResumenEncofradoDto ResumenEncofrado { get; set; }
        public ResumenAlbanileriaDto ResumenAlbanileria { get; set; }
        public ResumenAcabadosDto ResumenAcabados { get; set; }
        public ResumenCarpinteriaDto ResumenCarpinteria { get; set; }
        public ResumenInstalacionesDto ResumenInstalaciones { get; set; }

        // ── Calidad del dato ──────────────────────────
        // Calidad por capítulo: cuántos de sus elementos son medidos reales
        // vs supuestos, por qué fuente. Mientras más "Real" en la partida,
        // más confiable el número.
        public System.Collections.Generic.Dictionary<string, CalidadDatoDto> CalidadPorCapitulo { get; } = new();

        // Resumen global de calidad: suma de la calidad de todos los capítulos.
        public CalidadDatoDto CalidadGlobal
        {
            // Builds a new CalidadDatoDto on every read by summing each chapter's counters, so
            // changes made to the returned object are not kept; an empty dictionary yields a
            // record with every counter at its initial value.
            get
            {
                var g = new CalidadDatoDto();
                foreach (var calidad in CalidadPorCapitulo.Values)
                {
                    g.Total += calidad.Total;
                    g.DesdeModelo += calidad.DesdeModelo;
                    g.Supuestos += calidad.Supuestos;
                    g.SinMedida += calidad.SinMedida;
                    // Merges per-source counts by key, adding to an existing key or creating a
                    // missing one: chapters with PorFuente {"Modelo": 8} and {"Modelo": 3, "A": 2}
                    // give {"Modelo": 11, "A": 2}.
                    foreach (var f in calidad.PorFuente)
                        g.PorFuente[f.Key] = g.PorFuente.TryGetValue(f.Key, out int v) ? v + f.Value : f.Value;
                }
                return g;
            }
        }

        public MetradosCompletoDto() { }

        // ── CONTEOS DE LA EXTRACCIÓN ──
        public int TotalElementos { get; set; }
        // Vínculos leídos y cuántos elementos se descartaron por la opción del vínculo o por pasar a demoler.
        public int VinculosLeidos { get; set; }
        public int DescartadosPorOpcion { get; set; }
        public int DescartadosPorDemolicion { get; set; }

        // Enumeración de los elementos de todas las listas, capítulo por capítulo.
        public System.Collections.Generic.IEnumerable<ElementoBase> TodosLosElementos
        {
            // Lazy iterator that yields chapters in the fixed order below and each list in its own
            // order. Lists are read only as enumeration advances, so adding to or removing from
            // one mid-enumeration makes List<T> throw InvalidOperationException. Summaries are not
            // included.
            get
            {
                foreach (var e in Concreto) yield return e;
                foreach (var e in Acero) yield return e;
                foreach (var e in Encofrado) yield return e;
                foreach (var e in Albanileria) yield return e;
                foreach (var e in Tarrajeo) yield return e;
                foreach (var e in Pintura) yield return e;
                foreach (var e in Pisos) yield return e;
                foreach (var e in Puertas) yield return e;
                foreach (var e in Ventanas) yield return e;
                foreach (var e in Muebles) yield return e;
                foreach (var e in Sanitarios) yield return e;
                foreach (var e in Electricos) yield return e;
            }
        }
    }
}
