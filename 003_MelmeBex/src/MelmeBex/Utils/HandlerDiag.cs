/*
 * Opens the timing scope around one external event handler's run; disposing the scope logs it.
 */
using System;
using Autodesk.Revit.UI;
using Diagnostics2;

namespace MelmeBex.Utils
{
    public static class HandlerDiag
    {
        public static IDisposable BeginHandler(UIApplication app, string name) =>
            ExecutionScope.Begin(name, true, 2000, false, false);
    }
}
