using System;
using System.Windows;
using System.Windows.Interop;

namespace MelmeBex.UI
{
    /// <summary>Hace que una ventana WPF quede por encima de la ventana principal del anfitrión.</summary>
    public static class WindowOwnership
    {
        public static void Attach(Window ventana, IntPtr propietario)
        {
            if (propietario != IntPtr.Zero)
                new WindowInteropHelper(ventana).Owner = propietario;
        }
    }
}
