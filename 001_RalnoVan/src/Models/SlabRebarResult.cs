/*
 * Tallies the bars placed on a slab by layer, keeps a list of notes without duplicates, and
 * reports success once at least one bar is counted.
 */
namespace RalnoVan.Models;

public sealed class SlabRebarResult
{
    public int TopBars { get; set; }
    public int BotBars { get; set; }
    public int BastonBars { get; set; }
    public int Sets { get; set; }
    public int Splices { get; set; }
    public int Failed { get; set; }
    public bool CoverTooLarge { get; set; }
    public bool Sloped { get; set; }
    public bool Faceted { get; set; }
    public int Supports { get; set; }

    public List<string> Notas { get; } = new();
    public string SkipReasonKey { get; set; }

    public void Nota(string texto)
    {
        // Null or empty text is ignored, and text already present is not added again, so Notas
        // holds each note once.
        if (!string.IsNullOrEmpty(texto) && !Notas.Contains(texto))
            Notas.Add(texto);
    }

    public int Total => TopBars + BotBars + BastonBars;
    public bool Ok => Total > 0;

    public void Contar(SlabLayer capa, int cuantas)
    {
        // EsBaston is tested first, so a layer that both tests accept is counted in BastonBars,
        // never in TopBars.
        if (SlabRebarConfig.EsBaston(capa)) BastonBars += cuantas;
        else if (SlabRebarConfig.EsSuperior(capa)) TopBars += cuantas;
        else BotBars += cuantas;
    }
}
