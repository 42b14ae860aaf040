/*
 * Drives an embedded plan-and-elevation preview of an irregular column inside a host dialog. It
 * switches the window between a collapsed size and an expanded size that shows the section and
 * elevation panels the dialog already supplies. Callers Attach a column source, the column and an
 * optional stack, optionally wire lap guides with ConectarTraslapes, then call Refresh, which
 * repaints only while expanded. Refresh reads preview data from the source, feeds bar diameters
 * and hooks to the section, then gathers offsets and laps over the stack into the elevation and
 * applies any pending bar offsets. Edited state is saved and restored through the Read and Write
 * pairs and Restaurar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using RalnoVan.Localization;
using RalnoVan.UI.Controls;
using RalnoVan.Helpers;
using RalnoVan.Models;
using ColumnPlacer = RalnoVan.Helpers.ColumnPlacer;

namespace RalnoVan.UI.Views;

/// <summary>
/// Preview embebido de pilares irregulares: la sección en planta y el alzado de la pila, que se despliegan
/// y se recogen junto a la ventana anfitriona. No construye su propio contenido: usa los controles que
/// aporta el XAML de cada diálogo.
/// </summary>
public sealed class ColumnPreviewHost
{
    /// <summary>Ancho de la columna del alzado cuando se despliega: lo justo para ver el corte entero.</summary>
    private const double ElevationWidth = 340;

    /// <summary>Alto de la ventana desplegada.</summary>
    private const double ExpandedHeight = 780;

    private readonly Window _window;
    private readonly ColumnSectionPanel _section;
    private readonly ColumnElevationPanel _elevation;
    private readonly ColumnDefinition _colElevation;
    private readonly RowDefinition _rowSection;
    private readonly Button _toggle;
    /// <summary>
    /// Window width captured when the host is built; Collapse restores it and Expand adds the
    /// elevation column to it, so the window must have its collapsed width at construction.
    /// </summary>
    private readonly double _collapsedWidth;

    /// <summary>
    /// Set by Attach; while null, Refresh draws nothing and ConectarTraslapes does nothing.
    /// </summary>
    private IColumnSource? _source;
    private Element? _column;
    private bool _expanded;

    // Las filas con estrella de la grid externa; se guardan al desplegar y se recuperan al recoger, para
    // no asumir de qué tamaño las dejó el diálogo.
    private readonly List<(RowDefinition Row, GridLength Original)> _estrellas = new();
    // Pila de pilares del alzado; vacía, se usa solo el pilar.
    private List<Element> _stack = new();
    // Si las guías de traslape cubren toda la pila; por defecto, sí.
    private Func<bool> _continuo = () => true;

    public ColumnPreviewHost(Window window, ColumnSectionPanel section, ColumnElevationPanel elevation,
        ColumnDefinition colElevation, RowDefinition rowSection, Button toggle)
    {
        _window = window;
        _section = section;
        _elevation = elevation;
        _colElevation = colElevation;
        _rowSection = rowSection;
        _toggle = toggle;
        _collapsedWidth = window.Width;
        _toggle.Content = Lang.Get("IrrCol_Visualize");
    }

    public ColumnSectionPanel Section => _section;
    public ColumnElevationPanel Elevation => _elevation;
    public bool Expanded => _expanded;

    /// <summary>
    /// Los traslapes solo se conectan si la fuente del pilar sabe leerlos; en los demás diálogos el dato no está.
    /// </summary>
    public void ConectarTraslapes(IColumnLapConfig cfg, Action refrescar, Func<bool> continuo)
    {
        // Attach must run first, since the source type decides this; if it is not a lap source,
        // _traslape stays null and Refresh skips the guide step.
        if (_source is not IColumnLapSource) return;
        _continuo = continuo;
        _traslape = _elevation.ConectarTraslapes(cfg, refrescar);
    }

    public void Attach(IColumnSource source, Element column, List<Element>? stack = null)
    {
        _source = source;
        _column = column;
        // A null stack becomes empty, which makes Refresh read offsets and laps from the single
        // column and leaves the stack lap length at zero.
        _stack = stack ?? new List<Element>();
    }

    /// <summary>Ambos botones lo llaman: la barra del pie y el del cabecero son el mismo.</summary>
    public void Toggle()
    {
        if (_expanded) Collapse(); else Expand();
    }

    private void Expand()
    {
        _expanded = true;
        // The other star rows are set to Auto so the section row, made star below, takes all the
        // spare height of the taller window.
        RecordarEstrellas();
        _colElevation.Width = new GridLength(ElevationWidth);
        _rowSection.Height = new GridLength(1, GridUnitType.Star);
        _section.Visibility = Visibility.Visible;
        _elevation.Visibility = Visibility.Visible;
        // Tamaño manual: sin esto SizeToContent impide fijar el alto desplegado.
        _window.SizeToContent = SizeToContent.Manual;
        // Example: a collapsed width of 500 gives 500 + 340 + 12 = 852.
        _window.Width = _collapsedWidth + ElevationWidth + 12;
        _window.Height = ExpandedHeight;
        _toggle.Content = Lang.Get("IrrCol_Collapse");
    }

    private void Collapse()
    {
        _expanded = false;
        // Puts back the heights saved by RecordarEstrellas and empties the list, so the next
        // Expand records them afresh.
        foreach (var (row, original) in _estrellas) row.Height = original;
        _estrellas.Clear();
        _colElevation.Width = new GridLength(0);
        _rowSection.Height = new GridLength(0);
        _section.Visibility = Visibility.Collapsed;
        _elevation.Visibility = Visibility.Collapsed;
        _window.Width = _collapsedWidth;
        // Sin esto la altura no vuelve a la que dicta el contenido y la ventana se queda en el
        // tamaño del corte.
        _window.SizeToContent = SizeToContent.Height;
        _toggle.Content = Lang.Get("IrrCol_Visualize");
    }

    private void RecordarEstrellas()
    {
        // A non-empty list means the rows are already recorded and set to Auto; recording again
        // would save Auto as the original height.
        if (_estrellas.Count > 0) return;
        // If the section row is not in a Grid, nothing is recorded and Collapse has nothing to
        // restore.
        if (_rowSection.Parent is not System.Windows.Controls.Grid grid) return;
        foreach (RowDefinition row in grid.RowDefinitions)
        {
            if (ReferenceEquals(row, _rowSection)) continue;
            if (!row.Height.IsStar) continue;
            _estrellas.Add((row, row.Height));
            row.Height = GridLength.Auto;
        }
    }

    /// <summary>
    /// Repinta todo el preview con el pilar actual. Devuelve el aviso que haya que mostrar: sin perfil
    /// o con un recubrimiento demasiado grande.
    /// </summary>
    public string Refresh(double coverMm, IReadOnlyList<ColumnPlacer.Pt2>? hookDirs, double hookLengthFt)
    {
        // While collapsed or before Attach it returns no warning and draws nothing, so a Refresh
        // after expanding is needed to show anything.
        if (!_expanded || _source == null || _column == null) return "";

        // La base y la rejilla del pilar se leen una sola vez, mientras la sección no las tenga.
        if (_section.FootingCenter == null) ReadFooting(_column.Document, coverMm);
        var data = _source.BuildPreviewData(_column);
        if (data == null) return Lang.Get("IrrCol_NoProfile");
        // A null hookDirs takes the data's directions only when the data has some; otherwise it
        // stays null.
        if (hookDirs == null && data.HookDirs.Count > 0) hookDirs = data.HookDirs;
        if (hookLengthFt < 0 && data.HookLengthFt > 0) hookLengthFt = data.HookLengthFt;
        // A negative hook length means none was given: it takes the data's hook length if
        // positive, else 12 main diameters. Example: main diameter 0.0833 ft and no hook length
        // gives about 1.0 ft. With neither value it stays negative.
        if (hookLengthFt < 0 && data.MainDiameterFt > 0) hookLengthFt = data.MainDiameterFt * 12;   // 12 db
        HookLengthFt = hookLengthFt;
        if (!_section.AutoPerimeter)
        {
            // Sin perímetro automático no se pinta el lazo autogenerado del dato.
            data.StirrupLoops.Clear();
            data.StirrupPath = new List<ColumnPlacer.Pt2>();
        }

        // Antes de Show para que el canvas use el diámetro real en rangos de gancho y desborde.
        var canvas = _section.Canvas;
        // Rebuilt on every Refresh with one entry per data bar. The canvas's own type for that
        // index wins, then the data's type name, and a blank type gives diameter 0.
        canvas.BarDiameterFtOf.Clear();
        for (int i = 0; i < data.Bars.Count; i++)
        {
            string type = i < canvas.BarTypeOf.Count ? canvas.BarTypeOf[i] : "";
            if (string.IsNullOrWhiteSpace(type) && i < data.BarTypeNames.Count) type = data.BarTypeNames[i];
            canvas.BarDiameterFtOf.Add(string.IsNullOrWhiteSpace(type) ? 0 : RebarUtils.FindBarType(_column.Document, type)?.BarDiameterFt() ?? 0);
        }

        _section.Show(data, coverMm, hookDirs, hookLengthFt);

        var zs = new List<double>();
        // With an empty stack only the attached column is read; offsets and laps from the stacked
        // elements are concatenated in stack order.
        foreach (var forjado in _stack.Count > 0 ? _stack : new List<Element> { _column })
            zs.AddRange(_source.ReadOffsets(forjado));

        var traslapes = new List<(double Abajo, double ArribaTope)>();
        foreach (var forjado in _stack.Count > 0 ? _stack : new List<Element> { _column })
            traslapes.AddRange(_source.ReadTraslapes(forjado));
        _elevation.Show(data, zs, _source.BuildPreviewData(_stack), _section.Canvas.HookDirs, hookLengthFt, traslapes, data.HostName);
        // Traslape en la pila: el impuesto o, si no hay, el de tracción del diámetro principal.
        _elevation.Canvas.LapLengthFt = _stack.Count > 1 && data.MainDiameterFt > 0
            ? (LapOverrideFt > 0 ? LapOverrideFt : RebarUtils.TensionLapSpliceFt(data.MainDiameterFt))
            : 0;
        // Lap length above is set only for a stack of more than one element. When guides are
        // wired, they read the whole stack in continuous mode and only the column otherwise; in
        // continuous mode they replace the bar laps, so the lap length is zeroed.
        if (_traslape != null && _source is IColumnLapSource ixTr)
        {
            bool cont = _continuo();
            var stackTr = cont && _stack.Count > 0 ? _stack : new List<Element> { _column };
            _traslape.Mostrar(ixTr.LeerTraslapes(stackTr));
            // Con guías propias las barras no dibujan su traslape.
            if (cont) _elevation.Canvas.LapLengthFt = 0;
        }
        // Fondo y tope pendientes de aplicar: se fijan sobre las cotas de la pila actual.
        if (double.IsNaN(_elevation.Canvas.BarBottomFt) && _pendienteAbajo != 0)
            _elevation.Canvas.BarBottomFt = _elevation.Canvas.ZBottom + _pendienteAbajo;
        // A pending offset is applied only while that bar end is unset (NaN) and the offset is
        // non-zero, so an end already set is never overwritten. Example: ZTop 30 ft with a pending
        // top of 0.5 gives BarTopFt 30.5.
        if (double.IsNaN(_elevation.Canvas.BarTopFt) && _pendienteArriba != 0)
            _elevation.Canvas.BarTopFt = _elevation.Canvas.ZTop + _pendienteArriba;
        // Runs after every elevation value is set, because it ends by repainting the elevation.
        MarcarSeleccion();

        // Half the main diameter plus half the stirrup diameter; for example, 0.0833 and 0.0333 ft
        // give about 0.0583 ft.
        var recubrimiento = data.MainDiameterFt / 2 + data.StirrupDiameterFt / 2;
        _elevation.ShowCustomStirrups(_section.Canvas.CustomStirrups, data.Bars, recubrimiento);

        return data.CoverTooLarge ? Lang.Get("IrrCol_CoverTooLarge") : "";
    }

    /// <summary>Guías de traslape del alzado; solo existen si la fuente sabe leerlas.</summary>
    private TraslapeColumnaUi? _traslape;

    /// <summary>
    /// Offsets de fondo y tope pendientes: se guardan y se aplican con el siguiente <see cref="Refresh"/>.
    /// </summary>
    private double _pendienteAbajo, _pendienteArriba;

    /// <summary>La longitud de gancho del último <see cref="Refresh"/> (pies); las piernas del dibujo.</summary>
    public double HookLengthFt { get; private set; }

    /// <summary>Longitud de traslape impuesta (pies); con cero, <see cref="Refresh"/> usa la de tracción.</summary>
    public double LapOverrideFt { get; set; }

    /// <summary>Tramos editables en la sección.</summary>
    public bool SegmentMode
    {
        get => _section.SegmentMode;
        set => _section.SegmentMode = value;
    }

    /// <summary>Los tramos anotados (ZMín, ZMáx) para guardar.</summary>
    public List<(double, double)> Tramos => _section.Tramos;

    /// <summary>Si el lazo perimetral se genera automáticamente.</summary>
    public bool AutoPerimeter => _section.AutoPerimeter;

    public void SetAutoPerimeter(bool on) => _section.SetAutoPerimeter(on);

    /// <summary>Las Z de los estribos retirados; por Z porque los índices cambian al regenerar los estribos.</summary>
    public List<double> ReadRemovedStirrups() => _elevation.Canvas.RemovedStirrups
        .Where(i => i >= 0 && i < _elevation.Canvas.StirrupZs.Count)
        .Select(i => _elevation.Canvas.StirrupZs[i]).ToList();

    /// <summary>
    /// Maps stored Z values back to the current stirrup indices within 1e-6 ft. Zs with no matching
    /// stirrup are dropped, so the result depends on which stirrups the elevation holds when this
    /// is called.
    /// </summary>
    public void WriteRemovedStirrups(IReadOnlyList<double> zs)
    {
        var canvas = _elevation.Canvas;
        canvas.RemovedStirrups.Clear();
        for (int i = 0; i < canvas.StirrupZs.Count; i++)
            if (zs.Any(z => Math.Abs(z - canvas.StirrupZs[i]) < 1e-6)) canvas.RemovedStirrups.Add(i);
    }

    /// <summary>Fondo y tope: offset sobre la base y la cara superior del alzado.</summary>
    public double BarBottomOffsetFt => double.IsNaN(_elevation.Canvas.BarBottomFt)
        ? 0 : _elevation.Canvas.BarBottomFt - _elevation.Canvas.ZBottom;

    /// <summary>
    /// Zero while the top end is unset (NaN), otherwise its distance from ZTop; for example,
    /// BarTopFt 30.5 with ZTop 30 gives 0.5.
    /// </summary>
    public double BarTopOffsetFt => double.IsNaN(_elevation.Canvas.BarTopFt)
        ? 0 : _elevation.Canvas.BarTopFt - _elevation.Canvas.ZTop;

    /// <summary>Antes de Refresh: quedan pendientes y el siguiente Refresh los aplica.</summary>
    public void SetBarOffsets(double bot, double top)
    {
        _pendienteAbajo = bot;
        _pendienteArriba = top;
    }

    /// <summary>Tipo declarado por barra, vacío para la familia del dato.</summary>
    public List<string> ReadBarTypes()
    {
        // Pads the canvas list with blanks up to the bar count, so the padding stays in the
        // canvas. It returns only as many entries as there are bars, and any extra entries are
        // kept but not returned.
        var canvas = _section.Canvas;
        while (canvas.BarTypeOf.Count < canvas.Bars.Count) canvas.BarTypeOf.Add("");
        return canvas.BarTypeOf.Take(canvas.Bars.Count).ToList();
    }

    public void WriteBarTypes(IReadOnlyList<string> tipos, IReadOnlyList<string> disponibles)
    {
        var canvas = _section.Canvas;
        // Replaces every per-bar type; the list may be shorter than the bars, and Refresh treats
        // missing entries as blank.
        canvas.BarTypeOf.Clear();
        canvas.BarTypeOf.AddRange(tipos);
        _section.BarTypes = disponibles.ToList();
    }

    public List<CustomStirrup> ReadCustomStirrups() => _section.Read();

    public void WriteCustomStirrups(IEnumerable<CustomStirrup> stirrups) => _section.Write(stirrups);

    /// <summary>Restaura lo editado; los offsets quedan pendientes para el siguiente Refresh.</summary>
    public void Restaurar(IEnumerable<CustomStirrup> estribos, IReadOnlyList<double> quitados,
        IReadOnlyList<string> tipos, IReadOnlyList<string> disponibles,
        double fondoFt, double topeFt, bool perimetro)
    {
        // The steps run in order; an exception is logged at debug level and skips the remaining
        // steps. Removed stirrups are matched against the stirrups the elevation holds at this
        // moment.
        try
        {
            WriteCustomStirrups(estribos);
            WriteRemovedStirrups(quitados);
            WriteBarTypes(tipos, disponibles);
            SetBarOffsets(fondoFt, topeFt);
            SetAutoPerimeter(perimetro);
        }
        catch (Exception ex) { Log.Debug($"{GetType().Name}.Restaurar: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Lee base y rejilla del pilar con el mismo lector que el armado, así el preview muestra la misma
    /// geometría que se construirá.
    /// </summary>
    public void ReadFooting(Document doc, double coverMm)
    {
        // Does nothing before Attach. A read failure is logged and leaves the section untouched,
        // so the next Refresh tries again while its FootingCenter is still null.
        if (_column == null) return;
        try
        {
            var reader = new IrregularColumnRebarReader(doc);
            var cfg = new IrregularColumnRebarConfig { Cover = coverMm };
            _section.SetFooting(reader.ReadFullMat(_column, cfg), reader.ReadFootingDims(_column, cfg));
        }
        catch (Exception ex) { Log.Debug($"{GetType().Name}.ReadFooting: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>Copia al alzado las barras marcadas en la sección y lo repinta.</summary>
    public void MarcarSeleccion()
    {
        var full = _elevation.Canvas;
        // Replaces the elevation selection with the section's selected indices instead of merging
        // them.
        full.SelectedBars.Clear();
        foreach (int i in _section.Canvas.Selected) full.SelectedBars.Add(i);
        full.Refresh();
    }
}
