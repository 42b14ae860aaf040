/*
 * The room-creation window that CrearAmbientes.PushButton opens, built in code. Actualizar reads the
 * active floor plan (or every level's plan) and lists its unnamed rooms through RoomCreationHelpers;
 * the user edits number and name, ticks what to keep, picks a tag type and applies. Crear recintos
 * makes rooms in the closed regions that hold none. Every change to the model is queued on the
 * shared ExternalActionDispatcher and runs in Revit's context. Actual is the open window, or null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Binding = System.Windows.Data.Binding;
using Autodesk.Revit.DB;
using Budgeting;
using Diagnostics2;
using Finishes;
using MelmeBex.Localization;
using MelmeBex.Models.CrearAmbientes;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Code-built window that lists a plan's rooms for renaming and tagging; the model is never
    /// changed here directly, because every change is queued on the dispatcher and finishes in
    /// Terminar.
    /// </summary>
    internal sealed class CrearAmbientesWindow : Window
    {
        /// <summary>
        /// Set by each new window in its constructor, so it points to the most recently opened one.
        /// </summary>
        public static CrearAmbientesWindow Actual { get; private set; }

        private readonly ExternalActionDispatcher _handler;
        private readonly DataGrid _lista = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, MinHeight = 260, MaxHeight = 480 };
        private readonly CheckBox _todosLosNiveles = new CheckBox { Content = Lang.Get("CRA_AllLevels"), Margin = new Thickness(0, 0, 12, 0) };
        private readonly CheckBox _etiquetar = new CheckBox { Content = Lang.Get("CRA_Tag"), IsChecked = true, Margin = new Thickness(0, 0, 8, 0) };
        private readonly ComboBox _etiquetas = new ComboBox { MinWidth = 200 };
        private readonly TextBlock _resumen = new TextBlock { Margin = new Thickness(0, 8, 0, 8) };
        private Document _doc;
        private ViewPlan _plano;
        private List<AmbientePorCrear> _ambientes = new List<AmbientePorCrear>();

        public CrearAmbientesWindow(ExternalActionDispatcher handler)
        {
            _handler = handler;
            Actual = this;
            // Cleared only while it still points at this window, so closing an older window does
            // not clear a newer one's reference.
            Closed += (s, e) => { if (Actual == this) Actual = null; };
            Title = Lang.Get("CRA_Title");
            Width = 640;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // PropertyChanged pushes a tick into Incluir at once instead of waiting for the cell
            // to lose focus.
            _lista.Columns.Add(new DataGridCheckBoxColumn { Header = Lang.Get("CRA_Include"), Binding = new Binding(nameof(AmbientePorCrear.Incluir)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
            _lista.Columns.Add(new DataGridTextColumn { Header = Lang.Get("CRA_Number"), Binding = new Binding(nameof(AmbientePorCrear.Numero)) });
            _lista.Columns.Add(new DataGridTextColumn { Header = Lang.Get("CRA_Name"), Binding = new Binding(nameof(AmbientePorCrear.Nombre)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _lista.Columns.Add(new DataGridTextColumn { Header = Lang.Get("CRA_Level"), Binding = new Binding(nameof(AmbientePorCrear.Nivel)), IsReadOnly = true });
            _lista.Columns.Add(new DataGridTextColumn { Header = "m²", Binding = new Binding(nameof(AmbientePorCrear.AreaTexto)), IsReadOnly = true });
            _lista.Columns.Add(new DataGridTextColumn { Header = Lang.Get("CRA_State"), Binding = new Binding(nameof(AmbientePorCrear.Estado)), IsReadOnly = true });
            _lista.MouseDoubleClick += (s, e) => Mostrar();

            // Toggling all levels rebuilds the list from the plans of every level or only the
            // current one.
            _todosLosNiveles.Click += (s, e) => Cargar();

            var opciones = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            opciones.Children.Add(_todosLosNiveles);
            opciones.Children.Add(_etiquetar);
            opciones.Children.Add(_etiquetas);

            var crear = new Button { Content = Lang.Get("CRA_CreateRooms"), Padding = new Thickness(12, 4, 12, 4) };
            crear.Click += (s, e) => CrearRecintos();
            var aplicar = new Button { Content = Lang.Get("CRA_Apply"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
            aplicar.Click += (s, e) => Aplicar();
            var cerrar = new Button { Content = Lang.Get("Common_Close"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            cerrar.Click += (s, e) => Close();

            var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            botones.Children.Add(crear);
            botones.Children.Add(aplicar);
            botones.Children.Add(cerrar);

            var raiz = new StackPanel { Margin = new Thickness(12) };
            raiz.Children.Add(opciones);
            raiz.Children.Add(_lista);
            raiz.Children.Add(_resumen);
            raiz.Children.Add(botones);
            Content = raiz;
        }

        /// <summary>Follows the document and view the user works in; a view that is no floor plan keeps the last plan.</summary>
        public void Actualizar(Document doc, View vista)
        {
            if (doc == null) return;
            // A plan from another document is meaningless, so switching documents drops it until a
            // plan view of the new one is seen.
            if (doc != _doc) _plano = null;
            _doc = doc;
            // Only a view that resolves to a floor plan replaces the stored plan; any other view
            // leaves the last plan in use.
            if (RoomCreationHelpers.TryGetPlanView(vista, out var plano, out _)) _plano = plano;
            Cargar();
        }

        /// <summary>
        /// With no plan there is nothing to process; otherwise the helper returns the current plan
        /// or, when the box is ticked, the plans of every level.
        /// </summary>
        private List<ViewPlan> Planos() =>
            _plano == null ? new List<ViewPlan>() : RoomCreationHelpers.GetPlansToProcess(_doc, _plano, _todosLosNiveles.IsChecked == true);

        private void Cargar()
        {
            if (_doc == null) return;
            // With no plan the list, the tag options and the summary all fall back to empty.
            _ambientes = _plano == null ? new List<AmbientePorCrear>() : RoomCreationHelpers.BuildRoomDescriptors(_doc, Planos());
            _lista.ItemsSource = _ambientes;
            var etiquetas = _plano == null ? new List<EtiquetaOpcion>() : RoomCreationHelpers.GetTagTypeOptions(_doc, _plano);
            _etiquetas.ItemsSource = etiquetas;
            // Preselects the first tag option, or nothing (-1) when the plan offers none.
            _etiquetas.SelectedIndex = etiquetas.Count > 0 ? 0 : -1;
            // The summary reads as the plan name, a dot, the room count and the CRA_Rooms text,
            // e.g. a plan with 5 rooms shows its name, · and 5.
            _resumen.Text = _plano == null ? Lang.Get("CRA_NoPlan") : _plano.Name + " · " + _ambientes.Count + " " + Lang.Get("CRA_Rooms");
        }

        private ElementId TipoEtiqueta()
        {
            var opcion = _etiquetas.SelectedItem as EtiquetaOpcion;
            // An explicit tag type is used as chosen; an automatic option or no selection falls
            // through to the helper's resolution.
            if (opcion != null && !opcion.EsAutomatica) return opcion.Id;
            // The helper picks a type from the full option list; without a plan there is no tag
            // type and the result is null.
            return _plano == null ? null : RoomCreationHelpers.ResolveTagType(_doc, _plano, (IList<EtiquetaOpcion>)_etiquetas.ItemsSource);
        }

        private void CrearRecintos()
        {
            if (_doc == null || _plano == null) { Dialogs.Show(Title, Lang.Get("CRA_NoPlan"), Dialogs.MessageIcon.Warning); return; }
            // Plans, tag flag and tag type are read now, so the queued action uses the settings as
            // they were when the button was clicked.
            var planos = Planos();
            bool etiquetar = _etiquetar.IsChecked == true;
            var tipo = TipoEtiqueta();
            // Runs later in Revit's context; the helper's counts are passed on to Terminar.
            _handler.EnqueueAction(app => Terminar(RoomCreationHelpers.CreateRoomsForPlans(_doc, planos, etiquetar, tipo)));
        }

        private void Aplicar()
        {
            // Commits a cell still being edited, such as a typed name, so its value reaches the
            // item before the rows are filtered.
            _lista.CommitEdit(DataGridEditingUnit.Row, true);
            // Only ticked rows whose Existente is true are applied.
            var elegidos = _ambientes.Where(a => a.Incluir && a.Existente).ToList();
            if (_doc == null || elegidos.Count == 0) { Dialogs.Show(Title, Lang.Get("CRA_NothingSelected"), Dialogs.MessageIcon.Warning); return; }
            bool etiquetar = _etiquetar.IsChecked == true;
            var tipo = TipoEtiqueta();
            _handler.EnqueueAction(app => Terminar(RoomCreationHelpers.CreateRoomsForPlans(_doc, elegidos, etiquetar, tipo)));
        }

        /// <summary>Runs in Revit's context after a change: reports the counts and reloads the list.</summary>
        private void Terminar(ResultadoCreacion r)
        {
            // Reloading first shows the model as the change left it before the counts are
            // reported.
            Cargar();
            // Any failure turns the report into a warning; otherwise it is informational.
            Dialogs.Show(Title, Lang.Get("CRA_Created") + ": " + r.Creados + " · " + Lang.Get("CRA_Renamed") + ": " + r.Renombrados
                + " · " + Lang.Get("CRA_Tags") + ": " + r.Etiquetas + " · " + Lang.Get("CRA_Failed") + ": " + r.Fallidos,
                r.Fallidos > 0 ? Dialogs.MessageIcon.Warning : Dialogs.MessageIcon.Information);
        }

        private void Mostrar()
        {
            // A double click on an empty area or on a row that is not Existente does nothing.
            if (!(_lista.SelectedItem is AmbientePorCrear ambiente) || !ambiente.Existente) return;
            // The active UI document is read when the action runs, and the call is skipped if none
            // is open.
            _handler.EnqueueAction(app => { if (app.ActiveUIDocument != null) RoomCreationHelpers.ShowRoom(app.ActiveUIDocument, ambiente); });
        }
    }
}
