/*
 * Carries a wall parameter together with the numeric value paired with it, both fixed at
 * construction and read-only afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalnoVan.Localization;
using RalnoVan.Services;
using RalnoVan.Services.MuroEspecial;

namespace RalnoVan.UI.Controls
{
    public sealed class ParametroMuroEventArgs : EventArgs
    {
        public ParametroMuroEventArgs(ParametroMuro parametro, double valor)
        {
            Parametro = parametro;
            Valor = valor;
        }

        public ParametroMuro Parametro { get; }
        public double Valor { get; }
    }
}
