/*
 * Holds every option for generating a steel industrial shed, plus the summary a generation run
 * returns. Inputs are stored in metres, percent or millimetres with defaults. Read-only Ft
 * properties convert them to feet on every read, so callers edit metric values and readers get
 * feet without a separate sync step. Default profiles, claddings, material and block thickness are
 * looked up from catalogs or static lists each time an instance is built. Clonar copies the config
 * shallowly.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    /// <summary>
    /// Opciones de ingeniería de una Nave Industrial.
    /// </summary>
    public sealed class NaveIndustrialConfig
    {
        public Helpers.Naves.NaveTipologia Tipologia { get; set; } = Helpers.Naves.NaveTipologia.DosAguas;
        public double PendientePct { get; set; } = 20.0;
        public bool PendienteAutomatica { get; set; } = true;
        public double FlechaArcoM { get; set; } = 2.5;
        public bool FlechaAutomatica { get; set; } = true;
        public bool PeralteAutomatico { get; set; } = true;
        public int SegmentosArco { get; set; } = 12;
        public double AlturaAleroM { get; set; } = 6.0;
        public double SobrecimientoM { get; set; } = 0.30;
        public double SeparacionPorticosM { get; set; } = 6.0;
        public double SeparacionCorreasM { get; set; } = 1.2;
        public double LongitudComercialM { get; set; } = 6.0;
        public bool GenerarCorreasMuro { get; set; } = true;
        public double SeparacionCorreasMuroM { get; set; } = 1.5;
        public double InicioCorreasMuroM { get; set; } = 0.6;
        public bool GenerarPorticoHastial { get; set; } = true;
        public double SeparacionColumnasHastialM { get; set; } = 5.0;
        public bool GenerarPuntales { get; set; } = true;
        public bool GenerarSoldaduras { get; set; } = true;
        public double VueloAleroM { get; set; } = 0.5;
        public bool CerchaCelosia { get; set; } = true;
        public double PeralteCerchaM { get; set; } = 0.80;
        public int PanelesPorFaldon { get; set; } = 6;

        /// <summary>
        /// Takes the first entry of MaterialOptions. This works because the static list is
        /// initialized before any instance exists. Nothing restricts later values to that list.
        /// </summary>
        public string MaterialAcero { get; set; } = MaterialOptions[0];
        public NaveConnectionType TipoConexion { get; set; } = NaveConnectionType.Soldada;
        /// <summary>
        /// Each profile default is resolved from its catalog by name when the config is built, so
        /// every new instance calls Predeterminado once per profile.
        /// </summary>
        public Helpers.Naves.NavePerfil PerfilColumna { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Estructurales, "W12x26");
        public Helpers.Naves.NavePerfil PerfilCordon { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Estructurales, "W10x22");
        public Helpers.Naves.NavePerfil PerfilCelosia { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Arriostres, "L 2 1/2\"x2 1/2\"x1/4\"");
        public Helpers.Naves.NavePerfil PerfilCorrea { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Correas, "C 150x50x15x2.0");
        public Helpers.Naves.NavePerfil PerfilCorreaMuro { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Correas, "C 150x50x15x2.0");
        public Helpers.Naves.NavePerfil PerfilCorreaAlero { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Estructurales, "HSS 150x100x4");
        public Helpers.Naves.NavePerfil PerfilColumnaHastial { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Estructurales, "W8x15");
        public Helpers.Naves.NavePerfil PerfilArriostre { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Arriostres, "L 3\"x3\"x1/4\"");
        public Helpers.Naves.NavePerfil PerfilTirante { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Tirantes, "Ø 1/2\"");
        public Helpers.Naves.NavePerfil PerfilPerno { get; set; } = Helpers.Naves.NavePerfilCatalogo.Predeterminado(Helpers.Naves.NavePerfilCatalogo.Pernos, "Ø 3/4\"");
        public bool GenerarPlacasBase { get; set; } = true;
        public double EspesorPlacaBaseMm { get; set; } = 25.0;
        public double VoladoPlacaBaseMm { get; set; } = 75.0;
        public int PernosPorPlaca { get; set; } = 4;
        public double LongitudPernoM { get; set; } = 0.45;
        public bool GenerarCartelas { get; set; } = true;
        public bool GenerarCorreas { get; set; } = true;
        public bool GenerarTirantes { get; set; } = true;
        public bool GenerarArriostres { get; set; } = true;
        public bool GenerarDrenaje { get; set; } = true;
        public double AnchoCanaletaM { get; set; } = 0.30;
        public double PeralteCanaletaM { get; set; } = 0.20;
        public double DiamBajanteM { get; set; } = 0.10;

        public bool GenerarCoberturaTecho { get; set; } = true;
        /// <summary>
        /// Cladding defaults are looked up by name like the profiles. The Generar flags beside them
        /// are independent, so a cladding stays set even when its flag is off.
        /// </summary>
        public Helpers.Naves.NaveCobertura CoberturaTecho { get; set; } = Helpers.Naves.NaveCoberturaCatalogo.Predeterminada(Helpers.Naves.NaveCoberturaCatalogo.Techo, "TR4 e=0.5 mm");
        public bool GenerarCoberturaMuro { get; set; } = true;
        public Helpers.Naves.NaveCobertura CoberturaMuro { get; set; } = Helpers.Naves.NaveCoberturaCatalogo.Predeterminada(Helpers.Naves.NaveCoberturaCatalogo.Muro, "TR4 e=0.5 mm");
        public bool GenerarClaraboyas { get; set; } = true;
        public Helpers.Naves.NaveCobertura Claraboya { get; set; } = Helpers.Naves.NaveCoberturaCatalogo.Predeterminada(Helpers.Naves.NaveCoberturaCatalogo.Traslucidas, "Policarbonato 1.2 mm");
        public double SeparacionClaraboyasM { get; set; } = 10.0;
        public Helpers.Naves.NaveCobertura Aislamiento { get; set; } = Helpers.Naves.NaveCoberturaCatalogo.Predeterminada(Helpers.Naves.NaveCoberturaCatalogo.Aislamientos, "Lana de vidrio 50 mm");

        public bool GenerarZocalo { get; set; } = true;
        public double AlturaZocaloM { get; set; } = 1.0;
        /// <summary>
        /// Takes the second entry of NaveAlbanileria.Espesores. The value is kept as text and
        /// turned into a length only by EspesorZocaloFt.
        /// </summary>
        public string EspesorZocalo { get; set; } = Helpers.Naves.NaveAlbanileria.Espesores[1];
        public bool GenerarFijaciones { get; set; } = true;
        public bool GenerarRemates { get; set; } = true;
        public double AlturaFasciaM { get; set; } = 0.8;

        public bool GenerarPortones { get; set; } = true;
        public double AnchoPortonM { get; set; } = 5.0;
        public double AltoPortonM { get; set; } = 4.5;
        public bool GenerarPuertaPeatonal { get; set; } = true;
        public double AnchoPuertaM { get; set; } = 0.9;
        public double AltoPuertaM { get; set; } = 2.1;
        public bool GenerarVentanas { get; set; } = true;
        public double AnchoVentanaM { get; set; } = 2.0;
        public double AltoVentanaM { get; set; } = 1.2;
        public double AlfeizarVentanaM { get; set; } = 1.6;
        public double SeparacionVentanasM { get; set; } = 8.0;
        public bool GenerarCelosias { get; set; } = true;
        public double AltoCelosiaM { get; set; } = 0.8;
        public double VueloMarquesinaM { get; set; } = 1.5;

        public bool ReemplazarExistente { get; set; } = true;
        /// <summary>
        /// These five flags have no initializer and start false, unlike most Generar flags above,
        /// which start true.
        /// </summary>
        public bool UsarPosicionesReales { get; set; }
        public bool GenerarAislamiento { get; set; }
        public bool GenerarFascia { get; set; }
        public bool PortonEnrollable { get; set; }
        public bool GenerarMarquesina { get; set; }

        /// <summary>
        /// Static, so all configs share one list of four material names.
        /// </summary>
        public static IReadOnlyList<string> MaterialOptions { get; } = new[]
        {
            "Acero A36", "Acero A572 Gr50", "Acero A992", "Acero ASTM A500 Gr B"
        };
        /// <summary>
        /// Turns the percent into a ratio: the default 20.0 gives 0.20.
        /// </summary>
        public double Pendiente => PendientePct / 100.0;
        /// <summary>
        /// Feet per metre (1 / 0.3048). Every M value below is multiplied by it on each read; for
        /// example, AlturaAleroM 6.0 gives about 19.685 ft.
        /// </summary>
        public const double MToFt = 3.2808398950131233;
        public double AlturaAleroFt => AlturaAleroM * MToFt;
        public double SobrecimientoFt => SobrecimientoM * MToFt;
        public double SeparacionPorticosFt => SeparacionPorticosM * MToFt;
        public double SeparacionCorreasFt => SeparacionCorreasM * MToFt;
        public double LongitudComercialFt => LongitudComercialM * MToFt;
        public double SeparacionCorreasMuroFt => SeparacionCorreasMuroM * MToFt;
        public double InicioCorreasMuroFt => InicioCorreasMuroM * MToFt;
        public double SeparacionColumnasHastialFt => SeparacionColumnasHastialM * MToFt;
        public double VueloAleroFt => VueloAleroM * MToFt;
        public double PeralteCerchaFt => PeralteCerchaM * MToFt;
        public double FlechaArcoFt => FlechaArcoM * MToFt;
        public double AnchoCanaletaFt => AnchoCanaletaM * MToFt;
        public double PeralteCanaletaFt => PeralteCanaletaM * MToFt;
        /// <summary>
        /// Converts first, then halves: the default 0.10 m becomes about 0.328 ft, giving a radius
        /// of about 0.164 ft.
        /// </summary>
        public double RadioBajanteFt => (DiamBajanteM * MToFt) / 2.0;
        /// <summary>
        /// Millimetre inputs use MToFt divided by 1000. The default 25 mm plate gives about 0.082
        /// ft, and the 75 mm overhang on the next line gives about 0.246 ft.
        /// </summary>
        public double EspesorPlacaBaseFt => EspesorPlacaBaseMm * 0.0032808398950131233;
        public double VoladoPlacaBaseFt => VoladoPlacaBaseMm * 0.0032808398950131233;
        public double LongitudPernoFt => LongitudPernoM * MToFt;
        public double SeparacionClaraboyasFt => SeparacionClaraboyasM * MToFt;
        public double AlturaZocaloFt => AlturaZocaloM * MToFt;
        /// <summary>
        /// Converts the selected thickness text through NaveAlbanileria.EspesorM on every read,
        /// then to feet.
        /// </summary>
        public double EspesorZocaloFt => Helpers.Naves.NaveAlbanileria.EspesorM(EspesorZocalo) * MToFt;
        public double AlturaFasciaFt => AlturaFasciaM * MToFt;
        public double AnchoPortonFt => AnchoPortonM * MToFt;
        public double AltoPortonFt => AltoPortonM * MToFt;
        public double AnchoPuertaFt => AnchoPuertaM * MToFt;
        public double AltoPuertaFt => AltoPuertaM * MToFt;
        public double AnchoVentanaFt => AnchoVentanaM * MToFt;
        public double AltoVentanaFt => AltoVentanaM * MToFt;
        public double AlfeizarVentanaFt => AlfeizarVentanaM * MToFt;
        public double SeparacionVentanasFt => SeparacionVentanasM * MToFt;
        public double AltoCelosiaFt => AltoCelosiaM * MToFt;
        public double VueloMarquesinaFt => VueloMarquesinaM * MToFt;
        /// <summary>
        /// MemberwiseClone makes a shallow copy. Value-type settings are duplicated, while any
        /// reference-type member refers to the same object in both configs.
        /// </summary>
        public NaveIndustrialConfig Clonar() => (NaveIndustrialConfig)MemberwiseClone();
    }

    /// <summary>
    /// Resultado de la generación de una nave.
    /// </summary>
    public sealed class NaveGenerationResult
    {
        public int Total { get; set; }
        public double PesoTotalKg { get; set; }
        public string Detalle { get; set; } = string.Empty;
        /// <summary>
        /// Get-only and starts empty, so callers add warnings to this one list instead of replacing
        /// it. The counts and the weight start at zero.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
        public int Fallidos { get; set; }
        public int Reemplazados { get; set; }
    }
}
