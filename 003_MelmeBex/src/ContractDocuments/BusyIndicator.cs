/*
 * Marks a stretch of work as busy: while the returned handle lives, the wait cursor shows over the
 * add-in's windows. Handles nest; the cursor comes back when the outermost one is disposed.
 */
using System;
using System.Windows.Input;

namespace ContractDocuments
{
    public static class BusyIndicator
    {
        private static int _abiertos;

        public static IDisposable Begin2(string texto, string detalle)
        {
            if (_abiertos++ == 0) Mouse.OverrideCursor = Cursors.Wait;
            return new Fin();
        }

        private sealed class Fin : IDisposable
        {
            private bool _hecho;

            public void Dispose()
            {
                if (_hecho) return;
                _hecho = true;
                if (--_abiertos == 0) Mouse.OverrideCursor = null;
            }
        }
    }
}
