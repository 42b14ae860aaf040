/*
 * Holds the result of one layout calculation as plain data. It carries the contour, the working
 * box, the obstacle and ceiling lists, the points with their states, and the grid figures.
 * LayoutSolver.BuildLayout fills it, the solver's edit methods change it in place, and UndoHistory
 * stores Clone snapshots of it. The counters and Valido are recomputed from Puntos on every read,
 * so they follow the current point states.
 */
using System.Collections.Generic;
using System.Linq;

namespace Electrical.Catalog
{
    /// <summary>
    /// Resultado del cálculo: contorno, área de trabajo, obstáculos, techos y
    /// puntos con su estado de colocación, junto con los KPI del cálculo (filas,
    /// columnas, separación, caben, pedidas). Objeto puro de datos: ni una sola
    /// llamada a la API de Revit.
    /// </summary>
    public sealed class LayoutPlan
    {
        public Footprint Contorno { get; set; }
        /// <summary>
        /// The box the grid is spread over; it stays null when BuildLayout gets no contour.
        /// </summary>
        public BoundingBox AreaTrabajo { get; set; }
        public List<Zone> Obstaculos { get; set; } = new List<Zone>();
        public List<Room2> Techos { get; set; } = new List<Room2>();
        /// <summary>
        /// Grid order from BuildLayout, with manual additions appended; index-based edits, host
        /// flags and roof indices all refer to positions in this list.
        /// </summary>
        public List<Placement> Puntos { get; set; } = new List<Placement>();

        /// <summary>KPIs del cálculo: filas × columnas de la rejilla y separación libre en m.</summary>
        public int Filas { get; set; }
        /// <summary>
        /// Filas × Columnas is at least Pedidas; no row holds more than Columnas points, but some
        /// may hold fewer.
        /// </summary>
        public int Columnas { get; set; }
        /// <summary>
        /// 0 when there are fewer than two points; with a minimum distance it is the spacing of the
        /// placed positions, not of the raw grid.
        /// </summary>
        public double SeparacionM { get; set; }

        /// <summary>Cuántos de los pedidos caben en el área de trabajo con la distancia mínima.</summary>
        public int Caben { get; set; }
        public int Pedidas { get; set; }

        /// <summary>True si la separación real queda por debajo de la distancia mínima.</summary>
        public bool DistanciaIncumplida { get; set; }

        /// <summary>True si no hay contorno o este no encierra ninguna zona colocable.</summary>
        public bool SinArea { get; set; }

        /// <summary>True si se ha aplicado la resolución de anfitrión a los puntos.</summary>
        public bool NecesitaAnfitrion { get; set; }

        /// <summary>True si el usuario ha editado el cálculo a mano (mover/borrar/añadir/cambiar tipo).</summary>
        public bool Editado { get; set; }

        // ---- derivados ----

        public int Colocables => Puntos.Count(p => p.SeColoca);
        /// <summary>
        /// Each counter walks Puntos on every read, costing one pass per access.
        /// </summary>
        public int Bloqueadas => Puntos.Count(p => p.Estado == PlacementState.Bloqueada);
        public int Desplazadas => Puntos.Count(p => p.Estado == PlacementState.Desplazada);
        public int SinAnfitrion => Puntos.Count(p => p.Estado == PlacementState.SinAnfitrion);

        /// <summary>True si compensa colocar algo: área válida, al menos un punto aprovechable y distancia cumplida salvo edición manual.</summary>
        public bool Valido => !SinArea && Colocables > 0 && (Editado || !DistanciaIncumplida);

        /// <summary>
        /// Puntos becomes a new list of each point's Clone, so later additions and removals on the
        /// live plan leave the snapshot's list alone; Contorno, AreaTrabajo, Obstaculos and Techos
        /// are the same objects in both plans.
        /// </summary>
        public LayoutPlan Clone()
        {
            return new LayoutPlan
            {
                Contorno = Contorno,
                AreaTrabajo = AreaTrabajo,
                Obstaculos = Obstaculos,
                Techos = Techos,
                Puntos = Puntos.Select(p => p.Clone()).ToList(),
                Filas = Filas,
                Columnas = Columnas,
                SeparacionM = SeparacionM,
                Caben = Caben,
                Pedidas = Pedidas,
                DistanciaIncumplida = DistanciaIncumplida,
                SinArea = SinArea,
                NecesitaAnfitrion = NecesitaAnfitrion,
                Editado = Editado
            };
        }
    }
}
