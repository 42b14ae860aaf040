using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace RalnoVan.Commands.RebarDetailing;

/// <summary>
/// Comando Revit: numeración de barras.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed partial class CmdRebarNumbering : IExternalCommand
{
}
