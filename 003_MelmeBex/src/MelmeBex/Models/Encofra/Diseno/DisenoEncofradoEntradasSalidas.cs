/*
 * Holds plain input and output records for three formwork designs: vertical wall or column
 * sheathing, column sheathing, and beam-bottom sheathing. The inputs mix geometry in feet with
 * fresh-concrete state and loads in metric units. The outputs carry spacings in feet, a pressure
 * or load in kPa, pass/fail flags and a text calculation record. The records contain no logic;
 * every value is a settable property with a default where one is given.
 */
namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Entrada del diseño del forro vertical: geometría en pies (ft) y estado
    /// fresco del concreto en unidades métricas.
    /// </summary>
    public sealed class EntradaDisenoVertical
    {
        #region PARÁMETROS DE ENTRADA

        /// <summary>
        /// Geometry and section dimensions are in feet, unlike the metric fresh-state properties
        /// below.
        /// </summary>
        public double AlturaFt { get; set; }
        public double EspesorForroFt { get; set; }
        public double BarroteDim1Ft { get; set; }
        public double BarroteDim2Ft { get; set; }
        public double SoleraDim1Ft { get; set; }
        public double SoleraDim2Ft { get; set; }
        public bool SoleraDoble { get; set; } = true;
        /// <summary>
        /// The default of 35000 is in whatever unit the tie check compares against.
        /// </summary>
        public double CapacidadTiranteN { get; set; } = 35000;
        public double RelacionDeflexion { get; set; } = 360;

        #endregion

        #region PARÁMETROS DE ESTADO FRESCO (ACI 347)

        /// <summary>
        /// These match, in name and unit, the values Calcular reads: m/h, °C and kg/m³. The
        /// defaults give Cw = 1 and, for a wall, about 1018 psf (48.8 kPa) before clamping.
        /// </summary>
        public double VelocidadVaciadoMH { get; set; } = 2;
        public double TemperaturaC { get; set; } = 20;
        public double DensidadKgM3 { get; set; } = 2400;
        public QuimicaConcreto Quimica { get; set; } = QuimicaConcreto.TipoIaIIISinRetardante;
        /// <summary>
        /// Forma selects between the column formula and the wall rate bands in PsfDesde.
        /// </summary>
        public TipoFormaVaciado Forma { get; set; } = TipoFormaVaciado.Muro;

        #endregion
    }

    /// <summary>Resultado del diseño del forro vertical.</summary>
    public sealed class SalidaDisenoVertical
    {
        public double SepBarrotesFt { get; set; }

        public double SepSolerasFt { get; set; }

        public double SepTirantesFt { get; set; }

        /// <summary>
        /// Reported in kPa, the same unit as ResultadoPresion.PresionKPa.
        /// </summary>
        public double PresionKPa { get; set; }

        public bool TiranteCumple { get; set; }

        /// <summary>Memoria de cálculo.</summary>
        public string Memoria { get; set; } = "";
    }

    /// <summary>Entrada del diseño del forro de columna.</summary>
    public sealed class EntradaDisenoColumna
    {
        #region PARÁMETROS DE ENTRADA

        public double AlturaFt { get; set; }
        public double EspesorForroFt { get; set; }
        public double RelacionDeflexion { get; set; } = 360;

        #endregion

        #region PARÁMETROS DE ESTADO FRESCO (ACI 347)

        /// <summary>
        /// The column input has no Forma property, unlike the vertical input; only the pour
        /// conditions and chemistry are given.
        /// </summary>
        public double VelocidadVaciadoMH { get; set; } = 2;
        public double TemperaturaC { get; set; } = 20;
        public double DensidadKgM3 { get; set; } = 2400;
        public QuimicaConcreto Quimica { get; set; } = QuimicaConcreto.TipoIaIIISinRetardante;

        #endregion
    }

    /// <summary>Resultado del diseño del forro de columna.</summary>
    public sealed class SalidaDisenoColumna
    {
        public double SepBarrotesFt { get; set; }

        public double PresionKPa { get; set; }

        /// <summary>Memoria de cálculo.</summary>
        public string Memoria { get; set; } = "";
    }

    /// <summary>Entrada del diseño del forro inferior (fondo de viga).</summary>
    public sealed class EntradaDisenoFondo
    {
        #region PARÁMETROS DE ENTRADA

        /// <summary>
        /// Beam width, depth and member sizes are in feet, while density is in kg/m³ and the
        /// formwork self-weight and construction live load are in kPa.
        /// </summary>
        public double AnchoVigaFt { get; set; }
        public double PeraltVigaFt { get; set; }
        public double EspesorFondoFt { get; set; }
        public double CabezalDim1Ft { get; set; }
        public double CabezalDim2Ft { get; set; }
        public double PuntalDim1Ft { get; set; }
        public double PuntalDim2Ft { get; set; }
        public double AlturaPuntalFt { get; set; }
        public double VoladizoCabezalFt { get; set; }
        public double RelacionDeflexion { get; set; } = 360;
        /// <summary>
        /// The buckling safety factor defaults to 3 and the effective-length coefficient to 1.
        /// </summary>
        public double FactorSeguridadPandeo { get; set; } = 3;
        public double CoefLongitudEfectiva { get; set; } = 1;
        public double DensidadKgM3 { get; set; } = 2400;
        public double PesoEncofradoKPa { get; set; } = 0.5;
        public double SobrecargaObraKPa { get; set; } = 2.4;

        #endregion
    }

    /// <summary>Resultado del diseño del forro inferior.</summary>
    public sealed class SalidaDisenoFondo
    {
        public double SepCabezalesFt { get; set; }

        /// <summary>
        /// The load is in kPa, matching the unit of the input loads.
        /// </summary>
        public double CargaKPa { get; set; }

        public bool PuntalCumple { get; set; }

        public bool CabezalCumple { get; set; }

        /// <summary>
        /// This flag records whether buckling governed the shore check.
        /// </summary>
        public bool GobiernaPandeo { get; set; }

        /// <summary>Memoria de cálculo.</summary>
        public string Memoria { get; set; } = "";
    }
}
