/*
 * Defines the serializable shapes of a model package: levels, grids, layered types, placed
 * elements, curves, meshes, parameters and parameter-to-category bindings. PaqueteIO turns a
 * package into compact JSON compressed with GZip, and turns such a file back into objects.
 * Nullable members are left out of the file when null. Non-nullable lists and sentinel ids are
 * always written, and properties missing on read keep their initializer values. Lengths are stored
 * in internal feet, and curve, mesh and parameter members use short JSON keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelmeBex.Commands.PuenteVersiones;

/// <summary>Estructura del paquete .cjvb.</summary>
public sealed class NivelDto
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public double Elevacion { get; set; }                    // pies internos
    /// <summary>
    /// Always present, possibly empty; the nullable TipoParametros below is omitted from the file
    /// when it is null.
    /// </summary>
    public List<ParamDto> Parametros { get; set; } = new List<ParamDto>();

    public string? Cabeza { get; set; }
    public string? TipoNombre { get; set; }
    public List<ParamDto>? TipoParametros { get; set; }     // parámetros del TIPO del nivel
}

public sealed class EjeDto
{
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Always serialized, so a grid read from a file without a curve still gets a default "L" curve
    /// with no points.
    /// </summary>
    public CurvaDto Curva { get; set; } = new CurvaDto();   // Arc -> A, Line -> L
    public string? TipoNombre { get; set; }
    public string? Cabeza { get; set; }
    public List<ParamDto>? TipoParametros { get; set; }
    public List<ParamDto>? Parametros { get; set; }
    /// <summary>
    /// Nullable so that an unset extent is dropped from the JSON rather than written as 0.
    /// </summary>
    public double? ZMin { get; set; }
    public double? ZMax { get; set; }
}

public sealed class CapaDto
{
    public string Funcion { get; set; } = "";
    /// <summary>
    /// Thickness in feet; the function is kept as text.
    /// </summary>
    public double Espesor { get; set; }         // pies
    public string? Material { get; set; }
}

public sealed class TipoDto
{
    public long Id { get; set; }
    public string Categoria { get; set; } = "";
    public int CategoriaId { get; set; }
    public string Clase { get; set; } = "";
    public string Familia { get; set; } = "";
    public string? TipoMuro { get; set; }
    public string Nombre { get; set; } = "";
    public List<CapaDto>? Capas { get; set; }
    public int CapasExteriores { get; set; }
    public int CapasInteriores { get; set; }
    public List<ParamDto> Parametros { get; set; } = new List<ParamDto>();
}

public sealed class ElementoDto
{
    public long Id { get; set; }
    /// <summary>
    /// -1 marks the absence of a reference. NivelId, AnfitrionId, PadreId and NivelSuperiorId use
    /// the same sentinel, and it is written out because it is not null.
    /// </summary>
    public long TipoId { get; set; } = -1;     // -1 = sin tipo
    public string UniqueId { get; set; } = "";
    public string Clase { get; set; } = "";
    public string Categoria { get; set; } = "";
    public int CategoriaId { get; set; }
    public bool EnSitio { get; set; }
    public long NivelId { get; set; } = -1;
    public long AnfitrionId { get; set; } = -1;
    public long PadreId { get; set; } = -1;
    public long NivelSuperiorId { get; set; } = -1;
    public double[]? Punto { get; set; }
    public double Rotacion { get; set; }
    public CurvaDto? Curva { get; set; }
    public bool GiroMano { get; set; }
    public bool GiroCara { get; set; }
    public int Estructural { get; set; }
    public double Altura { get; set; }
    public double DesfaseBase { get; set; }
    public bool Volteado { get; set; }
    /// <summary>
    /// Each inner list is one loop of curves.
    /// </summary>
    public List<List<CurvaDto>>? Contornos { get; set; }
    public double[]? CajaMin { get; set; }
    public double[]? CajaMax { get; set; }

    public double Diametro { get; set; }
    public double Ancho { get; set; }
    public double Alto { get; set; }
    public string? Sistema { get; set; }
    public List<ParamDto> Parametros { get; set; } = new List<ParamDto>();
    public List<MallaDto>? Mallas { get; set; }
    public string? GeoId { get; set; }
    /// <summary>
    /// Flat array; this type does not enforce its length.
    /// </summary>
    public double[]? Transformacion { get; set; }
    public bool Espejada { get; set; }
    public List<CurvaDto>? Camino { get; set; }
    public List<int>? Justificaciones { get; set; }
    public List<double>? Anchos { get; set; }
    public List<bool>? DefinePendiente { get; set; }
    public List<double>? Pendientes { get; set; }
    public List<double>? Desfases { get; set; }
    public List<double>? Voladizos { get; set; }
    public List<double[]>? Puntos { get; set; }
    public List<double[]>? LineasU { get; set; }
    public List<double[]>? LineasV { get; set; }
    public double[]? PlanoOrigen { get; set; }
    public double[]? PlanoX { get; set; }
    public double[]? PlanoY { get; set; }
    public double ExtInicio { get; set; }   // pies
    public double ExtFin { get; set; }
    public bool Rectangular { get; set; }
    public string? Estilo { get; set; }
}

public sealed class CurvaDto
{
    /// <summary>
    /// Curves occur in large numbers, so one-letter keys "K" and "P" keep the file small. Each
    /// point is a double array.
    /// </summary>
    [JsonPropertyName("K")]
    public string Kind { get; set; } = "L";                        // "L" o "A"
    [JsonPropertyName("P")]
    public List<double[]> Points { get; set; } = new List<double[]>();
}

public sealed class MallaDto
{
    [JsonPropertyName("V")]
    public List<double> Vertices { get; set; } = new List<double>();   // vértices, pies
    [JsonPropertyName("T")]
    public List<int> Triangles { get; set; } = new List<int>();         // índices de los triángulos
    public string? Material { get; set; }
    public bool Cerrada { get; set; }
}

public sealed class ParamDto
{
    [JsonPropertyName("N")]
    public string Name { get; set; } = "";
    [JsonPropertyName("B")]
    public int? BuiltInId { get; set; }
    [JsonPropertyName("G")]
    public string? Guid { get; set; }
    [JsonPropertyName("S")]
    public string StorageCode { get; set; } = "S";             // "D" pies / "I" entero / "S" texto / "E" ElementId
    [JsonPropertyName("Esp")]
    public string? SpecTypeId { get; set; }                  // ForgeTypeId.TypeId
    [JsonPropertyName("D")]
    public double? DoubleValue { get; set; }                    // pies internos
    [JsonPropertyName("I")]
    public int? IntegerValue { get; set; }
    public string? Txt { get; set; }
    public string? Ref { get; set; }                 // por nombre
    /// <summary>
    /// Produced by PuenteLecturaParametros.ClaveCategoria.
    /// </summary>
    public string? RefCat { get; set; }              // "c" + categoría built-in | nombre de la clase
    [JsonPropertyName("Vs")]
    public string? DisplayValue { get; set; }                   // AsValueString, sólo informativo
    [JsonPropertyName("Ro")]
    public bool IsReadOnly { get; set; }
    [JsonPropertyName("F")]
    public bool IsUnbound { get; set; }                       // ni built-in ni vinculado en el proyecto
}

/// <summary>Un parámetro con las categorías donde hay que vincularlo. Sin valor.</summary>
public sealed class VinculoParamDto
{
    /// <summary>
    /// Carries name, spec, storage code and, for shared parameters, the Guid, but never a value.
    /// </summary>
    [JsonPropertyName("P")]
    public ParamDto Param { get; set; } = new ParamDto();
    public List<int> Categorias { get; set; } = new List<int>();
    /// <summary>
    /// False means an instance binding.
    /// </summary>
    public bool EsTipo { get; set; }                    // true → vincular de tipo (TypeBinding)
}

public static class PaqueteIO
{
    public const string Extension = ".cjvb";

    /// <summary>
    /// Shared by writing and reading. WhenWritingNull drops every null property, and unindented
    /// output keeps the file compact.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// File.Create overwrites an existing file at the path; the extension is not added. The GZip
    /// stream is disposed before the file stream, so the compressed trailer is flushed before the
    /// file closes.
    /// </summary>
    public static void Guardar(PaqueteModelo paquete, string ruta)
    {
        using FileStream fs = File.Create(ruta);
        using GZipStream gz = new GZipStream(fs, CompressionLevel.Optimal);
        // Serializes straight into the compressed stream with no intermediate string.
        JsonSerializer.Serialize(gz, paquete, Opciones);
    }

    public static PaqueteModelo Leer(string ruta)
    {
        using FileStream fs = File.OpenRead(ruta);
        using GZipStream gz = new GZipStream(fs, CompressionMode.Decompress);
        // Malformed JSON raises JsonException from here.
        var p = JsonSerializer.Deserialize<PaqueteModelo>(gz, Opciones);
        // A file whose JSON is the literal null deserializes to null and is reported as
        // InvalidDataException.
        return p ?? throw new InvalidDataException("Paquete vacío.");
    }
}
