/*
 * Asks the Desktop Window Manager to draw a WPF window with rounded corners. ApplyRoundedCorners
 * only subscribes to an event. The native call happens in SourceInitialized, once
 * WindowInteropHelper can return the window's handle, so ApplyRoundedCorners must be called before
 * the window is shown.
 */
#pragma warning disable ENC0045, EPS06, ENC0020

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using App.Resources;

namespace ContractDocuments;

internal static class WindowHelper
{
    /// <summary>
    /// Attribute id and value passed to DwmSetWindowAttribute.
    /// </summary>
    private const int PreferenciaEsquinas = 33;

    private const int EsquinasRedondeadas = 2;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    public static void ApplyRoundedCorners(Window ventana)
    {
        ventana.SourceInitialized += (sender, e) =>
        {
            try
            {
                IntPtr handle = new WindowInteropHelper(ventana).Handle;
                int preference = EsquinasRedondeadas;
                DwmSetWindowAttribute(handle, PreferenciaEsquinas, ref preference, sizeof(int));
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString9146(), ex);
            }
        };
    }
}
