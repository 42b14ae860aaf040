/*
 * Marks a stretch of work as busy: while the returned handle lives, the wait cursor shows over the
 * add-in's windows and the text is written to the log. Handles nest; the cursor comes back when the
 * outermost one is disposed. Update logs progress of the open stretch; Hide ends every open one, so
 * a dialog shown in the middle of the work gets the normal cursor.
 */
using System;
using System.Windows.Input;

namespace RalnoVan.Helpers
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

        public static void Update(string texto, string detalle = "") =>
            Log.Debug(string.IsNullOrEmpty(detalle) ? texto : texto + " " + detalle);

        public static void Hide()
        {
            _abiertos = 0;
            Mouse.OverrideCursor = null;
        }

        private sealed class Fin : IDisposable
        {
            private bool _hecho;

            public void Dispose()
            {
                if (_hecho) return;
                _hecho = true;
                if (_abiertos > 0 && --_abiertos == 0) Mouse.OverrideCursor = null;
            }
        }
    }
}
