/*
 * Tells the window whether the dialog finished successfully when a view model asks it to close.
 */
using System;

namespace RalnoVan.VelteTec.ViewModels
{
    public class CloseWindowEventArgs : EventArgs
    {
        public bool Success { get; set; }
    }
}
