/*
 * Defines the settings objects saved as JSON: company details for commercial documents, plus
 * application-wide defaults for overhead, profit, tax and work hours, element extraction switches,
 * steel ratios, export, currency and backup options. Property initializers supply the value used
 * when an entry is absent from the file, and several properties are alias views over the same
 * stored value.
 */
using MelmeBex.Models.Metrados.Regional;

namespace Budgeting
{
    /// <summary>
    /// Configuración de empresa para documentos comerciales
    /// </summary>
    public class CompanyInfo
    {
        public string Nombre { get; set; } = "Evvilin";
        public string RUC { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string Email { get; set; } = "";
        public string Web { get; set; } = "";
        public string LogoPath { get; set; } = "";
        public string Eslogan { get; set; } = "Construcción y Consultoría";
    }

    /// <summary>
    /// Configuración general de la aplicación
    /// Persistida en %APPDATA%\Evvilin\Basic\configuracion.json
    /// </summary>
    public class AppConfig
    {
        // Propiedades primarias (usadas en toda la app)
        public CompanyInfo Empresa { get; set; } = new CompanyInfo();
        /// <summary>
        /// Overhead, profit and tax defaults are percentages, where 10 means 10%.
        /// </summary>
        public decimal GastosGeneralesDefecto { get; set; } = 10.0m;
        public decimal UtilidadDefecto { get; set; } = 8.0m;
        // Edition fiscal default: the active region's default tax rate.
        public decimal IGVDefecto { get; set; } = (decimal)MelmeBex.Models.Metrados.Regional.RegionProfileContext.Current.Tax.DefaultRatePct;
        /// <summary>
        /// The IGVDefecto initializer above reads RegionProfileContext.Current whenever an
        /// AppConfig is constructed, including during JSON deserialization before stored values are
        /// assigned over it.
        /// </summary>
        public decimal JornadaHorasDefecto { get; set; } = 8.0m;
        /// <summary>
        /// Country code the tax rate was last aligned with; ConfigManager.ApplyRegionDefaults
        /// compares it with the active region.
        /// </summary>
        public string PaisImpuesto { get; set; } = "";
        public string RutaLibroPrecios { get; set; } = "";

        // Aliases para compatibilidad con código existente
        public double GastosGenerales { get => (double)GastosGeneralesDefecto; set => GastosGeneralesDefecto = (decimal)value; }
        /// <summary>
        /// Aliases convert to and from the decimal properties; casting a NaN or out-of-range double
        /// to decimal throws OverflowException. As public read/write properties, Json.NET writes
        /// and reads them alongside the primary names.
        /// </summary>
        public double Utilidad { get => (double)UtilidadDefecto; set => UtilidadDefecto = (decimal)value; }
        public double IGV { get => (double)IGVDefecto; set => IGVDefecto = (decimal)value; }
        /// <summary>
        /// JornadaHoras truncates, so 8.5 hours reads back as 8.
        /// </summary>
        public int JornadaHoras { get => (int)JornadaHorasDefecto; set { if ((int)JornadaHorasDefecto != value) JornadaHorasDefecto = (decimal)value; } }

        // Extracción de elementos
        public bool ExtraerColumnas { get; set; } = true;
        /// <summary>
        /// Every extraction flag defaults to true, so an entry missing from an older file means
        /// that element type is extracted.
        /// </summary>
        public bool ExtraerVigas { get; set; } = true;
        public bool ExtraerLosas { get; set; } = true;
        public bool ExtraerMuros { get; set; } = true;
        public bool ExtraerZapatas { get; set; } = true;
        public bool ExtraerCimientos { get; set; } = true;
        public bool ExtraerPisos { get; set; } = true;
        public bool ExtraerPuertas { get; set; } = true;
        public bool ExtraerVentanas { get; set; } = true;
        public bool ExtraerTechos { get; set; } = true;
        public bool ExtraerEscaleras { get; set; } = true;
        public bool ExtraerElectricas { get; set; } = true;
        public bool ExtraerSanitarias { get; set; } = true;

        // Ratios de acero (Kg/m³)
        public double RatioAceroColumnas { get; set; } = 120.0;
        /// <summary>
        /// Ratios are per element type, and a value missing from the JSON falls back to these
        /// defaults.
        /// </summary>
        public double RatioAceroVigas { get; set; } = 100.0;
        public double RatioAceroLosas { get; set; } = 80.0;
        public double RatioAceroZapatas { get; set; } = 60.0;
        public double RatioAceroMuros { get; set; } = 45.0;

        // Exportación
        public string RutaExportacionDefecto { get; set; } = "";
        /// <summary>
        /// CarpetaExportacion is another name for RutaExportacionDefecto, and an empty string is
        /// the default.
        /// </summary>
        public string CarpetaExportacion { get => RutaExportacionDefecto; set => RutaExportacionDefecto = value; }
        public bool AbrirDespuesExportar { get; set; } = true;
        public bool IncluirFechaEnNombre { get; set; } = true;

        // Moneda
        public bool MonedaAuto { get; set; } = true;
        /// <summary>
        /// Currency code, symbol and name default to PEN, S/ and Soles regardless of the region
        /// used for the tax rate.
        /// </summary>
        public string MonedaCodigo { get; set; } = "PEN";
        public string MonedaSimbolo { get; set; } = "S/";
        public string MonedaNombre { get; set; } = "Soles";

        // Backup
        public bool BackupAutomatico { get; set; } = true;
        /// <summary>
        /// Backup retention defaults to 30 days and at most 10 copies per budget.
        /// </summary>
        public int DiasRetenerBackups { get; set; } = 30;
        public int MaxBackupsPorPresupuesto { get; set; } = 10;
    }
}
