namespace RalnoVan.Models.IngEstruc;

public sealed class DistributedLoad
{
    public int           ElementId { get; set; }
    public int           CaseId    { get; set; }
    public LoadDirection Direction { get; set; }
    public double        WStart    { get; set; }   // kN/m en nodo I
    public double        WEnd      { get; set; }   // kN/m en nodo J
}
