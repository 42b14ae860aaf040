using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace RalnoVan.Commands.RebarDetailing;

/// <summary>
/// Comando Revit: partición de barras.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed partial class CmdRebarPartition : IExternalCommand
{
}
