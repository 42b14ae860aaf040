/*
 * Marks a stretch of work as busy: while the returned handle lives, the wait cursor shows over the
 * add-in's windows and the text is written to the log. Handles nest; the cursor comes back when the
 * outermost one is disposed.
 */
using System;
using System.Windows.Input;

namespace SelreTix.Helpers
{
    public static class BusyOverlay
    {
        private static int _abiertos;

        public static IDisposable Show(string texto, string detalle = "")
        {
            if (_abiertos++ == 0) Mouse.OverrideCursor = Cursors.Wait;
            Log.Debug(string.IsNullOrEmpty(detalle) ? texto : texto + " " + detalle);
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
