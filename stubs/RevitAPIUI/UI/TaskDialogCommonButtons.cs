// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
}
