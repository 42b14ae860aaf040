/*
 * Defines the serializable shape of a model exchange package. PaqueteModelo is the single root,
 * and every other class here is a plain data holder reached from it through lists, dictionaries or
 * nested members. The classes have no behaviour and enforce no rules; they only fix member names,
 * types and starting values. Records point at each other through plain values rather than object
 * links, such as long ids in VentanaDto.VistaId, AnotacionDto.VistaId and GrupoDto.Miembros, and
 * string keys in the root dictionaries. Every collection starts empty and every array starts
 * allocated, so only members typed with ? begin as null.
 */
using System.Collections.Generic;
using System;

namespace MelmeBex.Commands.PuenteVersiones;
/// <summary>
/// Intercambio entre versiones de Revit mediante un paquete JSON.
/// </summary>
public sealed class PaqueteModelo
{
    /// <summary>Formato del paquete; cambia cuando el contrato no es
    /// compatible hacia atrás.</summary>
    public int Formato { get; set; } = 1;

    /// <summary>
    /// If never set, this holds default(DateTime), which is DateTime.MinValue, so an unset export
    /// time can only be recognised by that value.
    /// </summary>
    public DateTime Exportado { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null, as every non-nullable string in this contract
    /// does.
    /// </summary>
    public string VersionOrigen { get; set; } = "";

    public string Titulo { get; set; } = "";
    /// <summary>
    /// Project information reuses ParamDto, the same record that carries view, sheet, reference
    /// plane, material and annotation parameters.
    /// </summary>
    public List<ParamDto> InfoProyecto { get; set; } = [];

    /// <summary>Materiales del proyecto.</summary>
    public List<MaterialDto> Materiales { get; set; } = [];

    public List<VinculoParamDto> ParametrosProyecto { get; set; } = [];

    /// <summary>Formatos y precisiones de las unidades del proyecto.</summary>
    public List<UnidadDto> Unidades { get; set; } = [];

    /// <summary>
    /// Patrones, FiltrosVista, Cabezas, Geometrias and Definiciones are string-keyed dictionaries,
    /// so each key holds at most one entry. Add throws on a duplicate key, while indexer assignment
    /// replaces the earlier value.
    /// </summary>
    public Dictionary<string, PatronDto> Patrones { get; set; } = [];

    /// <summary>Vistas plantilla disponibles para asignarlas como
    /// plantilla de otras vistas y tablas.</summary>
    public List<VistaDto> Plantillas { get; set; } = [];

    /// <summary>Definiciones de los filtros de vista referenciados.</summary>
    public Dictionary<string, FiltroDefDto> FiltrosVista { get; set; } = [];

    /// <summary>Ubicación del proyecto y ángulo de norte
    /// verdadero.</summary>

    public UbicacionDto? Ubicacion { get; set; }
    public List<NivelDto> Niveles { get; set; } = [];
    public Dictionary<string, CabezaDto> Cabezas { get; set; } = [];
    public List<EjeDto> Ejes { get; set; } = [];
    public List<TipoDto> Tipos { get; set; } = [];
    public List<ElementoDto> Elementos { get; set; } = [];
    public List<string> Omitidos { get; set; } = [];
    /// <summary>
    /// Each key maps to a list, so one key can carry several MallaDto entries, and an empty list
    /// under a key is a different state from a missing key.
    /// </summary>
    public Dictionary<string, List<MallaDto>> Geometrias { get; set; } = [];
    public Dictionary<string, FamiliaDefDto> Definiciones { get; set; } = [];

    /// <summary>
    /// Vistas uses the same VistaDto as Plantillas, so the EsPlantilla flag and the template
    /// members exist on records in both lists.
    /// </summary>
    public List<VistaDto> Vistas { get; set; } = [];
    public List<TablaDto> Tablas { get; set; } = [];
    public List<PlanoDto> Planos { get; set; } = [];
    public List<AnotacionDto> Anotaciones { get; set; } = [];
    public List<GrupoDto> Grupos { get; set; } = [];

    /// <summary>
    /// Phases are bare strings, so only their text and their order in the list travel with the
    /// package.
    /// </summary>
    public List<string> Fases { get; set; } = [];
}

public sealed class UnidadDto
{
    public string Especificacion { get; set; } = ""; // ForgeTypeId.TypeId
    public string Unidad { get; set; } = ""; // símbolo (ForgeTypeId.Symbol)
    public double Precision { get; set; }
}
/// <summary>
/// Id and the other ids here are longs, so a view's template, level or uncontrolled members are
/// referenced by value and not by object.
/// </summary>
public sealed class VistaDto
{
    public long Id { get; set; } // ElementId
    public string Nombre { get; set; } = "";
    public string Tipo { get; set; } = ""; // ViewType.ToString()
    public string? TipoVista { get; set; } // ViewFamilyType.Name
    public int Detalle { get; set; }
    public int Estilo { get; set; }
    /// <summary>
    /// Defaults to -1, the same sentinel AnotacionDto.Elemento uses, so 0 is not the empty value
    /// here.
    /// </summary>
    public long NivelId { get; set; } = -1;
    /// <summary>
    /// Starts at 100 when not set.
    /// </summary>
    public int Escala { get; set; } = 100;
    public bool Recorte { get; set; }
    public bool RecorteVisible { get; set; }
    /// <summary>
    /// The box, range and section arrays are nullable and their length is not fixed by the type;
    /// null means nothing was stored.
    /// </summary>
    public double[]? CajaMin { get; set; }
    public double[]? CajaMax { get; set; }
    public double[]? CajaTransformacion { get; set; }
    public List<double[]>? Rango { get; set; }
    public List<int> CategoriasOcultas { get; set; } = [];
    public double[]? Ojo { get; set; }
    public double[]? Arriba { get; set; }
    public double[]? Adelante { get; set; }
    public bool Perspectiva { get; set; }
    public double[]? SeccionMin { get; set; }
    public double[]? SeccionMax { get; set; }
    public double[]? SeccionTransformacion { get; set; }
    public List<ParamDto> Parametros { get; set; } = [];
    /// <summary>
    /// Null until set. EsPlantilla is a separate flag that marks this view itself as a template.
    /// </summary>
    public string? Plantilla { get; set; }
    public bool EsPlantilla { get; set; }
    /// <summary>
    /// A null list here is a distinct state from an empty list.
    /// </summary>
    public List<long>? NoControlados { get; set; }
    public List<GraficoDto> Graficos { get; set; } = [];
    public List<FiltroVistaDto> Filtros { get; set; } = [];
}

public sealed class TablaDto
{
    public long Id { get; set; }
    public int CategoriaId { get; set; } // BuiltInCategory, negativo
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Itemizar, Titulo and Encabezados start true, while TotalGeneral and TotalCuenta start false.
    /// </summary>
    public bool Itemizar { get; set; } = true;
    public bool TotalGeneral { get; set; }
    public bool TotalCuenta { get; set; }
    public bool Titulo { get; set; } = true;
    public bool Encabezados { get; set; } = true;
    public List<CampoDto> Campos { get; set; } = [];
    public List<OrdenDto> Orden { get; set; } = [];
    public List<FiltroDto> Filtros { get; set; } = [];
}
public sealed class CampoDto
{
    /// <summary>
    /// Width is the only nullable value in CampoDto; null means no width was stored.
    /// </summary>
    public int? Width { get; set; }
    public string Nombre { get; set; } = "";
    public int TipoCampo { get; set; }
    public string? Cabecera { get; set; }
    public bool Oculto { get; set; }
}
public sealed class OrdenDto
{
    /// <summary>
    /// Stored as an int rather than a CampoDto reference.
    /// </summary>
    public int Campo { get; set; }
    public bool Descendente { get; set; }
    public bool Encabezado { get; set; }
    public bool Pie { get; set; }
    public bool LineaEnBlanco { get; set; }
}
public sealed class FiltroDto // filtro de tabla de planificación
{
    public int Campo { get; set; }
    public int Tipo { get; set; } // ScheduleFilterType
    /// <summary>
    /// All three value members are nullable, and nothing here requires exactly one of them to be
    /// set.
    /// </summary>
    public double? NumericValue { get; set; }
    public int? IntegerValue { get; set; }
    public string? Txt { get; set; }
}

/// <summary>Plano del proyecto, con su cajetín, sus parámetros y sus
/// ventanas de vistas.</summary>
public sealed class PlanoDto
{
    public long Id { get; set; }
    public string Numero { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string? CajetinFamilia { get; set; }
    public string? CajetinTipo { get; set; }
    public List<ParamDto> Parametros { get; set; } = [];
    public List<VentanaDto> Ventanas { get; set; } = [];
}
public sealed class VentanaDto
{
    public long VistaId { get; set; }
    public bool EsTabla { get; set; }
    public string? TipoVentana { get; set; }
    /// <summary>
    /// Allocated as three zeros, so a window with no stored centre still has a three-element array
    /// and never null.
    /// </summary>
    public double[] Centro { get; set; } = new double[3];
}

public sealed class AnotacionDto
{
    public long VistaId { get; set; } // vista de la que cuelga
    public string Clase { get; set; } = "";
    public string? Tipo { get; set; }
    public string? Familia { get; set; } // nombre de la familia
    public string? Texto { get; set; }
    public long Elemento { get; set; } = -1; // ElementId; -1 si no
    public double[]? Punto { get; set; } // ubicación
    public double Ancho { get; set; } // ancho del texto
    /// <summary>
    /// Punto, Curva and Bucles are independent optional geometry members, and a record may carry
    /// any combination of them.
    /// </summary>
    public CurvaDto? Curva { get; set; }
    public List<List<CurvaDto>>? Bucles { get; set; }
    /// <summary>
    /// Referencias, RefElementos and RefNombres are separate nullable lists, and nothing here ties
    /// their lengths together.
    /// </summary>
    public List<string>? Referencias { get; set; }
    public List<long>? RefElementos { get; set; }
    public List<string>? RefNombres { get; set; }
    public bool Lider { get; set; }
    public int Orientacion { get; set; }

