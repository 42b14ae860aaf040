/*
 * Five concrete single-placement bonds, each pairing a BrickBond identifier with a placement and a
 * name from the string table.
 */
using MelmeBex.Models.SmartBrick;
using App.Resources;
using App.Masonry.BondBases;

#nullable enable

namespace App.Masonry.Bonds
{
    public sealed class StretcherBond : UniformCourseStrategy
    {
        /// <summary>
        /// Bond is the key under which CourseLayoutEngine registers this strategy and by which it
        /// is looked up.
        /// </summary>
        public override BrickBond Bond => BrickBond.Soga;
        public override string Nombre => StringTable.GetString579();
        protected override Colocacion Colocacion => Colocacion.Soga;
    }

    public sealed class HeaderBond : UniformCourseStrategy
    {
        public override BrickBond Bond => BrickBond.Cabeza;
        public override string Nombre => StringTable.GetCachedText9472();
        protected override Colocacion Colocacion => Colocacion.Cabeza;
    }

    public sealed class QuoinBond : UniformCourseStrategy
    {
        public override BrickBond Bond => BrickBond.Canto;
        public override string Nombre => StringTable.GetCachedText9473();
        protected override Colocacion Colocacion => Colocacion.Canto;
    }

    public sealed class SillBond : UniformCourseStrategy
    {
        public override BrickBond Bond => BrickBond.Sardinel;
        public override string Nombre => StringTable.GetCachedText9474();
        protected override Colocacion Colocacion => Colocacion.Sardinel;
        /// <summary>
        /// Sill courses are stacked without stagger, so every course starts at offset 0 and the
        /// vertical joints line up.
        /// </summary>
        protected override bool Trabado => false;
    }

    /// <summary>
    /// Uses the stretcher placement with staggering turned off, so it differs from StretcherBond
    /// only in that its vertical joints line up from course to course.
    /// </summary>
    public sealed class BlockBond : UniformCourseStrategy
    {
        public override BrickBond Bond => BrickBond.Bloque;
        public override string Nombre => StringTable.GetCachedText9475();
        protected override Colocacion Colocacion => Colocacion.Soga;
        protected override bool Trabado => false;
    }
}
