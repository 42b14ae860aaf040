/*
 * Describes a country's building regulations as general items plus lists keyed by discipline name,
 * and merges them into one ordered list without repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.MemoriaDescriptiva.Regional;

public sealed class NormativaItem
{
    public string Codigo { get; set; } = "";
    public string Titulo { get; set; } = "";
    public NormativaItem() { }
    public NormativaItem(string codigo, string titulo) { Codigo = codigo; Titulo = titulo; }
    /// <summary>
    /// A blank code prints only the title.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Codigo) ? Titulo : $"{Codigo} — {Titulo}";
}

public sealed class NormativaPack
{
    public string CountryCode { get; set; } = "PE";
    public string PaisNombre { get; set; } = "Perú";
    public bool Verified { get; set; } = true;

    public List<NormativaItem> Generales { get; set; } = new();
    public Dictionary<string, List<NormativaItem>> PorDisciplina { get; set; } = new();

    public IReadOnlyList<NormativaItem> ParaDisciplina(DocumentDiscipline d)
    {
        // The key is the enum member name; an unknown discipline gets a fresh empty list.
        if (PorDisciplina.TryGetValue(d.ToString(), out var list)) return list;
        return new List<NormativaItem>();
    }

    public IReadOnlyList<NormativaItem> Consolidar(IEnumerable<DocumentDiscipline> disciplinas)
    {
        var visto = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var salida = new List<NormativaItem>();
        void Add(NormativaItem n)
        {
            // Code and title together form the key, compared ignoring case, so "A|x" and "a|X"
            // collapse into the first one seen.
            var k = (n.Codigo + "|" + n.Titulo).Trim();
            if (visto.Add(k)) salida.Add(n);
        }
        // General items come first, then each discipline's items in the order the disciplines
        // arrive.
        foreach (var n in Generales) Add(n);
        foreach (var d in disciplinas.Distinct())
            foreach (var n in ParaDisciplina(d)) Add(n);
        return salida;
    }
}
