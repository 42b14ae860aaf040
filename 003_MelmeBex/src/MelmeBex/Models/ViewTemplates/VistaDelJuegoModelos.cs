/*
 * Holds the result of the step that proposes drawing views, along with the rules that name those
 * views and match them against views already in the document. A PlanDelJuego collects the floors,
 * the building box, a list of VistaPropuesta entries, warnings and the piping systems. Each
 * proposal carries a template key, a discipline, a level, a name and title, and a state.
 * NombresDelJuego builds the names and titles from the template key and floor, and makes each name
 * unique against a set of names already in use. It also decides, from the words in an existing
 * view's name, whether that view already serves a given purpose.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.ViewTemplates;

/// <summary>
/// One candidate view. Plantilla is the key for both the template catalog and the naming rules,
/// NivelId and NivelNombre place the view on a level, and the nullable Proposito and Rango may be
/// left unset.
/// </summary>
public sealed class VistaPropuesta
{
    public string Clave { get; set; } = string.Empty;
    public global::ContractDocuments.PlanPurpose Plantilla { get; set; }
    public global::ContractDocuments.Discipline2 Especialidad { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;

    /// <summary>El nivel donde va la vista: el asociado a un piso (planta) o el escogido por el
    /// usuario (cielo raso). Es null para las vistas que no están atadas a un nivel.</summary>
    public long? NivelId { get; set; }

    public string NivelNombre { get; set; } = string.Empty;

    public PropositoPlano? Proposito { get; set; }
    public RangoPlano? Rango { get; set; }
    public VistaEspecial Especial { get; set; }

    /// <summary>
    /// Looked up again through ViewTemplateCatalog.FindTemplate on every read, so it always follows
    /// the current Plantilla; changing Plantilla is enough to change it.
    /// </summary>
    public global::ContractDocuments.ViewTemplate Definicion => global::ContractDocuments.ViewTemplateCatalog.FindTemplate(Plantilla);

    /// <summary>
    /// Nuevas in PlanDelJuego keeps only the proposals whose Estado is Nueva; ExistenteId and
    /// Existente hold the id and name of an existing view alongside it.
    /// </summary>
    public EstadoPropuesta Estado { get; set; }
    public long? ExistenteId { get; set; }
    public string Existente { get; set; } = string.Empty;

    /// <summary>
    /// Elegidas in PlanDelJuego filters on this flag alone, independently of Estado, so a proposal
    /// counts as chosen whatever its state.
    /// </summary>
    public bool Seleccionada { get; set; }
    public int Orden { get; set; }
}

/// <summary>Caja del edificio para dimensionar rangos de vista y bboxes.</summary>
public sealed class CajaEdificio
{
    /// <summary>
    /// Stores the six bounds as given; nothing checks that each minimum is below its maximum, so
    /// swapped bounds give a negative Ancho, Fondo or Alto.
    /// </summary>
    public CajaEdificio(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        MinX = minX;
        MinY = minY;
        MinZ = minZ;
        MaxX = maxX;
        MaxY = maxY;
        MaxZ = maxZ;
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MinZ { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public double MaxZ { get; }

    /// <summary>
    /// Example: MinX 0 and MaxX 20 give CentroX 10 and Ancho 20. The derived values are recomputed
    /// on each read from bounds that cannot change after construction.
    /// </summary>
    public double CentroX => (MinX + MaxX) / 2.0;
    public double CentroY => (MinY + MaxY) / 2.0;
    public double Ancho => MaxX - MinX;
    public double Fondo => MaxY - MinY;
    public double Alto => MaxZ - MinZ;
}

/// <summary>Resultado del Paso 1: los pisos detectados, la caja del edificio, las propuestas,
/// los sistemas de tubería detectados y los avisos.</summary>
public sealed class PlanDelJuego
{
    /// <summary>
    /// The list and dictionary properties are get-only, so callers fill these same instances rather
    /// than replacing them.
    /// </summary>
    public List<Piso> Pisos { get; } = new List<Piso>();

    /// <summary>null cuando no se pudo medir el edificio.</summary>
    public CajaEdificio Caja { get; set; }

    public List<VistaPropuesta> Vistas { get; } = new List<VistaPropuesta>();
    /// <summary>
    /// Both are deferred LINQ queries over Vistas, so they reflect the list and each proposal's
    /// Estado or Seleccionada at the moment they are enumerated, and they rescan the whole list
    /// each time.
    /// </summary>
    public IEnumerable<VistaPropuesta> Nuevas => Vistas.Where(v => v.Estado == EstadoPropuesta.Nueva);
    public IEnumerable<VistaPropuesta> Elegidas => Vistas.Where(v => v.Seleccionada);

    public List<string> Avisos { get; } = new List<string>();

    /// <summary>Sistemas de tubería que existen en el documento, con sus ids.</summary>
    public Dictionary<global::ContractDocuments.PipeSystem, List<long>> SistemasDeTuberia { get; }
        = new Dictionary<global::ContractDocuments.PipeSystem, List<long>>();

    /// <summary>Título del documento.</summary>
    public string Documento { get; set; } = string.Empty;
}

/// <summary>Reglas de nombres, escalados y detección para el cierre de Vista del Juego.</summary>
public static class NombresDelJuego
{
    /// <summary>Prefijo de especialidad del nombre ("ARQ", "EST", "IIEE", "IISS", "IIMM").</summary>
    public static string Prefijo(global::ContractDocuments.Discipline2 e) => e switch
    {
        global::ContractDocuments.Discipline2.Estructuras => "EST",
        global::ContractDocuments.Discipline2.Electricas => "IIEE",
        global::ContractDocuments.Discipline2.Sanitarias => "IISS",
        global::ContractDocuments.Discipline2.Mecanicas => "IIMM",
        _ => "ARQ",
    };

    /// <summary>Palabra de propósito del plano en su nombre ("PLANTA", "ALUMBRADO", …);
    /// vacía si la clave no tiene una.</summary>
    public static string Proposito(global::ContractDocuments.PlanPurpose clave) => clave switch
    {
        global::ContractDocuments.PlanPurpose.ArqPlanta => "PLANTA",
        global::ContractDocuments.PlanPurpose.ArqCieloRaso => "CIELO RASO",
        global::ContractDocuments.PlanPurpose.EstCimentacion => "CIMENTACIÓN",
        global::ContractDocuments.PlanPurpose.EstLosas => "LOSA",
        global::ContractDocuments.PlanPurpose.IeAlumbrado => "ALUMBRADO",
        global::ContractDocuments.PlanPurpose.IeTomacorrientes => "TOMACORRIENTES",
        global::ContractDocuments.PlanPurpose.IeComunicaciones => "COMUNICACIONES",
        global::ContractDocuments.PlanPurpose.IsAgua => "AGUA",
        global::ContractDocuments.PlanPurpose.IsDesague => "DESAGÜE",
        global::ContractDocuments.PlanPurpose.MecClimatizacion => "CLIMATIZACIÓN",
        _ => string.Empty,
    };

    /// <summary>Nombre de una planta: "{PREF} - {PROPÓSITO} {NIVEL}" ("ARQ - PLANTA 1.25").
    /// La planta de arquitectura de la azotea lleva "AZOTEA" en lugar del propósito.</summary>
    public static string NombreDePlanta(global::ContractDocuments.PlanPurpose clave, Piso piso, string nivel)
        => Prefijo(global::ContractDocuments.ViewTemplateCatalog.FindTemplate(clave).Especialidad) + " - "
            + (clave == global::ContractDocuments.PlanPurpose.ArqPlanta && piso?.Tipo == TipoPiso.Azotea ? "AZOTEA" : Proposito(clave))
            + " " + nivel;

    /// <summary>Título de planta: "PLANTA 1.25" / "ALUMBRADO 1.25" / "CIELO RASO 2.75" / "LOSA".
    /// Cimentación no lleva piso. La azotea es "PLANTA DE AZOTEA" (no "PLANTA AZOTEA").</summary>
    public static string TituloDePlanta(global::ContractDocuments.PlanPurpose clave, Piso piso, string tituloLosa = null)
    {
        // A null piso gives an empty t, so the titles that append it end in a trailing space, such
        // as "ALUMBRADO ". With a null piso, ArqPlanta never takes the azotea branch because
        // piso?.Tipo is then null.
        var t = piso?.Titulo ?? string.Empty;
        // Examples: ArqPlanta on a floor whose Titulo is "1.25" gives "PLANTA 1.25", while an
        // Azotea floor gives "PLANTA DE AZOTEA" whatever its Titulo. EstLosas ignores the floor
        // and returns tituloLosa when one is given, otherwise "LOSA". Keys not listed return the
        // floor title alone.
        return clave switch
        {
            global::ContractDocuments.PlanPurpose.ArqPlanta => piso?.Tipo == TipoPiso.Azotea ? "PLANTA DE AZOTEA" : "PLANTA " + t,
            global::ContractDocuments.PlanPurpose.ArqCieloRaso => "CIELO RASO " + t,
            global::ContractDocuments.PlanPurpose.EstCimentacion => "PLANTA DE CIMENTACIÓN",
            global::ContractDocuments.PlanPurpose.EstLosas => tituloLosa ?? "LOSA",
            global::ContractDocuments.PlanPurpose.IeAlumbrado => "ALUMBRADO " + t,
            global::ContractDocuments.PlanPurpose.IeTomacorrientes => "TOMACORRIENTES " + t,
            global::ContractDocuments.PlanPurpose.IeComunicaciones => "COMUNICACIONES " + t,
            global::ContractDocuments.PlanPurpose.IsAgua => "AGUA " + t,
            global::ContractDocuments.PlanPurpose.IsDesague => "DESAGÜE " + t,
            global::ContractDocuments.PlanPurpose.MecClimatizacion => "CLIMATIZACIÓN " + t,
            _ => t,
        };
    }

    /// <summary>"ARQ - ELEVACIÓN NORTE", "ARQ - CORTE A-A", "IIEE - 3D".</summary>
    /// <remarks>La vista 3D de sanitarias se llama "ISOMÉTRICO",
    /// no "3D" como las demás especialidades.</remarks>
    public static string NombreEspecial(VistaEspecial especial, global::ContractDocuments.Discipline2 especialidad) => especial switch
    {
        VistaEspecial.ElevacionNorte => "ARQ - ELEVACIÓN NORTE",
        VistaEspecial.ElevacionSur => "ARQ - ELEVACIÓN SUR",
        VistaEspecial.ElevacionEste => "ARQ - ELEVACIÓN ESTE",
        VistaEspecial.ElevacionOeste => "ARQ - ELEVACIÓN OESTE",
        VistaEspecial.CorteLongitudinal => "ARQ - CORTE A-A",
        VistaEspecial.CorteTransversal => "ARQ - CORTE B-B",
        _ => especialidad == global::ContractDocuments.Discipline2.Sanitarias ? "IISS - ISOMÉTRICO" : Prefijo(especialidad) + " - 3D",
    };

    /// <summary>
    /// Counterpart of NombreEspecial for titles: elevations and sections use the same words without
    /// the "ARQ - " prefix. Every other VistaEspecial value falls to the 3D branch, whose wording
    /// depends only on whether especialidad is Sanitarias, Estructuras or something else.
    /// </summary>
    public static string TituloEspecial(VistaEspecial especial, global::ContractDocuments.Discipline2 especialidad) => especial switch
    {
        VistaEspecial.ElevacionNorte => "ELEVACIÓN NORTE",
        VistaEspecial.ElevacionSur => "ELEVACIÓN SUR",
        VistaEspecial.ElevacionEste => "ELEVACIÓN ESTE",
        VistaEspecial.ElevacionOeste => "ELEVACIÓN OESTE",
        VistaEspecial.CorteLongitudinal => "CORTE A-A",
        VistaEspecial.CorteTransversal => "CORTE B-B",
        _ => especialidad == global::ContractDocuments.Discipline2.Sanitarias ? "ISOMÉTRICO DE INSTALACIONES SANITARIAS"
           : especialidad == global::ContractDocuments.Discipline2.Estructuras ? "VISTA 3D ESTRUCTURAL"
           : "VISTA 3D",
    };

    /// <summary>El nombre exacto si está libre; si no, le agrega un número
    /// ("EST - CIMENTACIÓN (2)").</summary>
    public static string UnicoEntre(string nombre, System.Collections.Generic.ISet<string> usados)
    {
        // usados is only read here, so the caller must add each returned name to it before asking
        // for the next one; otherwise two calls can return the same name.
        if (!usados.Contains(nombre)) return nombre;
        // Tries " (2)" through " (999)" in order and returns the first one that is absent. For
        // "EST - CIMENTACIÓN", when the bare name and " (2)" are both taken, the result is "EST -
        // CIMENTACIÓN (3)".
        for (int n = 2; n < 1000; n++)
        {
            var cand = nombre + " (" + n + ")";
            if (!usados.Contains(cand)) return cand;
        }
        // Reached only when all 998 numbered forms are taken. The suffix is the first six hex
        // digits of a new GUID and is not looked up in usados.
        return nombre + " (" + System.Guid.NewGuid().ToString("N").Substring(0, 6) + ")";
    }

    /// <summary>
    /// Each Menciona* check passes the name through RemoveDiacritics and then has ContainsAnyRoot
    /// test it against that check's own list of roots; what counts as a match is decided there.
    /// </summary>
    public static bool MencionaAlumbrado(string nombre) => global::ContractDocuments.ViewTemplateCatalog.ContainsAnyRoot(global::ContractDocuments.ViewTemplateCatalog.RemoveDiacritics(nombre), new[] { "ALUMBR", "ILUMIN", "LUMINAR", "LUZ", "LUCES" });
    public static bool MencionaTomas(string nombre) => global::ContractDocuments.ViewTemplateCatalog.ContainsAnyRoot(global::ContractDocuments.ViewTemplateCatalog.RemoveDiacritics(nombre), new[] { "TOMA", "FUERZA", "POTENCIA", "ENCHUF" });
    /// <summary>
    /// CubrePropositoMep needs this check to be true for IeComunicaciones. Alumbrado and
    /// tomacorrientes, by contrast, are also covered by names that mention no electrical topic at
    /// all.
    /// </summary>
    public static bool MencionaComunicaciones(string nombre) => global::ContractDocuments.ViewTemplateCatalog.ContainsAnyRoot(global::ContractDocuments.ViewTemplateCatalog.RemoveDiacritics(nombre), new[] { "COMUNIC", "DATA", "DATOS", "TELEF", "CCTV", "ALARMA", "SEGURIDAD" });
    /// <summary>
    /// Traced through CubrePropositoMep: a name for which MencionaAgua is false and MencionaDesague
    /// is true does not cover IsAgua but does cover IsDesague. A name matching neither check, or
    /// both, covers both keys.
    /// </summary>
    public static bool MencionaAgua(string nombre) => global::ContractDocuments.ViewTemplateCatalog.ContainsAnyRoot(global::ContractDocuments.ViewTemplateCatalog.RemoveDiacritics(nombre), new[] { "AGUA", "FONT", "AF ", "ACS", "AFS" });
    /// <summary>
    /// MencionaPropio reuses these five checks for the MEP keys and has inline root lists for
    /// ArqPlanta, EstCimentacion and EstLosas; ArqCieloRaso and MecClimatizacion fall to false.
    /// </summary>
    public static bool MencionaDesague(string nombre) => global::ContractDocuments.ViewTemplateCatalog.ContainsAnyRoot(global::ContractDocuments.ViewTemplateCatalog.RemoveDiacritics(nombre), new[] { "DESAG", "SANE", "DREN", "VENTIL", "PLUV" });

    /// <summary>¿El nombre de una vista existente menciona el propósito de la clave?
    /// false para las claves sin palabras propias.</summary>
    public static bool MencionaPropio(global::ContractDocuments.PlanPurpose clave, string nombre) =>
        clave switch
        {
            global::ContractDocuments.PlanPurpose.IeAlumbrado => MencionaAlumbrado(nombre),
            global::ContractDocuments.PlanPurpose.IeTomacorrientes => MencionaTomas(nombre),
            global::ContractDocuments.PlanPurpose.IeComunicaciones => MencionaComunicaciones(nombre),
            global::ContractDocuments.PlanPurpose.IsAgua => MencionaAgua(nombre),
            global::ContractDocuments.PlanPurpose.IsDesague => MencionaDesague(nombre),
            global::ContractDocuments.PlanPurpose.ArqPlanta => global::ContractDocuments.ViewTemplateCatalog.ContainsAnyRoot(global::ContractDocuments.ViewTemplateCatalog.RemoveDiacritics(nombre), new[] { "ARQ", "DISTRIB", "PLANTA" }),
            global::ContractDocuments.PlanPurpose.EstCimentacion => global::ContractDocuments.ViewTemplateCatalog.ContainsAnyRoot(global::ContractDocuments.ViewTemplateCatalog.RemoveDiacritics(nombre), new[] { "CIMENT" }),
            global::ContractDocuments.PlanPurpose.EstLosas => global::ContractDocuments.ViewTemplateCatalog.ContainsAnyRoot(global::ContractDocuments.ViewTemplateCatalog.RemoveDiacritics(nombre), new[] { "EST", "LOSA", "ALIGER", "ENCOFR" }),
            _ => false,
        };

    /// <summary>¿Una vista existente con este nombre cubre el propósito MEP de la clave? Cubre si
    /// menciona su propio tema o si no menciona otro tema de la misma especialidad; comunicaciones
    /// solo si lo menciona. Las demás claves siempre cubren.</summary>
    public static bool CubrePropositoMep(global::ContractDocuments.PlanPurpose clave, string nombreExistente) =>
        clave switch
        {
            global::ContractDocuments.PlanPurpose.IeAlumbrado => MencionaAlumbrado(nombreExistente) || (!MencionaTomas(nombreExistente) && !MencionaComunicaciones(nombreExistente)),
            global::ContractDocuments.PlanPurpose.IeTomacorrientes => MencionaTomas(nombreExistente) || (!MencionaAlumbrado(nombreExistente) && !MencionaComunicaciones(nombreExistente)),
            global::ContractDocuments.PlanPurpose.IeComunicaciones => MencionaComunicaciones(nombreExistente),
            global::ContractDocuments.PlanPurpose.IsAgua => MencionaAgua(nombreExistente) || !MencionaDesague(nombreExistente),
            global::ContractDocuments.PlanPurpose.IsDesague => MencionaDesague(nombreExistente) || !MencionaAgua(nombreExistente),
            _ => true,
        };
}
