/*
 * What the automatic rebar job reads from one piece before proposing its steel, in mm: columns and
 * piles give plan width/depth and height as length; beams width, depth, length; footings and slabs
 * plan width/length and thickness as depth; walls thickness as width, height as depth; plates plan
 * length as width, thickness as depth; stairs flight width, span and waist. Also the gross section
 * area, the section shape of columns and the bar sizes the document holds.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    public sealed class FormaDeRefuerzo
    {
        public TipoDePieza Tipo { get; set; }
        public double AnchoMm { get; set; }
        public double PeraltoMm { get; set; }
        public double LargoMm { get; set; }
        public double AreaMm2 { get; set; }
        public bool Circular { get; set; }
        public RalnoVan.Helpers.TipoDeSeccion Seccion { get; set; } = RalnoVan.Helpers.TipoDeSeccion.Rectangular;
        /// <summary>Longest hooked leg that fits in the piece, in mm; 0 when unknown.</summary>
        public double PataMaximaMm { get; set; }
        public IReadOnlyList<BarSize> Barras { get; set; } = new List<BarSize>();

        /// <summary>
        /// Clear cover in mm for the kind of piece: 75 against soil (footings, piles), 40 for
        /// columns, beams and plates, 25 for walls and stairs, 20 for slabs.
        /// </summary>
        public double Recubrimiento(TipoDePieza tipo) => tipo switch
        {
            TipoDePieza.Zapata or TipoDePieza.Pilote => 75,
            TipoDePieza.Columna or TipoDePieza.Viga or TipoDePieza.Placa => 40,
            TipoDePieza.Losa => 20,
            _ => 25
        };
    }
}
