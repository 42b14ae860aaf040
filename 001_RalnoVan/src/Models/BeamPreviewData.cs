/*
 * Plain data for a beam reinforcement preview. BeamPreviewData gathers the beam's size, cover,
 * spans, column extents, sections and stirrup positions, together with the bar runs, hooks, links
 * between run ends and ties. Runs and the edits aimed at them are matched by a run kind plus a
 * span index, and single bars also by an index within the run, through the small Es, Toca and
 * Mismo helpers. The Copia methods return new instances with no shared mutable state, so editing a
 * copy leaves the original unchanged.
 */
using System.Collections.Generic;
using RalnoVan.Helpers;

namespace RalnoVan.Models
{
    /// <summary>
    /// Posición de una barra de una corrida, alrededor del eje de la viga.
    /// </summary>
    public sealed class BeamBarPos
    {
        public double Lat { get; set; }
        public double Dz { get; set; }

        public BeamBarPos Copia() => new BeamBarPos { Lat = Lat, Dz = Dz };
    }

    /// <summary>
    /// Un tramo de una corrida: desde, hasta y altura.
    /// </summary>
    public sealed class BeamRunPart
    {
        public double Desde { get; set; }
        public double Hasta { get; set; }
        public double Altura { get; set; }
    }

    /// <summary>
    /// One run of bars: extent Desde to Hasta at height Altura, Cuantas bars of diameter
    /// DiametroFt, with optional per-bar positions, physical parts and splice previews. The flags
    /// record whether the run was edited, removed or had its splices edited.
    /// </summary>
    public sealed class BeamBarRun
    {
        /// <summary>La clase de la corrida; junto con el vano identifica la corrida.</summary>
        public BeamRunKind Clase { get; set; }
        public int Vano { get; set; }
        public bool ArrastraInicio { get; set; }
        public bool ArrastraFin { get; set; }
        public double Desde { get; set; }
        public double Hasta { get; set; }
        public double Altura { get; set; }
        public int Cuantas { get; set; }
        public double DiametroFt { get; set; }
        public string Tipo { get; set; } = "";

        /// <summary>
        /// Posición de cada barra. Vacía cuando no se fijaron posiciones propias.
        /// </summary>
        public List<BeamBarPos> Barras { get; set; } = new List<BeamBarPos>();

        /// <summary>
        /// Tramos físicos de la corrida. Vacía indica corrida continua.
        /// </summary>
        public List<BeamRunPart> Partes { get; set; } = new List<BeamRunPart>();

        /// <summary>
        /// Splice previews of the run; the user-set splice spots live separately in BeamSpliceEdit.
        /// </summary>
        public List<BeamSplicePreview> Traslapes { get; set; } = new List<BeamSplicePreview>();
        public bool Editada { get; set; }

        /// <summary>El usuario quitó esta corrida.</summary>
        public bool Quitada { get; set; }

        /// <summary>
        /// El cliente editó los traslapes de esta corrida (ver <see cref="BeamSpliceEdit"/>).
        /// </summary>
        public bool TraslapesEditados { get; set; }

        /// <summary>
        /// Datos de los traslapes automáticos de la corrida.
        /// </summary>
        public double PiezaMaxFt { get; set; }
        public double LapAutoFt { get; set; }
        public double DesfaseAutoFt { get; set; }
    }

    /// <summary>
    /// One splice along a run, given by its centre, length and offset; BeamSpliceSpot holds the
    /// same three values with Mm suffixes.
    /// </summary>
    public sealed class BeamSplicePreview
    {
        public double Centro { get; set; }
        public double Largo { get; set; }
        public double Desfase { get; set; }
    }

    /// <summary>
    /// Sección de la viga en un tramo.
    /// </summary>
    public sealed class BeamSpanSection
    {
        public double Desde { get; set; }
        public double Hasta { get; set; }
        public double Ancho { get; set; }
        public double Abajo { get; set; }
        public double Arriba { get; set; }
        public double Lateral { get; set; }
    }

    /// <summary>
    /// A box bounded by three ranges: Desde to Hasta, LatMin to LatMax, and Abajo to Arriba.
    /// </summary>
    public sealed class BeamColumnBox
    {
        public double Desde { get; set; }
        public double Hasta { get; set; }
        public double LatMin { get; set; }
        public double LatMax { get; set; }
        public double Abajo { get; set; }
        public double Arriba { get; set; }
    }

