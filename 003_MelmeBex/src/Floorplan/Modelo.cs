/*
 * Holds the layout engine's data: placed pieces with their oriented boxes, candidate layouts with
 * their pieces, missing requirement names and scores, and scored groups of pieces. RoomModel is
 * built once from a plant. Its constructor turns each door into a clearance box and an entry
 * point, adds entry points along the non-wall sides, builds the navigation grid from obstacle
 * footprints, and derives size measures. OccupancyFor then marks normal-layer pieces onto a copy
 * of that grid and reuses the result until a different list or piece count is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Syneno.Motor;

namespace Floorplan
{
    /// <summary>
    /// Una familia colocada con su caja orientada (eje local X = ancho).
    /// </summary>
    public sealed class PlacedPiece
    {
        public string Requisito { get; set; } = string.Empty;
        public string Grupo { get; set; } = string.Empty;
        public FurnitureItem Modelo { get; set; } = FurnitureCatalog.Velador;
        public OrientedRect Caja { get; set; }
        public PlacedPiece? Padre { get; set; }
        public double Calidad { get; set; }

        /// <summary>
        /// Delegates to the model, so assigning a different Modelo changes the layer seen by
        /// OccupancyFor.
        /// </summary>
        public Capa Capa => Modelo.Capa;
    }

    /// <summary>Una solución candidata evaluada.</summary>
    public sealed class LayoutCandidate
    {
        public string Nombre { get; set; } = string.Empty;
        public List<PlacedPiece> Piezas { get; } = new List<PlacedPiece>();
        public List<string> Faltantes { get; } = new List<string>();
        public double Puntaje { get; set; }
        public double PesoPedido { get; set; }
        public double PesoColocado { get; set; }
        public bool HolgurasMinimas { get; set; }

        /// <summary>
        /// Only pieces whose model has CreaFamilia set are counted, so Piezas.Count can be larger.
        /// </summary>
        public int Muebles => Piezas.Count(model => model.Modelo.CreaFamilia);

        /// <summary>Copia ligera: las listas se copian, las piezas se comparten.</summary>
        public LayoutCandidate Clone()
        {
            // Because pieces are shared, moving a piece's Caja through the clone also moves it in
            // the original. Adding to or removing from either list does not affect the other.
            LayoutCandidate result = new LayoutCandidate
            {
                Nombre = Nombre,
                Puntaje = Puntaje,
                PesoPedido = PesoPedido,
                PesoColocado = PesoColocado,
                HolgurasMinimas = HolgurasMinimas
            };
            result.Piezas.AddRange(Piezas);
            result.Faltantes.AddRange(Faltantes);
            return result;
        }
    }

    /// <summary>Grupo de piezas con su puntaje y descripción.</summary>
    public sealed class PieceGroup
    {
        public List<PlacedPiece> Piezas { get; } = new List<PlacedPiece>();
        public double Puntaje { get; set; }
        public string Descripcion { get; set; } = string.Empty;
    }

    /// <summary>
    /// El escenario compilado de una planta: geometría del espacio, puertas,
    /// entradas y malla de ocupación para las consultas de choque.
    /// </summary>
    public sealed class RoomModel
    {
        public RoomModel(Room2 plant)
        {
            Planta = plant;
            foreach (Opening2 door in plant.Puertas)
            {
                // Widths of 0.3 or less, including zero or negative values, become 0.90.
                double width = door.Ancho > 0.3 ? door.Ancho : 0.90;
                // Depth is never below 0.85; width 0.9 gives 0.95. The box centre sits half that
                // depth along the door normal, so its back edge lies on the door centre. Its local
                // X runs along the door axis and its width is padded by 0.10.
                double depth = Math.Max(width, 0.8) + 0.05;
                Vector2D axis = door.Eje;
                Puertas.Add(new OrientedRect(
                    door.Centro + door.Normal * (depth * 0.5),
                    width + 0.10,
                    depth,
                    Math.Atan2(axis.Y, axis.X)));
                Entradas.Add(door.Centro + door.Normal * 0.45);
            }

            foreach (WallSegment side in plant.Lados.Where(item => !item.EsMuro))
            {
                // Stations run every 0.5 from 0.3 up to Largo − 0.3. A 1.5 side yields 0.3 and
                // 0.8, since 1.3 exceeds 1.2. Sides shorter than 0.6 add no entries.
                for (double station = 0.3; station <= side.Largo - 0.3; station += 0.5)
                {
                    Entradas.Add(side.PointAt(station) + side.Normal * 0.45);
                }
            }

            Malla = new NavigationGrid(plant, plant.Obstaculos.Select(item => item.Huella));

            // An empty contour makes these LINQ Min/Max calls throw.
            double left = plant.Contorno.Min(point => point.X);
            double right = plant.Contorno.Max(point => point.X);
            double bottom = plant.Contorno.Min(point => point.Y);
            double top = plant.Contorno.Max(point => point.Y);
            // Bounding-box diagonal with a floor of 1.0; a 4 × 3 contour gives 5.
            Diagonal = Math.Max(1.0, Math.Sqrt((right - left) * (right - left) + (top - bottom) * (top - bottom)));
            // Longest wall side; 0.1 when there are no walls or all are shorter.
            LadoMayor = Math.Max(
                0.1,
                plant.Lados.Where(item => item.EsMuro).Select(item => item.Largo).DefaultIfEmpty(0.1).Max());
            Centroide = Geometry2D.Centroid(plant.Contorno);
        }

        public Room2 Planta { get; }

        public List<OrientedRect> Puertas { get; } = new List<OrientedRect>();

        public List<Vector2D> Entradas { get; } = new List<Vector2D>();

        public NavigationGrid Malla { get; }

        public double Escala { get; set; } = 1.0;

        public double Diagonal { get; }

        public double LadoMayor { get; }

        public Vector2D Centroide { get; }

        /// <summary>
        /// The cache key is list identity plus count only.
        /// </summary>
        private List<PlacedPiece>? _cacheLista;
        private int _cacheCuenta = -1;
        private byte[]? _cacheMalla;

        /// <summary>
        /// Malla del escenario estático con las piezas de capa normal encima.
        /// Se cachea por referencia de la lista y cantidad de piezas.
        /// </summary>
        public byte[] OccupancyFor(List<PlacedPiece> ordered)
        {
            // Editing a piece's box in place, or replacing an element without changing the count,
            // leaves the earlier grid in use.
            if (_cacheMalla == null || !ReferenceEquals(ordered, _cacheLista) || ordered.Count != _cacheCuenta)
            {
                byte[] grid = Malla.CopyGrid();
                foreach (PlacedPiece prize in ordered)
                {
                    if (prize.Capa == Capa.Normal)
                    {
                        // Pieces on any other layer are left off the grid.
                        Malla.MarkBand(grid, prize.Caja, 0.28);
                    }
                }

                _cacheLista = ordered;
                _cacheCuenta = ordered.Count;
                _cacheMalla = grid;
            }
            // The cached array itself is returned, so a caller writing into it changes what later
            // calls receive.
            return _cacheMalla;
        }
    }
}