    public double Rotacion { get; set; }
    public List<ParamDto>? Parametros { get; set; }
}

public sealed class GrupoDto
{
    public string Tipo { get; set; } = "";
    /// <summary>
    /// Members are listed only by long id.
    /// </summary>
    public List<long> Miembros { get; set; } = [];
}

/// <summary>Definición paramétrica resumida de la familia:
/// parámetros, tipos con sus valores y planos de referencia.</summary>
public sealed class FamiliaDefDto
{
    public string Nombre { get; set; } = "";
    public int CategoriaId { get; set; }
    public List<FamParamDto> Parametros { get; set; } = [];
    public List<FamTipoDto> Tipos { get; set; } = [];
    public List<PlanoRefDto> Planos { get; set; } = [];
    public List<FormaDto> Formas { get; set; } = [];
    public List<CotaDto> Cotas { get; set; } = [];
    /// <summary>
    /// Colocacion starts empty. BasadaEnPlano and SiempreVertical are ints, not bools, and both
    /// start at 0.
    /// </summary>
    public string Colocacion { get; set; } = "";
    public int BasadaEnPlano { get; set; }
    public int SiempreVertical { get; set; }
    public bool EnSitio { get; set; }
    /// <summary>
    /// Defaults to -1, unlike the other int members, which start at 0.
    /// </summary>
    public int TipoPieza { get; set; } = -1;
    public List<string> Subcategorias { get; set; } = [];