    /// <summary>
    /// Gancho de anclaje en un extremo de una corrida de barras.
    /// </summary>
    public sealed class BeamBarHook
    {
        public BeamRunKind Clase { get; set; }
        public int Vano { get; set; }
        /// <summary>true = el extremo final del vano; false = el inicio.</summary>
        public bool Fin { get; set; }
        /// <summary>true = el gancho sube; false = lo baja.</summary>
        public bool Arriba { get; set; }
        /// <summary>Largo del gancho, mm.</summary>
        public double LargoMm { get; set; } = 250.0;

        public BeamBarHook Copia() => new BeamBarHook { Clase = Clase, Vano = Vano, Fin = Fin,
            Arriba = Arriba, LargoMm = LargoMm };

        /// <summary>
        /// Matches by kind, span and end only; LargoMm and Arriba are ignored, so two hooks on the
        /// same end match the same query.
        /// </summary>
        public bool Es(BeamRunKind clase, int vano, bool fin) =>
            Clase == clase && Vano == vano && Fin == fin;
    }

    /// <summary>
    /// Per-span values: the four doubles start at -1.0, while the optional starts and the diameter
    /// keys start null.
    /// </summary>
    public sealed class BeamSpanFrac
    {
        public int Vano { get; set; }
        public double TopLeft { get; set; } = -1.0;
        public double TopRight { get; set; } = -1.0;
        public double BotStart { get; set; } = -1.0;
        public double BotEnd { get; set; } = -1.0;
        public double? TopLeftStart { get; set; }
        public double? TopRightEnd { get; set; }
        public string? TopLeftDia { get; set; }
        public string? TopRightDia { get; set; }
        public string? BotDia { get; set; }

        /// <summary>
        /// Every field is a value type or a string, so this member-wise copy shares no mutable
        /// state with the original.
        /// </summary>
        public BeamSpanFrac Copia() => new BeamSpanFrac
        {
            Vano = Vano, TopLeft = TopLeft, TopRight = TopRight,
            BotStart = BotStart, BotEnd = BotEnd,
            TopLeftStart = TopLeftStart, TopRightEnd = TopRightEnd,
            TopLeftDia = TopLeftDia, TopRightDia = TopRightDia, BotDia = BotDia
        };
    }

    public sealed class BeamBarJoin
    {
        public int Vano { get; set; }
        public bool Izquierda { get; set; }
    }

    /// <summary>
    /// Connects two run ends, each named by kind, span and an end flag.
    /// </summary>
    public sealed class BeamBarLink
    {
        public BeamRunKind ClaseA { get; set; }
        public int VanoA { get; set; }
        public bool FinA { get; set; }
        public BeamRunKind ClaseB { get; set; }
        public int VanoB { get; set; }
        public bool FinB { get; set; }

        public BeamBarLink Copia() => new BeamBarLink
        {
            ClaseA = ClaseA, VanoA = VanoA, FinA = FinA,
            ClaseB = ClaseB, VanoB = VanoB, FinB = FinB
        };
        public bool TocaA(BeamRunKind clase, int vano, bool fin) => ClaseA == clase && VanoA == vano && FinA == fin;
        public bool TocaB(BeamRunKind clase, int vano, bool fin) => ClaseB == clase && VanoB == vano && FinB == fin;
        public bool Toca(BeamRunKind clase, int vano, bool fin) => TocaA(clase, vano, fin) || TocaB(clase, vano, fin);
        /// <summary>
        /// Order-insensitive: a link from end P to end Q equals one from Q to P, so a search with
        /// Mismo finds a link whichever way round it was stored.
        /// </summary>
        public bool Mismo(BeamBarLink o) =>
            (TocaA(o.ClaseA, o.VanoA, o.FinA) && TocaB(o.ClaseB, o.VanoB, o.FinB)) ||
            (TocaA(o.ClaseB, o.VanoB, o.FinB) && TocaB(o.ClaseA, o.VanoA, o.FinA));
    }

    /// <summary>Referencia a una corrida por su clase y su vano.</summary>
    public sealed class BeamRunRef
    {
        public BeamRunKind Clase { get; set; }
        public int Vano { get; set; }

        public bool Es(BeamRunKind clase, int vano) => Clase == clase && Vano == vano;
    }

