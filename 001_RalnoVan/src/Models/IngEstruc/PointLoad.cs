/*
 * One load on one node, for one primary load case, in the given direction.
 */
namespace RalnoVan.Models.IngEstruc;

public sealed class PointLoad
{
    public int           NodeId    { get; set; }
    public int           CaseId   { get; set; }   // caso de carga primario
    public LoadDirection Direction { get; set; }
    public double        Value     { get; set; }
}
