/*
 * Base and concrete bonds whose courses combine pairs of stretchers laid side by side with courses
 * of headers, in a wall one brick length thick. Validate rejects bricks whose two widths plus
 * joint exceed that length. BuildCourseWithOffset and BuildHeaderCourse produce the two course
 * kinds, and each subclass picks between them by course index.
 */
using System;
using MelmeBex.Models.SmartBrick;
using App.Resources;
using App.Masonry;
using App.Masonry.BondBases;

#nullable enable

namespace App.Masonry.BondBases
{
    /// <summary>
    /// Aparejos que alternan hiladas de sogas y de tizones (Inglés/Holandés/
    /// Flamenco/Americano). El espesor del muro es el largo del ladrillo;
    /// dos anchos más la junta deben caber en él.
    /// </summary>
    public abstract class AlternatingCourseStrategy : BrickBondStrategy
    {
        public override double GetThickness(Ladrillo l) => l.Largo;

        public override string? Validate(Ladrillo l)
        {
            var grosor = 2 * l.Ancho + l.JuntaH;
            // A tolerance of 0.005 lets the pair run slightly past the length. Example: length
            // 0.24, width 0.115 and joint 0.01 give 0.24, which passes; width 0.12 gives 0.25,
            // which fails by 0.01.
            if (grosor <= l.Largo + 0.005) return null;
            // The message is filled with the bond name, the brick length, width and joint, the
            // required thickness, the available length and the excess.
            return string.Format(
                StringTable.GetString9385(),
                Nombre, l.Largo, l.Ancho, l.JuntaH, grosor, l.Largo, grosor - l.Largo);
        }

        /// <summary>
        /// Hilada de dos sogas en paralelo, desplazadas ±gap respecto al eje
        /// para ocupar todo el espesor del muro.
        /// </summary>
        protected HiladaPatron BuildCourseWithOffset(Ladrillo l, double arranque)
        {
            var grosor = GetThickness(l);
            // gap centres each stretcher in its half of the wall. With thickness 0.24 and width
            // 0.115, gap is 0.0625, so the rows sit at ±0.0625 and their outer faces land on the
            // wall faces at ±0.12.
            var gap = (grosor - l.Ancho) / 2.0;
            return new HiladaPatron
            {
                Modulo = l.Largo + l.JuntaH,
                Arranque = arranque,
                Alto = l.Alto,
                Piezas =
                {
                    BrickBondStrategy.CreatePiece(l, Colocacion.Soga, 0, -gap),
                    BrickBondStrategy.CreatePiece(l, Colocacion.Soga, 0, +gap),
                }
            };
        }

        /// <summary>
        /// One header per module of width plus joint, centred on the axis. The start offset is
        /// Largo/4 − Ancho/2, for example 0.06 − 0.0575 = 0.0025 for a 0.24 × 0.115 brick.
        /// </summary>
        protected HiladaPatron BuildHeaderCourse(Ladrillo l) => new HiladaPatron
        {
            Modulo = l.Ancho + l.JuntaH,
            Arranque = l.Largo / 4.0 - l.Ancho / 2.0,
            Alto = l.Alto,
            Piezas = { BrickBondStrategy.CreatePiece(l, Colocacion.Cabeza, 0, 0) }
        };
    }
}

namespace App.Masonry.Bonds
{
    public sealed class EnglishBond : AlternatingCourseStrategy
    {
        public override BrickBond Bond => BrickBond.Ingles;
        public override string Nombre => StringTable.GetCachedText9476();

        /// <summary>
        /// Even courses are stretcher pairs starting at 0, and odd courses are headers.
        /// </summary>
        public override HiladaPatron BuildCourse(int ordinal, Ladrillo l)
            => ordinal % 2 == 0 ? BuildCourseWithOffset(l, 0) : BuildHeaderCourse(l);
    }

    public sealed class DutchBond : AlternatingCourseStrategy
    {
        public override BrickBond Bond => BrickBond.Holandes;
        public override string Nombre => StringTable.GetCachedText9477();

        public override HiladaPatron BuildCourse(int ordinal, Ladrillo l)
        {
            if (ordinal % 2 != 0) return BuildHeaderCourse(l);
            var step = l.Largo + l.JuntaH;
            // Stretcher courses are ordinals 0, 2, 4, 6. Because ordinal/2 alternates between even
            // and odd, courses 2 and 6 shift by half a module while 0 and 4 do not.
            return BuildCourseWithOffset(l, (ordinal / 2 % 2 == 1) ? step / 2.0 : 0.0);
        }
    }

    public sealed class FlemishBond : AlternatingCourseStrategy
    {
        public override BrickBond Bond => BrickBond.Flamenco;
        public override string Nombre => StringTable.GetCachedText9478();

        public override HiladaPatron BuildCourse(int ordinal, Ladrillo l)
        {
            var grosor = GetThickness(l);
            var gap = (grosor - l.Ancho) / 2.0;
            // One period holds a stretcher pair and then a header, each followed by its joint:
            // 0.24 + 0.01 + 0.115 + 0.01 = 0.375. Odd courses start half a period later, at
            // 0.1875.
            var period = l.Largo + l.JuntaH + (l.Ancho + l.JuntaH);
            // The header is placed at Largo + JuntaH, right after the stretcher pair and its
            // joint, and sits centred on the axis.
            return new HiladaPatron
            {
                Modulo = period,
                Arranque = (ordinal % 2 == 0) ? 0 : period / 2.0,
                Alto = l.Alto,
                Piezas =
                {
                    BrickBondStrategy.CreatePiece(l, Colocacion.Soga, 0, -gap),
                    BrickBondStrategy.CreatePiece(l, Colocacion.Soga, 0, +gap),
                    BrickBondStrategy.CreatePiece(l, Colocacion.Cabeza, l.Largo + l.JuntaH, 0),
                }
            };
        }
    }

    public sealed class StretcherEveryNthBond : AlternatingCourseStrategy
    {
        public const int HiladasDeSogaPorDefecto = 5;
        private readonly int _cada;

        public StretcherEveryNthBond() : this(HiladasDeSogaPorDefecto) { }
        /// <summary>
        /// _cada is the cycle length: the given number of stretcher courses, at least 1, plus one
        /// header course. The default gives 6.
        /// </summary>
        public StretcherEveryNthBond(int hiladasDeSoga) => _cada = Math.Max(1, hiladasDeSoga) + 1;

        public override BrickBond Bond => BrickBond.Americano;
        public override string Nombre => StringTable.GetCachedText9479();

        public override HiladaPatron BuildCourse(int ordinal, Ladrillo l)
        {
            // The last course of each cycle is headers; with _cada 6, these are ordinals 5, 11, 17
            // and so on.
            if (ordinal % _cada == _cada - 1) return BuildHeaderCourse(l);
            var step = l.Largo + l.JuntaH;
            // Stretcher courses stagger by the parity of the ordinal itself, not by their position
            // within the cycle.
            return BuildCourseWithOffset(l, ordinal % 2 != 0 ? step / 2.0 : 0.0);
        }
    }
}
