/*
 * Shows the wait cursor while a long piece of work runs; disposing the scope restores the cursor.
 */
using System;
using System.Windows.Input;

namespace ContractDocuments;

public static class BusyIndicator
{
    public static IDisposable Begin2(string title, string detail)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        public void Dispose() => Mouse.OverrideCursor = null;
    }
}