    /// <summary>Las barras de una corrida como puntos en milímetros alrededor del eje de la viga.</summary>
    public sealed class BeamRunLayout
    {
        public BeamRunKind Clase { get; set; }
        public int Vano { get; set; }
        public List<BeamBarPoint> Barras { get; set; } = new List<BeamBarPoint>();

        /// <summary>
        /// Cantidad base de barras de la corrida.
        /// </summary>
        public int CuantasBase { get; set; }
    }

    public sealed class BeamBarPoint
    {
        public double LatMm { get; set; }
        public double DzMm { get; set; }
    }

    /// <summary>Una barra Y SOLO ESA, por su posición dentro de su corrida.</summary>
    public sealed class BeamBarRefDef
    {
        public BeamRunKind Clase { get; set; }
        public int Vano { get; set; }
        public int Indice { get; set; }

        public BeamBarRefDef Copia() => new BeamBarRefDef { Clase = Clase, Vano = Vano, Indice = Indice };
    }

    /// <summary>
    /// Una grapa o estribo de la viga y las barras que amarra.
    /// </summary>
    public sealed class BeamTieDef
    {
        public int Vano { get; set; }
        public bool TodosLosTramos { get; set; }
        public TieType Tipo { get; set; } = TieType.ClosedStirrup;
        public string Diametro { get; set; } = "";
        /// <summary>
        /// Las barras que cierra.
        /// </summary>
        public List<BeamBarRefDef> Barras { get; set; } = new List<BeamBarRefDef>();

        /// <summary>
        /// Builds a new list of copied bar references, so editing the copy's Barras leaves the
        /// original's untouched.
        /// </summary>
        public BeamTieDef Copia() => new BeamTieDef
        {
            Tipo = Tipo, Vano = Vano, TodosLosTramos = TodosLosTramos, Diametro = Diametro,
            Barras = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(Barras, b => b.Copia()))
        };
    }

    /// <summary>
    /// A run's edited splice spots, identified by kind and span like the run itself.
    /// </summary>
    public sealed class BeamSpliceEdit
    {
        public BeamRunKind Clase { get; set; }
        public int Vano { get; set; }
        public List<BeamSpliceSpot> Spots { get; set; } = new List<BeamSpliceSpot>();
    }

    public sealed class BeamSpliceSpot
    {
        public double CentroMm { get; set; }
        public double LapMm { get; set; }
        public double DesfaseMm { get; set; }
    }

    /// <summary>
    /// All lists start empty and stay non-null unless reassigned. Columnas, Vanos and Nudos hold
    /// pairs of positions, and Enlaces, Ganchos and Grapas hold the run-end links, hooks and ties
    /// described by the classes above.
    /// </summary>
    public sealed class BeamPreviewData
    {
        public double Largo { get; set; }
        public double Canto { get; set; }
        public double Ancho { get; set; }
        public double CoverFt { get; set; }
        public double EstriboDiametroFt { get; set; }

        public double MunonFt { get; set; }

        public bool PrincipalesPartidas { get; set; }

        public bool TraslapeActivo { get; set; }

        public bool TraslapeAcoplador { get; set; }

        public bool NecesitaTraslape { get; set; }
        public double StockFt { get; set; }
        public List<double> EstribosX { get; set; } = new List<double>();
        public List<BeamBarRun> Tramos { get; set; } = new List<BeamBarRun>();
        /// <summary>
        /// Each tuple is a pair named xFront and xBack.
        /// </summary>
        public List<(double xFront, double xBack)> Columnas { get; set; } = new List<(double, double)>();

        public List<(double xIni, double xFin)> Vanos { get; set; } = new List<(double, double)>();
        public List<BeamBarLink> Enlaces { get; set; } = new List<BeamBarLink>();
        public List<BeamBarHook> Ganchos { get; set; } = new List<BeamBarHook>();
        public List<BeamTieDef> Grapas { get; set; } = new List<BeamTieDef>();

        /// <summary>Secciones de la viga por tramo; ver <see cref="BeamSpanSection"/>.</summary>
        public List<BeamSpanSection> Secciones { get; set; } = new List<BeamSpanSection>();
        public List<BeamColumnBox> Cajas { get; set; } = new List<BeamColumnBox>();

        public List<(double xIni, double xFin)> Nudos { get; set; } = new List<(double, double)>();

        /// <summary>
        /// Nombre del elemento destino.
        /// </summary>
        public string HostName { get; set; } = "";
    }
}
