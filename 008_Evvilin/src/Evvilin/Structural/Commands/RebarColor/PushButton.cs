using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Bmp = System.Drawing.Bitmap;
using g = System.Drawing;

namespace Evvilin.Structural.Commands.RebarColor
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class PushButton : IExternalCommand { }
}
