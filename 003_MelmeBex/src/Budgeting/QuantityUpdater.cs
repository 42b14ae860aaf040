/*
 * Reconciles a budget's item quantities with quantities summed from model elements, then writes
 * the approved results back. ComputeChanges totals the extracted quantity lines per item code and
 * compares them with every item found by walking the title tree. It returns updated, missing and
 * new entries as QuantityChange records. It also stores the per-code source map in an instance
 * field, which ApplyChanges reads, so ApplyChanges should follow ComputeChanges on the same
 * instance. ApplyChanges sets quantities and sources and stamps the budget's modification time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using MelmeBex.Models.Costos;

namespace Budgeting
{
    public class QuantityUpdater
    {
        /// <summary>
        /// Diccionario auxiliar para rastrear el origen del metrado de cada partida.
        /// </summary>
        Dictionary<string, string> _fuentePorPartida = new Dictionary<string, string>();

        /// <summary>
        /// Compara un presupuesto existente con datos frescos de Revit
        /// y genera una lista de partidas que cambiaron.
        /// </summary>
        public List<QuantityChange> ComputeChanges(Presupuesto presupuesto, List<ElementoRevit> elementos)
        {
            var cambios = new List<QuantityChange>();
            // Null input returns an empty list and leaves the source map from the previous call in
            // place.
            if (presupuesto == null || elementos == null) return cambios;

            // Agrupar metrados por código de partida
            var metrados = new Dictionary<string, decimal>();
            // Mapa auxiliar: código de partida → fuente actual en Revit
            var fuentes = new Dictionary<string, string>();
            foreach (var elemento in elementos)
            {
                foreach (var linea in QuantityExtractor.Extract(elemento))
                {
                    // Quantities for the same code from different elements are summed, so 2.5 and
                    // 1.5 give 4.0.
                    metrados[linea.Codigo] = metrados.TryGetValue(linea.Codigo, out var acumulado) ? acumulado + linea.Cantidad : linea.Cantidad;
                    // The first source seen for a code is kept, unless a later line carries the
                    // string-table source value; that value then replaces it.
                    if (linea.Fuente == StringTable.GetStringSlot3027() || !fuentes.ContainsKey(linea.Codigo))
                        fuentes[linea.Codigo] = linea.Fuente;
                }
            }

            // Guardar mapa de fuentes en el campo de la clase para uso al aplicar cambios
            _fuentePorPartida = fuentes;

            // Comparar contra partidas existentes
            var partidas = EnumeratePartidas(presupuesto.Titulos).ToList();
            foreach (var partida in partidas)
            {
                if (metrados.TryGetValue(partida.Codigo, out var nuevo))
                {
                    // Differences of 0.01 or less are ignored, so 10.00 against 10.01 is not
                    // reported while 10.00 against 10.02 is.
                    if (Math.Abs(nuevo - partida.Metrado) > 0.01m)
                    {
                        cambios.Add(new QuantityChange
                        {
                            PartidaCodigo = partida.Codigo,
                            PartidaDescripcion = partida.Descripcion,
                            MetradoAnterior = partida.Metrado,
                            MetradoNuevo = nuevo,
                            Tipo = ChangeKind.Actualizada
                        });
                    }
                }
                else if (partida.Metrado > 0 && partida.RevitElementIds.Count > 0)
                {
                    // This is reached only for items missing from the model totals that had a
                    // positive quantity and linked element ids; items never tied to elements are
                    // not reported.
                    cambios.Add(new QuantityChange
                    {
                        PartidaCodigo = partida.Codigo,
                        PartidaDescripcion = partida.Descripcion,
                        MetradoAnterior = partida.Metrado,
                        MetradoNuevo = 0,
                        Tipo = ChangeKind.NoEncontrada
                    });
                }
            }

            // Partidas nuevas (en Revit pero no en el presupuesto)
            var codigos = new HashSet<string>(partidas.Select(partida => partida.Codigo));
            // Codes from the model that match no budget item become Nueva entries with a previous
            // quantity of zero; ApplyChanges never applies them.
            foreach (var metrado in metrados)
            {
                if (!codigos.Contains(metrado.Key))
                {
                    cambios.Add(new QuantityChange
                    {
                        PartidaCodigo = metrado.Key,
                        PartidaDescripcion = StringTable.GetStringSlot3028(),
                        MetradoAnterior = 0,
                        MetradoNuevo = metrado.Value,
                        Tipo = ChangeKind.Nueva
                    });
                }
            }

            return cambios;
        }

        /// <summary>
        /// Aplica los cambios aprobados al presupuesto (actualiza metrados).
        /// </summary>
        public int ApplyChanges(Presupuesto presupuesto, List<QuantityChange> cambios, bool incluirDesaparecidas = false)
        {
            if (presupuesto == null || cambios == null) return 0;
            var aplicados = 0;
            // Grouping keeps only the first item per code in tree order, so a code repeated under
            // several titles updates just that first item.
            var partidasPorCodigo = EnumeratePartidas(presupuesto.Titulos).GroupBy(e => e.Codigo).ToDictionary(e => e.Key, e => e.First());
            // Only Actualizada entries are applied, plus NoEncontrada entries when requested; a
            // NoEncontrada entry sets the quantity to zero.
            foreach (var cambio in cambios.Where(e => e.Tipo == ChangeKind.Actualizada || (incluirDesaparecidas && e.Tipo == ChangeKind.NoEncontrada)))
            {
                if (partidasPorCodigo.TryGetValue(cambio.PartidaCodigo, out var partida))
                {
                    // The source comes from the map built by the last ComputeChanges call; a code
                    // absent from that map keeps its current source.
                    partida.Metrado = cambio.MetradoNuevo;
                    // Actualizar FuenteMetrado según el mapa auxiliar de la sincronización
                    if (_fuentePorPartida.TryGetValue(cambio.PartidaCodigo, out var fuente))
                        partida.FuenteMetrado = fuente;
                    aplicados++;
                }
            }
            // The timestamp changes only when at least one item was updated.
            if (aplicados > 0) presupuesto.FechaModificacion = DateTime.Now;
            return aplicados;
        }

        /// <summary>
        /// Yields depth first: each title's own items come before the items of its subtitles,
        /// recursively.
        /// </summary>
        static IEnumerable<Partida> EnumeratePartidas(IEnumerable<Titulo> titulos)
        {
            foreach (var titulo in titulos)
            {
                foreach (var partida in titulo.Partidas) yield return partida;
                foreach (var subPartida in EnumeratePartidas(titulo.SubTitulos)) yield return subPartida;
            }
        }

        public enum ChangeKind
        {
            /// <summary>
            /// Sin_Cambios is never produced by ComputeChanges, which emits only the other three
            /// kinds.
            /// </summary>
            Sin_Cambios = 0, Actualizada = 1, Nueva = 2, NoEncontrada = 3
        }

        public class QuantityChange
        {
            string _partidaCodigo = StringTable.DecodedString195(), _partidaDescripcion = StringTable.DecodedString195();
            decimal _metradoAnterior, _metradoNuevo;
            ChangeKind _tipo;
            public string PartidaCodigo { get => _partidaCodigo; set => _partidaCodigo = value; }
            public string PartidaDescripcion { get => _partidaDescripcion; set => _partidaDescripcion = value; }
            public decimal MetradoAnterior { get => _metradoAnterior; set => _metradoAnterior = value; }
            public decimal MetradoNuevo { get => _metradoNuevo; set => _metradoNuevo = value; }
            public decimal Variacion => MetradoNuevo - MetradoAnterior;
            /// <summary>
            /// A zero previous quantity gives 100 for any nonzero new value and 0 when both are
            /// zero; otherwise a change from 10 to 12 gives 20.
            /// </summary>
            public decimal VariacionPct => MetradoAnterior == 0 ? (MetradoNuevo == 0 ? 0 : 100m) : (Variacion / MetradoAnterior) * 100m;
            public ChangeKind Tipo { get => _tipo; set => _tipo = value; }
        }
    }
}
