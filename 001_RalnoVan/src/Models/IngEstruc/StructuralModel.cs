/*
 * Gathers the full analysis model: nodes, elements, materials, sections, load cases, combinations
 * and loads. It also holds the status flags, results per case and per combination, the envelope,
 * drift and seismic results, and the message lists filled after analysis. The result dictionaries
 * and message lists are get-only, so callers fill the existing instances instead of replacing
 * them.
 */
namespace RalnoVan.Models.IngEstruc;

/// <summary>
/// Modelo estructural completo de un análisis 3D.
/// </summary>
public sealed class StructuralModel
{
    public string             ProjectName  { get; set; } = "Nuevo Proyecto";
    public DateTime           Date         { get; set; } = DateTime.Now;
    public string             NormCode     { get; set; } = "E.020 · E.030-2018 · E.060 · ACI 318-19";
    /// <summary>Cadena de metodología de solución rellenada por el solver,
    /// para imprimir al pie del reporte.</summary>
    public string             MetodoSolucion { get; set; } = "";

    public List<StructuralNode>      Nodes      { get; set; } = new();
    public List<StructuralElement>   Elements   { get; set; } = new();
    public List<StructuralMaterial>  Materials  { get; set; } = new();
    public List<CrossSection>        Sections   { get; set; } = new();
    public List<LoadCase>            LoadCases  { get; set; } = new();
    public List<LoadCombination>     Combinations { get; set; } = new();
    public List<PointLoad>           PointLoads { get; set; } = new();
    public List<DistributedLoad>     DistLoads  { get; set; } = new();
    public List<AreaMuerta>          Areas      { get; set; } = new();

    // Resultados
    public string Status { get; set; } = "Sin analizar";
    public bool   IsAnalyzed { get; set; } = false;
    public bool   IsDesigned { get; set; } = false;
    /// <summary>
    /// Starts as an empty array, not null, so it can be enumerated before any analysis.
    /// </summary>
    public IReadOnlyList<Services.IngEstruc.ResultadoDerivas> Derivas { get; set; } = Array.Empty<Services.IngEstruc.ResultadoDerivas>();

    public Dictionary<int, CaseResults> ResultsByCase        { get; } = new();
    public Dictionary<int, CaseResults> ResultsByCombination { get; } = new();

    /// <summary>Resultado que se imprime en el reporte; por defecto se imprime
    /// la envolvente.</summary>
    public string ActiveResultSet { get; set; } = "";    // "" = envolvente

    public Services.IngEstruc.SeismicResult? LastSeismic { get; set; }

    public List<string> Descartados { get; } = new();
    public List<string> Avisos      { get; } = new();
    public List<string> AvisosAnalisis { get; } = new();
    /// <summary>
    /// A single entry in Descartados is enough to mark the model incomplete.
    /// </summary>
    public bool EsIncompleto => Descartados.Count > 0;

    /// <summary>Envolvente de resultados (se llena tras analizar).</summary>
    public CaseResults? Envelope { get; set; }

    public int NodeCount    => Nodes.Count;
    public int ElementCount => Elements.Count;
    /// <summary>
    /// Six degrees of freedom per node, one for each restraint flag, so 10 nodes give 60.
    /// </summary>
    public int DOFCount     => Nodes.Count * 6;

    /// <summary>
    /// Linear search that returns the first match, or null when no node has the Id; with duplicate
    /// Ids the later entries are never returned.
    /// </summary>
    public StructuralNode?  GetNode(int id)    => Nodes.FirstOrDefault(n => n.Id == id);
    public StructuralElement? GetElement(int id) => Elements.FirstOrDefault(e => e.Id == id);
}