    public List<string> Avisos { get; set; } = [];
    public List<ConectorDto> Conectores { get; set; } = [];
}

/// <summary>Parámetro de la familia.</summary>
public sealed class FamParamDto
{
    public string ParamName { get; set; } = "";
    /// <summary>
    /// B is a nullable int and is null by default.
    /// </summary>
    public int? B { get; set; }
    public string? Group { get; set; }
    /// <summary>
    /// Defaults to "S" when not set.
    /// </summary>
    public string StorageType { get; set; } = "S";
    public string? Specification { get; set; }
    public bool Ejemplar { get; set; }
    public string? Formula { get; set; }
}
public sealed class FamTipoDto
{
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Holds one ParamDto per string key, so a type stores at most one value for each key.
    /// </summary>
    public Dictionary<string, ParamDto> Valores { get; set; } = [];
}
public sealed class PlanoRefDto
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Burbuja, Libre and Normal each start as three zeros.
    /// </summary>
    public double[] Burbuja { get; set; } = new double[3];
    public double[] Libre { get; set; } = new double[3];
    public double[] Normal { get; set; } = new double[3];
    public List<ParamDto> Parametros { get; set; } = [];
}
public sealed class FormaDto
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Tipo defaults to "Static" and Solido defaults to true. All geometry members below are
    /// nullable and start null.
    /// </summary>
    public string Tipo { get; set; } = "Static";
    public double[]? PlanoOrigen { get; set; }
    public double[]? PlanoX { get; set; }
    public double[]? PlanoY { get; set; }
    public List<List<CurvaDto>>? Perfil { get; set; }
    public List<List<CurvaDto>>? PerfilSuperior { get; set; }
    public double Inicio { get; set; }
    public double Fin { get; set; }
    public bool Solido { get; set; } = true;
    public CurvaDto? Eje { get; set; }
    public List<CurvaDto>? Camino { get; set; }
    public double[]? CaminoOrigen { get; set; }
    public double[]? CaminoX { get; set; }
    public double[]? CaminoY { get; set; }
    public string? Subcategoria { get; set; }
    public string? Material { get; set; }
    public bool[]? Visibilidad { get; set; }
    /// <summary>
    /// Maps int keys to strings, with one entry per key.
    /// </summary>
    public Dictionary<int, string> Asociaciones { get; set; } = [];
    public List<MallaDto>? Respaldo { get; set; }
    public List<MallaDto>? Mallas { get; set; }
}
public sealed class CotaDto
{
    public string? Etiqueta { get; set; }
    public bool Bloqueada { get; set; }
    public bool Iguales { get; set; }

