/*
 * Defines the base for bond strategies. Each strategy maps a brick to a wall thickness, an
 * optional validation message and, for each course index, a course pattern built from pieces.
 * Subclasses supply Bond, Nombre, GetThickness and BuildCourse. CreatePiece is the shared helper
 * that sizes a piece from the brick for a given placement.
 */
using MelmeBex.Models.SmartBrick;
using App.BrickEdges;

#nullable enable

namespace App.Masonry
{
    /// <summary>
    /// Estrategia de aparejo (patrón de hiladas). Ejecución pura: sin estado
    /// mutable, sin efectos colaterales, sin tocar la API (NFR-4 / FR-3).
    /// </summary>
    public abstract class BrickBondStrategy : IBondStrategy
    {
        /// <summary>Identificador fuerte del aparejo (sustituye al nombre-string).</summary>
        public abstract BrickBond Bond { get; }

        /// <summary>Nombre para UI y mensajes.</summary>
        public abstract string Nombre { get; }

        /// <summary>Espesor del muro resultante al usar este aparejo.</summary>
        public abstract double GetThickness(Ladrillo l);

        /// <summary>
        /// Determinista por (índice de hilada, pieza).
        /// </summary>
        public abstract HiladaPatron BuildCourse(int ordinal, Ladrillo l);

        /// <summary>Validación previa de la pieza; devuelve null si es válida.</summary>
        public virtual string? Validate(Ladrillo l) => null;

        /// <summary>
        /// Desde is the piece's start within the module and Perp its offset across the wall.
        /// Length, thickness and height all come from the brick for placement c, so a piece's size
        /// always follows its placement rather than being set by the caller.
        /// </summary>
        protected static PiezaHilada CreatePiece(
            Ladrillo l, Colocacion c, double desde, double perp) => new PiezaHilada
            {
                Desde = desde,
                Perp = perp,
                Colocacion = c,
                Largo = l.LargoAlong(c),
                Espesor = l.EspesorDe(c),
                Alto = l.AltoDe(c),
            };
    }
}
