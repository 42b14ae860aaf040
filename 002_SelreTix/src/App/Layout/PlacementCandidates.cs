/*
 * Carries the data of the placement search. FloorArea describes a room with its outline, floor
 * vertices, obstacles and floor elevation. PlacementCandidate records the point chosen for one
 * room, its origin and reason, and PlacementSet groups the candidates. Placement is judged only by
 * origin.
 */
using System.Collections.Generic;
using System.Linq;
using App.Text;
using DrainVent;
using Electrical.Catalog;

namespace App.Layout
{
    /// <summary>
    /// Un ambiente con su contorno, vértices de piso y obstáculos.
    /// </summary>
    public sealed class FloorArea
    {
        #region Fields / Properties
        public long Id { get; set; }
        public string Nombre { get; set; } = StringTable.GetString56();
        public string Numero { get; set; } = StringTable.GetString56();
        public string Nivel { get; set; } = StringTable.GetString56();

        public bool Marcado { get; set; } = false;

        public Footprint Contorno { get; set; }
        /// <summary>
        /// Zero when no outline is set, so rooms without a contour never throw here.
        /// </summary>
        public double AreaM2 => Contorno?.GetArea() ?? 0;

        public List<Point3> VerticesPiso { get; set; } = new List<Point3>();
        public List<Electrical.Catalog.Zone> Obstaculos { get; set; } = new List<Electrical.Catalog.Zone>();
        public double CotaPisoM { get; set; } = 0;
        #endregion
    }


    /// <summary>
    /// Un ambiente ya evaluado, con su punto elegido.
    /// </summary>
    public sealed class PlacementCandidate
    {
        #region Fields / Properties
        public FloorArea Ambiente { get; set; }
        public Point2D Punto { get; set; }
        public double CotaM { get; set; } = 0;
        public PlacementOrigin Origen { get; set; } = PlacementOrigin.Ninguno;
        public PlacementReason Motivo { get; set; } = PlacementReason.Ninguno;
        public double HolguraMuroM { get; set; }
        public double DistanciaAparatoM { get; set; }
        public double DesnivelM { get; set; }

        /// <summary>
        /// A candidate counts as placed whenever it has an origin, even if Motivo reports a
        /// collision with equipment; such cases appear in ConAviso.
        /// </summary>
        public bool Coloca => Origen != PlacementOrigin.Ninguno;
        public bool SobreAparato => Motivo == PlacementReason.ChocaConAparato;
        #endregion
    }


    /// <summary>
    /// Resultado del cálculo para un plano.
    /// </summary>
    public sealed class PlacementSet
    {
        #region Fields / Properties
        public List<PlacementCandidate> Planes { get; set; } = new List<PlacementCandidate>();
        /// <summary>
        /// These views are deferred LINQ queries, recomputed on each enumeration from the current
        /// Planes list, so they follow later additions or a replaced list.
        /// </summary>
        public IEnumerable<PlacementCandidate> PorPuntoBajo => Planes.Where(d => d.Origen == PlacementOrigin.PuntoBajo);
        public IEnumerable<PlacementCandidate> PorEsquina => Planes.Where(d => d.Origen == PlacementOrigin.EsquinaLibre ||
                                                                  d.Origen == PlacementOrigin.CentroLibre);
        public IEnumerable<PlacementCandidate> Fallidos => Planes.Where(d => !d.Coloca);
        public IEnumerable<PlacementCandidate> ConAviso => Planes.Where(d => d.Coloca && d.SobreAparato);
        public int PorColocar => Planes.Count(d => d.Coloca);
        /// <summary>
        /// True once at least one candidate places a point; a set made only of failures is invalid.
        /// </summary>
        public bool Valido => PorColocar > 0;
        #endregion
    }
}