    /// <summary>
    /// Planos holds strings only, with no link to PlanoRefDto objects.
    /// </summary>
    public List<string> Planos { get; set; } = [];

    /// <summary>
    /// Origen, Direccion and VistaDir are allocated as three zeros, so they are never null.
    /// </summary>
    public double[] Origen { get; set; } = new double[3];
    public double[] Direccion { get; set; } = new double[3];

    public double[] VistaDir { get; set; } = new double[3];
}

/// <summary>Ubicación del proyecto y ángulo de norte verdadero.</summary>
public sealed class UbicacionDto
{
    public double Este { get; set; }
    public double Norte { get; set; }
    public double Elevacion { get; set; }
    public double Angulo { get; set; }
}

/// <summary>Material del proyecto con clase, color, transparencia,
/// brillo, suavidad y apariencia, además de sus parámetros.</summary>
public sealed class MaterialDto
{
    public string Nombre { get; set; } = "";
    public string? Clase { get; set; }
    /// <summary>
    /// R, G and B are bytes, so each channel is limited to 0 through 255, and all three start at
    /// 128.
    /// </summary>
    public byte R { get; set; } = 128;
    public byte G { get; set; } = 128;
    public byte B { get; set; } = 128;
    public int Transparencia { get; set; }
    public int Brillo { get; set; }
    public int Suavidad { get; set; }
    /// <summary>
    /// Apariencia is the only nullable member of MaterialDto and starts null.
    /// </summary>
    public AparienciaDto? Apariencia { get; set; }
    public List<ParamDto> Parametros { get; set; } = [];
}
