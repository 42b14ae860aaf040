/*
 * Converts the panel's foot inputs into metric formwork systems and pour or load conditions, runs
 * the matching design routine and converts the resulting spacings back to feet. Each public method
 * follows the same order: reject null, convert and clamp lengths to minimums, replace zero or
 * negative settings with defaults, build the system and condition objects, call the designer, then
 * map the result. Every timber part is given MaderaEstructural.GrupoC whatever the input.
 * Pressures and loads in kPa pass through without conversion. The only shared state is the
 * constants.
 */
using System;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Adaptador de diseño de encofrados para el panel PuenteApp. Recibe los datos del panel
    /// (todo en pies) y produce los resultados, también en pies. La lógica de ingeniería vive
    /// en el diseño de encofrados, así que aquí sólo se traduce y se convierten unidades.
    /// </summary>
    public static class PuenteDisenoEncofrado
    {
        /// <summary>
        /// FtAM is the exact feet-to-meters factor and MAFt is its reciprocal, so a length survives
        /// the round trip: 2 ft becomes 0.6096 m and comes back as 2 ft.
        /// </summary>
        const double FtAM = 0.3048;
        const double MAFt = 3.280839895013123;
        /// <summary>
        /// These floors are in meters and are applied after conversion, so a zero or tiny panel
        /// value reaches the designer as 0.012 m or 0.038 m, never as a zero-size section.
        /// </summary>
        const double MinEspesorForroM = 0.012;
        const double MinDimBarroteM = 0.038;
        const double MinDimSoleraM = 0.038;      // mínimo genérico

        // ===================== VERTICAL =====================

        public static SalidaDisenoVertical Vertical(EntradaDisenoVertical e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));

            // A zero or negative height becomes 0.10 m rather than zero.
            var alturaVaciadoM = Math.Max(e.AlturaFt * FtAM, 0.10);
            var forroM = Math.Max(e.EspesorForroFt * FtAM, MinEspesorForroM);
            // Both sections go through SeccionOrientada, so the order in which the panel gives the
            // two dimensions does not change the design.
            var barrote = SeccionOrientada(e.BarroteDim1Ft, e.BarroteDim2Ft, MinDimBarroteM);
            var solera = SeccionOrientada(e.SoleraDim1Ft, e.SoleraDim2Ft, MinDimSoleraM);

            // The sheathing is modelled as a 1.0 m wide strip of thickness forroM. The SoleraDoble
            // flag chooses between the double and the single waler material.
            var sistema = new SistemaVertical
            {
                Forro = new SeccionRectangular(1.0, forroM),
                MaterialForro = MaderaEstructural.GrupoC,
                Barrote = barrote,
                MaterialBarrote = MaderaEstructural.GrupoC,
                Solera = solera,
                MaterialSoleraDoble = e.SoleraDoble ? MaterialSolera.Doble : MaterialSolera.Simple,
                MaterialSoleraMadera = MaderaEstructural.GrupoC,
                // 0 → valores por defecto (35 kN, L/360).
                CapacidadTiranteN = e.CapacidadTiranteN <= 0 ? 35000.0 : e.CapacidadTiranteN,
                RelacionDeflexion = e.RelacionDeflexion <= 0 ? 360.0 : e.RelacionDeflexion,
            };

            // Only rate and density get defaults (2.0 and 2400). Temperature and Quimica pass
            // through as given, so a temperature of 0 is used literally.
            var cond = new CondicionesVaciado
            {
                Forma = e.Forma,
                VelocidadVaciadoMH = e.VelocidadVaciadoMH <= 0 ? 2.0 : e.VelocidadVaciadoMH,
                TemperaturaC = e.TemperaturaC,
                AlturaVaciadoM = alturaVaciadoM,
                DensidadKgM3 = e.DensidadKgM3 <= 0 ? 2400.0 : e.DensidadKgM3,
                Quimica = e.Quimica,
            };

            // The result's spacings are in meters and are converted with MAFt. The pressure stays
            // in kPa.
            var r = DisenoEncofradoVertical.Disenar(sistema, cond);

            return new SalidaDisenoVertical
            {
                SepBarrotesFt = r.SepBarrotesM * MAFt,
                SepSolerasFt = r.SepSolerasM * MAFt,
                SepTirantesFt = r.SepTirantesM * MAFt,
                PresionKPa = r.Presion.PresionKPa,
                TiranteCumple = r.TiranteCumple,
                Memoria = r.Memoria,
            };
        }

        // ===================== COLUMNA =====================

        public static SalidaDisenoColumna Columna(EntradaDisenoColumna e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));

            var alturaVaciadoM = Math.Max(e.AlturaFt * FtAM, 0.10);
            // These are the same clamps as in Vertical. A column system takes only sheathing and a
            // deflection ratio, with no stud, waler or tie inputs.
            var forroM = Math.Max(e.EspesorForroFt * FtAM, MinEspesorForroM);

            var sistema = new SistemaColumna
            {
                Forro = new SeccionRectangular(1.0, forroM),
                MaterialForro = MaderaEstructural.GrupoC,
                RelacionDeflexion = e.RelacionDeflexion <= 0 ? 360.0 : e.RelacionDeflexion,
            };

            // The form type is fixed to Columna and ignores any shape in the input.
            var cond = new CondicionesVaciado
            {
                Forma = TipoFormaVaciado.Columna,
                VelocidadVaciadoMH = e.VelocidadVaciadoMH <= 0 ? 2.0 : e.VelocidadVaciadoMH,
                TemperaturaC = e.TemperaturaC,
                AlturaVaciadoM = alturaVaciadoM,
                DensidadKgM3 = e.DensidadKgM3 <= 0 ? 2400.0 : e.DensidadKgM3,
                Quimica = e.Quimica,
            };

            var r = DisenoEncofradoColumna.Disenar(sistema, cond);

            return new SalidaDisenoColumna
            {
                SepBarrotesFt = r.SepBarrotesM * MAFt,
                PresionKPa = r.Presion.PresionKPa,
                Memoria = r.Memoria,
            };
        }

        // ===================== FONDO =====================

        public static SalidaDisenoFondo Fondo(EntradaDisenoFondo e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));

            // The beam width and depth have a floor of 0.050 m and the prop height a floor of 0.20
            // m. A zero input therefore still yields a positive geometry.
            var anchoViga = Math.Max(e.AnchoVigaFt * FtAM, 0.050);
            var peralt = Math.Max(e.PeraltVigaFt * FtAM, 0.050);
            var espFondo = Math.Max(e.EspesorFondoFt * FtAM, MinEspesorForroM);
            var alturaPuntal = Math.Max(e.AlturaPuntalFt * FtAM, 0.20);

            // The bottom board's width equals the beam width. A negative overhang is clamped to 0.
            var sistema = new SistemaFondo
            {
                AnchoVigaM = anchoViga,
                PeraltVigaM = peralt,
                Fondo = new SeccionRectangular(anchoViga, espFondo),
                MaterialFondo = MaderaEstructural.GrupoC,
                Cabezal = SeccionOrientada(e.CabezalDim1Ft, e.CabezalDim2Ft, MinDimBarroteM),
                MaterialCabezal = MaderaEstructural.GrupoC,
                Puntal = SeccionOrientada(e.PuntalDim1Ft, e.PuntalDim2Ft, MinDimBarroteM),
                MaterialPuntal = MaderaEstructural.GrupoC,
                AlturaPuntalM = alturaPuntal,
                VoladizoCabezalM = Math.Max(0.0, e.VoladizoCabezalFt * FtAM),
                RelacionDeflexion = e.RelacionDeflexion <= 0 ? 360.0 : e.RelacionDeflexion,
                FactorSeguridadPandeo = e.FactorSeguridadPandeo <= 1 ? 3.0 : e.FactorSeguridadPandeo,
                CoefLongitudEfectiva = e.CoefLongitudEfectiva <= 0 ? 1.0 : e.CoefLongitudEfectiva,
            };

            // Negative loads are clamped to zero, but a zero load is kept as zero and not
            // defaulted.
            var cond = new CondicionesCargaFondo
            {
                DensidadKgM3 = e.DensidadKgM3 <= 0 ? 2400.0 : e.DensidadKgM3,
                PesoEncofradoKPa = Math.Max(0.0, e.PesoEncofradoKPa),
                SobrecargaObraKPa = Math.Max(0.0, e.SobrecargaObraKPa),
            };

            var r = DisenoEncofradoFondo.Disenar(sistema, cond);

            return new SalidaDisenoFondo
            {
                SepCabezalesFt = r.SepCabezalesM * MAFt,
                CargaKPa = r.CargaKPa,
                PuntalCumple = r.UtilizacionPuntal <= 1.0,
                CabezalCumple = r.CabezalCumple,
                GobiernaPandeo = r.PuntalGobiernaPandeo,
                Memoria = r.Memoria,
            };
        }

        // El panel da la sección como (dim1 × dim2) sin imponer orientación; se reordena
        // aquí para que Dim1 ≤ Dim2 (las piezas entran siempre de canto) antes del diseño.
        static SeccionRectangular SeccionOrientada(double d1Ft, double d2Ft, double minM)
        {
            // Example: inputs 0.33 ft and 0.125 ft give 0.1006 m and 0.0381 m. The result is Dim1
            // = 0.0381 and Dim2 = 0.1006. Two zero inputs give a square minM × minM section.
            var a = Math.Max(d1Ft * FtAM, minM);
            var b = Math.Max(d2Ft * FtAM, minM);
            var dim1 = Math.Min(a, b);
            var dim2 = Math.Max(a, b);
            return new SeccionRectangular(dim1, dim2);
        }
    }
}
