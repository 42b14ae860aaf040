/*
 * Holds one label setting for a Revit category, with its label, its prefix and an on/off flag that
 * starts enabled.
 */
namespace Electrical.Catalog;

using Autodesk.Revit.DB;
using App.Text;

public sealed class CategoryLabelSetting
{
    public BuiltInCategory Categoria { get; set; }
    public string Etiqueta { get; set; } = StringTable.GetString56();
    public string Prefijo { get; set; } = StringTable.GetString56();
    public bool Activo { get; set; } = true;
}
