/*
 * Base for single-placement bonds: every course holds one piece, repeated at a module equal to the
 * piece's along-wall length plus the horizontal joint. When the bond is staggered, odd courses
 * shift by half a module.
 */
using MelmeBex.Models.SmartBrick;
using App.Masonry;

#nullable enable

namespace App.Masonry.BondBases
{
    /// <summary>
    /// Aparejo simple: una sola colocación, todas las hiladas iguales salvo
    /// el medio-avance de la trabada. El patrón no cambia con la longitud de
    /// muro (la interrupción en jambas es un clipping en el motor), por lo
    /// que el módulo del patrón es l + junta.
    /// </summary>
    public abstract class UniformCourseStrategy : BrickBondStrategy
    {
        protected abstract Colocacion Colocacion { get; }

        /// <summary>Sardinel no traba: todas las hiladas en línea (junta a hueso).</summary>
        protected virtual bool Trabado => true;

        public override double GetThickness(Ladrillo l) => l.EspesorDe(Colocacion);

        public override HiladaPatron BuildCourse(int ordinal, Ladrillo l)
        {
            var step = l.LargoAlong(Colocacion) + l.JuntaH;
            // Example: a length along the wall of 0.24 and a joint of 0.01 give a module of 0.25.
            // Course 1 then starts at 0.125 and course 2 back at 0. With Trabado false, every
            // course starts at 0.
            return new HiladaPatron
            {
                Modulo = step,
                Arranque = (Trabado && ordinal % 2 != 0) ? step / 2.0 : 0.0,
                Alto = l.AltoDe(Colocacion),
                Piezas = { BrickBondStrategy.CreatePiece(l, Colocacion, 0, 0) },
            };
        }
    }
}
