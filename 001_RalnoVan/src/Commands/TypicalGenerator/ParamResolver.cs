/*
 * Reads a value for a typical sheet from an element: the first of the given parameter names found
 * on the element, else on its type, as display text (empty when none holds a value).
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Commands.TypicalGenerator;

public sealed class ParamResolver
{
    private readonly Document _doc;

    public ParamResolver(Document doc) => _doc = doc;

    public string Valor(ElementId id, params string[] nombres)
    {
        Element? el = _doc.GetElement(id);
        if (el == null) return string.Empty;
        Element? tipo = _doc.GetElement(el.GetTypeId());
        foreach (string n in nombres)
            foreach (Element? e in new[] { el, tipo })
            {
                Parameter? p = e?.LookupParameter(n);
                if (p == null || !p.HasValue) continue;
                string? v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                if (!string.IsNullOrWhiteSpace(v)) return v!.Trim();
            }
        return string.Empty;
    }
}
