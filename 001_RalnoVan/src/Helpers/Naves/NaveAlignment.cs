/*
 * How a shed lies on its picked supports: the plan origin and the two axes (length, along which the
 * frames follow one another, and span, across which each frame stands), the span, the stations of
 * the frames the supports already fix, and what the placed columns fix of the shed's height and slope.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.Naves
{
    public sealed class NaveAlignment
    {
        /// <summary>Plan corner of the shed: first station, first side.</summary>
        public XYZ Origen { get; set; } = XYZ.Zero;
        /// <summary>Unit plan direction along the shed (frame to frame).</summary>
        public XYZ EjeLargo { get; set; } = XYZ.BasisX;
        /// <summary>Unit plan direction across the shed (side to side).</summary>
        public XYZ EjeLuz { get; set; } = XYZ.BasisY;
        public double LuzFt { get; set; }
        public double LargoFt => Estaciones.Count == 0 ? 0 : Estaciones[Estaciones.Count - 1];
        /// <summary>Distances from the origin, along the shed, of the rows of supports (first is 0).</summary>
        public List<double> Estaciones { get; } = new List<double>();
        /// <summary>Elevation the columns stand on (lowest support foot).</summary>
        public double BaseZ { get; set; }
        /// <summary>Eave elevations of the first and second side when placed columns give them.</summary>
        public double? AleroLado1Z { get; set; }
        public double? AleroLado2Z { get; set; }

        /// <summary>More than the two end rows: the frames in between stand where the supports are.</summary>
        public bool HasRealIntermediateFrames => Estaciones.Count > 2;
        public bool EaveFromRealColumns => AleroLado1Z.HasValue || AleroLado2Z.HasValue;
        /// <summary>Slope, in percent, of a roof between columns of different height on the two sides.</summary>
        public double? SlopeFromColumnsPct { get; set; }
    }
}
