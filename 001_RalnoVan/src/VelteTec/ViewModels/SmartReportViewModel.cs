/*
 * Builds a review report from a list of items. It counts the items by severity once and derives a
 * score and a one-line summary from those counts. Every command ends by closing the window, always
 * with Success true. The caller reads the outcome afterwards: Seleccion holds element ids when an
 * item was picked, and AccionPedida is true only when the action button was used.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logica;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.ViewModels
{
    /// <summary>
    /// Informe del motor de revisión. Enseña las incidencias con su gravedad y deja
    /// seleccionar los elementos de cada una.
    /// </summary>
    public partial class SmartReportViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Report code kept from the constructor; "RPT" unless given.
        /// </summary>
        private readonly string _codigo;

        /// <summary>Título de la ventana.</summary>
        public string Title { get; }
        /// <summary>Subtítulo; vacío si no se indica.</summary>
        public string Subtitle { get; }
        /// <summary>Incidencias del informe.</summary>
        public ObservableCollection<SmartReportItem> Items { get; }
        /// <summary>Resumen de una línea.</summary>
        public string Summary { get; }
        /// <summary>Puntuación calculada a partir de las incidencias por gravedad.</summary>
        public int Puntuacion { get; }

        /// <summary>
        /// Elementos pedidos desde un informe, para que el comando los seleccione. Null si
        /// la ventana se cerró sin elegir nada.
        /// </summary>
        public IList<ElementId> Seleccion { get; private set; }

        /// <summary>Texto del botón de acción del informe; null si el revisor no la ofrece.</summary>
        public string TextoAccion { get; }

        /// <summary>Si hay una acción que ofrecer en este informe.</summary>
        public bool HayAccion => !string.IsNullOrEmpty(TextoAccion);

        /// <summary>
        /// Se activa solo cuando se pulsa la acción, no al cerrar el informe
        /// sin más.
        /// </summary>
        public bool AccionPedida { get; private set; }

        public ICommand CloseCommand { get; }
        public ICommand SelectCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand ActionCommand { get; }

        /// <summary>Se dispara cuando la ventana debe cerrarse.</summary>
        public event EventHandler<CloseWindowEventArgs> CloseWindowRequested;

        /// <summary>
        /// Por defecto, código "RPT" y sin acción.
        /// </summary>
        public SmartReportViewModel(string title, string subtitle, IEnumerable<SmartReportItem> items,
                                    string codigo = "RPT", string textoAccion = null)
        {
            _codigo = codigo;
            Title = title ?? Localization.Lang.Get("RPT_Title");
            Subtitle = subtitle ?? string.Empty;
            TextoAccion = textoAccion;
            // A null item list yields an empty report instead of failing.
            Items = new ObservableCollection<SmartReportItem>(items ?? new List<SmartReportItem>());

            // Counts are taken once, so adding to Items later does not update the score or the
            // summary.
            int c = Items.Count(i => i.Severity == ReportSeverity.Critical);
            int m = Items.Count(i => i.Severity == ReportSeverity.Medium);
            int b = Items.Count(i => i.Severity == ReportSeverity.Low);

            // Example: 2 critical, 1 medium and 4 low items pass (2, 1, 4) to the scoring rule,
            // and the summary shows 7 in total followed by 2, 1 and 4.
            Puntuacion = ReglasVelteTec.Puntuacion(c, m, b);
            Summary = Items.Count == 0
                ? Localization.Lang.Get("RPT_SinIncidencias")
                : string.Format(Localization.Lang.Get("RPT_Resumen"), Items.Count, c, m, b);

            CloseCommand = new RelayCommand(_ => Cerrar());
            // Enabled only for a report item that has elements, so the bound row must pass itself
            // as the command parameter.
            SelectCommand = new RelayCommand(Seleccionar, p => p is SmartReportItem i && i.HasElements);
            // Export is offered only when there is at least one item.
            ExportCommand = new RelayCommand(_ => Exportar(), _ => Items.Count > 0);
            // AccionPedida solo se marca al pulsar la acción; cerrar sin pedirla no la marca.
            ActionCommand = new RelayCommand(_ => { AccionPedida = true; Cerrar(); }, _ => HayAccion);
        }

        private void Seleccionar(object parametro)
        {
            // Repeats the can-execute check because a command can be invoked without it being
            // consulted.
            if (!(parametro is SmartReportItem i) || !i.HasElements) return;

            // Copies the ids into a new list, so the result does not follow later changes to the
            // item.
            Seleccion = i.ElementIds.ToList();
            Cerrar();
        }

        private void Cerrar()
        {
            // Always Success true, whether closing, selecting or running the action; callers tell
            // these cases apart by Seleccion and AccionPedida.
            CloseWindowRequested?.Invoke(this, new CloseWindowEventArgs { Success = true });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
