/*
 * Holds a wall's reinforcement plan: bars of the section grouped by GrupoMuro, editable handles,
 * and the effective values of the parameters. Bars shaped as section bars are counted by quantity
 * along the wall with PlanArmadoMuro.Cantidad. The other bars are treated as longitudinal, one per
 * trace point, split into commercial lengths by PlanArmadoMuro.Tramos. Piezas and PesoKg follow
 * this same split, so both should be called with the same length, end cover and commercial length.
 */
namespace RalnoVan.Services.MuroEspecial
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Una barra del plano del muro, con su trazo en la sección.
    /// </summary>
    public sealed class BarraPlan
    {
        public GrupoMuro Grupo { get; set; }
        public FormaBarra Forma { get; set; }
        // Grupo que gobierna a éste.
        public GrupoMuro Controlador => ArmadoMuroConfig.Controlador( Grupo );
        public double Diametro { get; set; }
        public double Separacion { get; set; }
        public double Desfase { get; set; }
        public List<PuntoMuro> Puntos { get; set; } = new List<PuntoMuro>();

        /// <summary>
        /// Adds the Distancia between consecutive points. A trace with fewer than two points gives
        /// 0.
        /// </summary>
        public double LongitudTrazo()
        {
            double l = 0;
            for ( int k = 0; k + 1 < Puntos.Count; k++ )
                l += Puntos[ k ].Distancia( Puntos[ k + 1 ] );
            return l;
        }
    }

    /// <summary>Manija editable de un parámetro del plano.</summary>
    public sealed class ManijaPlan
    {
        public ParametroMuro Parametro { get; set; }
        public GrupoMuro Grupo { get; set; }
        public PuntoMuro Punto { get; set; }
        public PuntoMuro Eje { get; set; }
        public double Valor { get; set; }
        public double Minimo { get; set; }
        public double Maximo { get; set; }
        public bool Automatico { get; set; }
    }

    /// <summary>
    /// El plano de armado del muro: sus barras, grupo por grupo, con sus
    /// manijas.
    /// </summary>
    public sealed class PlanMuro
    {
        public List<BarraPlan> Barras { get; } = new List<BarraPlan>();
        public List<ManijaPlan> Manijas { get; } = new List<ManijaPlan>();
        /// <summary>
        /// Valores efectivos de los parámetros usados por el plano.
        /// </summary>
        public Dictionary<ParametroMuro, double> Efectivos { get; } =
            new Dictionary<ParametroMuro, double>();

        /// <summary>
        /// The filter is lazy, so it reflects bars added to Barras after the call.
        /// </summary>
        public IEnumerable<BarraPlan> De( GrupoMuro grupo ) =>
            Barras.Where( b => b.Grupo == grupo );

        /// <summary>
        /// Piezas del plano: las barras de sección por cantidad a lo largo
        /// del muro, las longitudinales por sus tramos comerciales.
        /// </summary>
        public int Piezas( double largo, double recExtremos, double comercial,
            double traslapeLong )
        {
            // Each point of a longitudinal bar is one run along the wall, over the length less the
            // cover at both ends. Each run adds as many pieces as there are commercial lengths in
            // it.
            int n = 0;
            foreach ( var b in Barras )
            {
                if ( b.Forma == FormaBarra.Seccion )
                    n += PlanArmadoMuro.Cantidad( largo, recExtremos, b );
                else
                    n += b.Puntos.Count
                        * PlanArmadoMuro.Tramos( largo - 2 * recExtremos,
                                                 comercial, traslapeLong );
            }
            return n;
        }

        /// <summary>
        /// Peso por densidad: 0.00617 d^2 kg/m, d en milímetros. Las
        /// longitudinales suman los traslapes entre tramos; las de
        /// sección, su trazo por la cantidad a lo largo del muro.
        /// </summary>
        public double PesoKg( double largo, double recExtremos, double comercial,
            System.Func<double, double> traslape )
        {
            double kg = 0;
            foreach ( var b in Barras )
            {
                // At a diameter of 12 this gives 0.00617 × 144 ≈ 0.888 kg per metre.
                double porMetro = 0.00617 * b.Diametro * b.Diametro;
                double m;
                if ( b.Forma == FormaBarra.Seccion )
                {
                    m = PlanArmadoMuro.Cantidad( largo, recExtremos, b )
                        * b.LongitudTrazo() / 1000;
                }
                else
                {
                    // The usable length is clamped at zero, so end covers longer than the wall
                    // give no negative length.
                    double util = System.Math.Max( 0, largo - 2 * recExtremos );
                    double t = traslape( b.Diametro );
                    int tramos = PlanArmadoMuro.Tramos( util, comercial, t );
                    // Each point adds the usable length plus one lap per joint. For example, 11000
                    // usable with 2 commercial lengths and a 600 lap gives 11600, or 11.6 m, per
                    // point.
                    m = b.Puntos.Count * ( util + ( tramos - 1 ) * t ) / 1000;
                }
                kg += porMetro * m;
            }
            return kg;
        }
    }
}
