/*
 * Sizes the parts of a beam-column connection detail from both profiles, the node position and the
 * connection type, and returns them in feet as a DetalleNudo ready for drawing. All rules work in
 * millimetres and convert once at the end. Bolt diameter and bolt rows follow the deeper of the
 * two profiles, while haunch and plate sizes follow the beam. A bolt can also be turned into a
 * round-bar profile so it is drawn and weighed like any member.
 */
using Autodesk.Revit.DB;
using System;
using RalnoVan.Models;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Reglas de dimensionado de los detalles de nudo.
    ///
    /// Son reglas CONSTRUCTIVAS, no resistentes.
    /// </summary>
    public static class NaveConexionReglas
    {
        /// <summary>Pies en un milímetro.</summary>
        private const double Ft = 0.0032808398950131233;

        /// <summary>
        /// Diámetro del perno según el canto de referencia del nudo.
        /// </summary>
        private static double DiametroPernoMm(double cantoMm)
            => cantoMm <= 200 ? 16 : cantoMm <= 300 ? 20 : cantoMm <= 400 ? 22 : 24;

        /// <summary>
        /// Filas de pernos según el canto de la viga: con el canto crecen los brazos de
        /// palanca y el volcado, y hace falta una fila más.
        /// </summary>
        private static int FilasPernos(double cantoMm)
            => cantoMm <= 300 ? 3 : cantoMm <= 450 ? 4 : 5;

        /// <summary>
        /// Resuelve la geometría del detalle de nudo.
        /// </summary>
        public static DetalleNudo Resolver(
            NaveNudo nudo, NavePerfil viga, NavePerfil columna,
            RalnoVan.Models.NaveConnectionType tipo)
        {
            // Taking the larger depth lets a deep column drive the bolts under a shallow beam. For
            // example, a 250 mm beam on a 350 mm column gives 22 mm bolts in 4 rows.
            double hRef    = Math.Max(viga.HMm, columna.HMm);
            double diam    = DiametroPernoMm(hRef);
            // At the ridge (Cumbrera) the haunch is 1.5 beam depths long and as deep as the beam.
            // Elsewhere it is 1.0 depth long and 0.6 deep.
            double largo   = nudo == NaveNudo.Cumbrera ? 1.5 : 1.0;
            double canto   = nudo == NaveNudo.Cumbrera ? 1.0 : 0.6;
            double cartela = viga.HMm * canto;                   // canto vertical de la cartela

            // Placa de unión: el ancho del ala más 20 mm a cada lado, y un alto que cubre
            // la viga, la cartela y cuatro diámetros de perno.
            double anchoPlaca = viga.BMm + 40;
            // Example: a 300×150 beam at an eaves node, with a column no deeper than the beam,
            // gets 20 mm bolts, a 180 mm haunch and a plate 190 wide by 300+180+80 = 560 mm tall.
            double altoPlaca  = viga.HMm + cartela + 4 * diam;

            // Any type other than Apernada is treated as welded.
            bool apernada = tipo == NaveConnectionType.Apernada;

            // Floors apply in millimetres: haunch web 6, flange 8, stiffener 8, and weld leg 5 or
            // 0.7 of the thinner beam plate. Bolt length is two plate thicknesses plus three
            // diameters, so a 20 mm bolt gives 40+60 = 100 mm. Bolt data is filled even for welded
            // joints.
            return new DetalleNudo
            {
                Apernada = apernada,

                CartelaLargoFt   = viga.HMm * largo * Ft,
                CartelaCantoFt   = cartela * Ft,
                CartelaAlmaFt    = Math.Max(viga.TwMm, 6.0) * Ft,
                CartelaAlaFt     = Math.Max(viga.TfMm, 8.0) * Ft,

                // Placa: nunca por debajo de 12 mm ni del diámetro del perno.
                PlacaEspesorFt   = Math.Max(12.0, diam) * Ft,
                PlacaAnchoFt     = anchoPlaca * Ft,
                PlacaAltoFt      = altoPlaca * Ft,

                PernosFilas      = FilasPernos(hRef),
                PernosColumnas   = 2,
                PernoDiamFt      = diam * Ft,
                PernoLargoFt     = (Math.Max(12.0, diam) * 2 + 3 * diam) * Ft,
                RigidizadorEspesorFt = Math.Max(columna.TwMm, 8.0) * Ft,
                SoldaduraLadoFt  = Math.Max(5.0, 0.7 * Math.Min(viga.TfMm, viga.TwMm)) * Ft,
            };
        }

        /// <summary>
        /// Perfil "virtual" de barra redonda que representa al perno.
        /// </summary>
        public static NavePerfil PerfilPerno(double diamFt)
            => new NavePerfil
            {
                Nombre = $"Ø{diamFt / Ft:0} mm",
                Familia = "Ø",
                Forma = PerfilForma.BarraRedonda,
                HMm = diamFt / Ft, BMm = diamFt / Ft, TfMm = diamFt / Ft, TwMm = diamFt / Ft,
                KgPorMetro = Math.PI * Math.Pow(diamFt / Ft / 2000.0, 2) * 7850,
            };
    }
}
