/*
 * Shared helpers that give every quantity-takeoff table the same behaviour. ConfigurarTabla
 * inserts a coloured origin-dot column and attaches double-click, Enter and a context menu that
 * act on the element ids the caller's idDe extracts through Ids. Other helpers fill and test a
 * level ComboBox whose first item means all levels, build sort keys for summary chips, match
 * free-text search and style group header rows in XLSX sheets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Quantities;
using ClosedXML.Excel;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados;

namespace MelmeBex.UI.Views.Metrados
{
    /// <summary>
    /// Piezas de interfaz compartidas por las pantallas de metrados, para que
    /// sus tablas se comporten igual en todas.
    /// </summary>
    public static class MetradosUi
    {
        /// <summary>Orden de partidas compartido con los modelos estructurales.</summary>
        public static readonly string[] OrdenEstructural = { "Zapata", "Cimentación", "Columna", "Placa",
            "Viga", "Losa", "Escalera", "Piso de concreto", "Otros" };

        /// <summary>
        /// Prepara un DataGrid de detalle de metrado: columna de origen del
        /// dato, doble clic y Enter a zoom y menú contextual.
        ///
        /// revit = null deja la tabla sin acciones sobre el modelo.
        /// </summary>
        public static void ConfigurarTabla(DataGrid grid, RevitDocumentService revit,
                                           Func<object, long> idDe,
                                           string rutaFuente = "FuenteCantidad",
                                           string rutaNota = "NotaCalidad")
        {
            AgregarColumnaOrigen(grid, rutaFuente, rutaNota);
            // The handlers are attached even when revit is null. Each one checks it, so the menu
            // still appears, but only the copy-ids action does anything.
            ConectarRevit(grid, revit, idDe);
        }

        /// <summary>
        /// Bolita de origen: verde = cantidad medida del modelo, ámbar =
        /// partida estándar, rojo = sin dato, gris = sin fuente.
        /// </summary>
        public static void AgregarColumnaOrigen(DataGrid grid,
                                                 string rutaFuente = "FuenteCantidad",
                                                 string rutaNota = "NotaCalidad")
        {
            // The cell template is built in code as a 7-pixel ellipse whose fill is bound to the
            // source property.
            var fabrica = new FrameworkElementFactory(typeof(Ellipse));
            fabrica.SetValue(FrameworkElement.WidthProperty, 7d);
            fabrica.SetValue(FrameworkElement.HeightProperty, 7d);
            fabrica.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            fabrica.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fabrica.SetBinding(Shape.FillProperty, new Binding(rutaFuente) { Converter = ColorOrigen.Instancia });
            // A binding without a path hands the whole row to TextoOrigen, which reads both
            // properties by name from the packed "fuente|nota" parameter.
            fabrica.SetBinding(FrameworkElement.ToolTipProperty, new Binding
            {
                Converter = TextoOrigen.Instancia,
                ConverterParameter = rutaFuente + "|" + rutaNota
            });
            // The column is inserted at index 0 so it always comes first, and sorting it sorts by
            // the raw source text.
            grid.Columns.Insert(0, new DataGridTemplateColumn
            {
                Header = "",
                Width = 18,
                CanUserResize = false,
                SortMemberPath = rutaFuente,
                CellTemplate = new DataTemplate { VisualTree = fabrica }
            });
        }

        private static void ConectarRevit(DataGrid grid, RevitDocumentService revit, Func<object, long> idDe)
        {
            grid.MouseDoubleClick += (s, e) =>
            {
                // Only clicks inside a row count; the header or empty space yields no DataGridRow
                // and is ignored.
                if (revit == null || e.OriginalSource is not DependencyObject fuente) return;
                if (ItemsControl.ContainerFromElement(grid, fuente) is DataGridRow fila && fila.Item != null)
                {
                    long id = idDe(fila.Item);
                    // Ids of zero or less mean there is no model element, so nothing is shown.
                    if (id > 0) revit.ShowElements(new[] { id });
                }
            };

            var menu = new ContextMenu();
            // Each action reads the current selection when it is clicked, not when the menu was
            // built.
            menu.Items.Add(Opcion(Lang.Get("Met_ViewInRevit"), () => revit?.ShowElements(Ids(grid, idDe))));
            menu.Items.Add(Opcion(Lang.Get("Common_Select"), () => revit?.SeleccionarElementos(Ids(grid, idDe))));
            menu.Items.Add(Opcion(Lang.Get("Common_Isolate"), () => revit?.AislarElementos(Ids(grid, idDe))));
            menu.Items.Add(new Separator());
            menu.Items.Add(Opcion(Lang.Get("Met_CopyIds"), () =>
            {
                var sel = Ids(grid, idDe);
                // Ids are copied comma-separated, for example "101, 205". An empty selection
                // leaves the clipboard unchanged.
                if (sel.Count > 0) Clipboard.SetText(string.Join(", ", sel));
            }));
            grid.ContextMenu = menu;

            // PreviewKeyDown catches Enter before the DataGrid can use it to move to the next row.
            // Handled suppresses that move only when elements are actually shown.
            grid.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Return && revit != null && grid.SelectedItems.Count > 0)
                {
                    revit.ShowElements(Ids(grid, idDe));
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Non-positive ids are dropped and duplicates removed, so several selected rows of one
        /// element yield a single id.
        /// </summary>
        public static List<long> Ids(DataGrid grid, Func<object, long> idDe)
            => grid.SelectedItems.Cast<object>().Select(idDe).Where(id => id > 0).Distinct().ToList();

        public static string Conteo(int n) => string.Format(Lang.Get("Met_ElementsShort"), n);
        public static string Elementos(int n) => $"({n} {Lang.Get("Common_Elements")})";

        /// <summary>
        /// Llena el selector de niveles de un ComboBox, conservando la
        /// selección previa: primero los niveles del modelo en su orden,
        /// luego los demás presentes en orden ordinal.
        /// </summary>
        public static void LlenarNiveles(ComboBox combo, IEnumerable<string> usados, RevitDocumentService revit)
        {
            // The previous choice is read from the Tag before the items are cleared. Index 0, the
            // all-levels item, has no Tag and gives null.
            string previo = combo.SelectedIndex > 0 ? (combo.SelectedItem as ComboBoxItem)?.Tag as string : null;
            var presentes = new HashSet<string>(usados.Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.Ordinal);
            // Model levels keep the model's order but only if some row uses them. Levels in use
            // but unknown to the model, or every level when there is no Revit, follow in ordinal
            // order.
            var niveles = (revit?.ObtenerNiveles() ?? Enumerable.Empty<MelmeBex.Models.Metrados.NivelDto>())
                .Select(n => n.Nombre).Where(presentes.Contains).ToList();
            niveles.AddRange(presentes.Except(niveles).OrderBy(n => n, StringComparer.Ordinal));

            combo.Items.Clear();
            combo.Items.Add(new ComboBoxItem { Content = Lang.Get("Planos_AllLevels") });
            foreach (var nivel in niveles)
                combo.Items.Add(new ComboBoxItem { Content = nivel, Tag = nivel });
            // The item index is the list index plus one because of the leading all-levels item.
            // With levels [N1, N2] and a previous N2 the result is 2, while a level that has
            // disappeared gives -1 + 1 = 0, meaning all levels.
            combo.SelectedIndex = Math.Max(0, niveles.IndexOf(previo ?? "\0") + 1);
        }

        /// <summary>Orden fijo según una lista de claves; el resto al final.</summary>
        public static Func<string, double> OrdenFijo(params string[] orden)
            => clave => { int i = Array.IndexOf(orden, clave); return i >= 0 ? i : orden.Length; };

        /// <summary>
        /// Orden de una ficha por el primer número que contiene su clave
        /// (con coma o punto decimal); sin número, al final.
        /// </summary>
        public static double OrdenNumero(string clave)
        {
            // The first run of digits, with an optional decimal part, is taken: "Nivel 2,5" gives
            // 2.5 and "Piso 10 B" gives 10. A comma becomes a point before an invariant parse, and
            // text with no number gets double.MaxValue and sorts last.
            var m = Regex.Match(clave ?? "", @"\d+(?:[.,]\d+)?");
            return m.Success && double.TryParse(m.Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.MaxValue;
        }

        /// <summary>
        /// Orden de una ficha de nivel siguiendo el orden de los niveles que
        /// devuelve el modelo. Un nivel desconocido, o cualquiera sin Revit,
        /// va al final.
        /// </summary>
        public static Func<string, int> OrdenNiveles(RevitDocumentService revit)
        {
            // The map is built once, when OrdenNiveles is called, and the returned function reuses
            // that snapshot.
            var mapa = new Dictionary<string, int>(StringComparer.Ordinal);
            int i = 0;
            foreach (var n in revit?.ObtenerNiveles() ?? Enumerable.Empty<MelmeBex.Models.Metrados.NivelDto>())
                if (!mapa.ContainsKey(n.Nombre)) mapa[n.Nombre] = i++;
            // Null or unknown names get int.MaxValue and sort after every known level.
            return nivel => nivel != null && mapa.TryGetValue(nivel, out int o) ? o : int.MaxValue;
        }

        /// <summary>
        /// Fila de encabezado de grupo en las hojas XLSX: texto en la primera
        /// celda, negrita y fondo claro en todo el ancho de la tabla.
        /// </summary>
        public static void EncabezadoGrupo(IXLWorksheet ws, int fila, int columnas, string texto)
        {
            // Only column 1 gets the text, while bold and the fill span columns 1 through
            // columnas.
            ws.Cell(fila, 1).Value = texto;
            var rango = ws.Range(fila, 1, fila, columnas);
            rango.Style.Font.Bold = true;
            rango.Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF2F7");
        }

        /// <summary>
        /// True si el combo no filtra (índice 0, Todos) o si el Tag del ítem
        /// elegido —la clave técnica del nivel— es ese nivel.
        /// </summary>
        public static bool PasaNivel(ComboBox combo, string nivel)
        {
            // A SelectedIndex of -1, meaning nothing chosen, is treated like the all-levels item.
            if (combo.SelectedIndex <= 0) return true;
            // The match is ordinal and case-sensitive against the Tag, not the displayed Content.
            return string.Equals((combo.SelectedItem as ComboBoxItem)?.Tag as string, nivel, StringComparison.Ordinal);
        }

        /// <summary>
        /// Búsqueda libre en todos los campos, comparando textos normalizados.
        /// </summary>
        public static bool Contiene(string busqueda, params object[] campos)
        {
            if (string.IsNullOrWhiteSpace(busqueda)) return true;
            // The search text and each field go through the same Normalizar before a substring
            // test. Null fields are skipped and non-string fields are compared through ToString.
            string texto = ClasificadorMaterial.Normalizar(busqueda);
            return campos.Any(c => c != null
                && ClasificadorMaterial.Normalizar(c.ToString()).Contains(texto));
        }

        private static MenuItem Opcion(string texto, Action accion)
        {
            var item = new MenuItem { Header = texto };
            // Exceptions from an action are logged and not rethrown, so a failing model call never
            // escapes the click handler.
            item.Click += (_, _) =>
            {
                try { accion(); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Metrados", "MetradosUi.Opcion", ex); }
            };
            return item;
        }

        private sealed class ColorOrigen : IValueConverter
        {
            public static readonly ColorOrigen Instancia = new();
            // Brochas compartidas y congeladas: se evalúan por celda.
            private static readonly Brush Real = Congelar("#34C759");
            private static readonly Brush Supuesto = Congelar("#FF9F0A");
            private static readonly Brush Ninguno = Congelar("#FF3B30");
            private static readonly Brush Neutro = Congelar("#AEAEB2");
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // A null, non-string or empty source gives grey, and one FuenteDato.EsReal accepts
                // gives green. The exact text "Sin dato" gives red, and anything else gives amber.
                if (value is not string fuente || fuente.Length == 0) return Neutro;
                if (FuenteDato.EsReal(fuente)) return Real;
                return fuente == "Sin dato" ? Ninguno : Supuesto;
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => Binding.DoNothing;
            private static Brush Congelar(string hex)
            {
                var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                b.Freeze();
                return b;
            }
        }

        private sealed class TextoOrigen : IValueConverter
        {
            public static readonly TextoOrigen Instancia = new();
            // ConverterParameter: "Propiedad de fuente|Propiedad de nota".
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Returns null, meaning no tooltip, when there is no row item or no parameter
                // string.
                if (value == null || parameter is not string rutas) return null;
                var partes = rutas.Split('|');
                string fuente = Leer(value, partes[0]);
                string nota = partes.Length > 1 ? Leer(value, partes[1]) : null;
                if (string.IsNullOrEmpty(fuente)) return string.IsNullOrEmpty(nota) ? null : nota;
                // This uses the same three-way split as ColorOrigen, so the tooltip matches the
                // dot's colour. The raw source follows in parentheses and the quality note, if
                // any, on a new line.
                string origen = FuenteDato.EsReal(fuente) ? Lang.Get("Met_OriginModel") : (fuente == "Sin dato" ? Lang.Get("Met_OriginNone") : Lang.Get("Met_OriginAssumed"));
                if (!string.IsNullOrEmpty(fuente)) origen += " (" + fuente + ")";
                return string.IsNullOrEmpty(nota) ? origen : origen + "\n" + nota;
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => Binding.DoNothing;
            private static string Leer(object item, string propiedad)
                => item.GetType().GetProperty(propiedad)?.GetValue(item) as string;
        }
    }

    /// <summary>
    /// Ficha para el panel de resumen. Encabezado != null = línea de grupo.
    /// </summary>
    public sealed class FilaPanelResumen
    {
        public string Encabezado { get; set; }
        public ChipResumen Chip { get; set; }
        /// <summary>
        /// When Encabezado is set, the row is a group header line; otherwise it shows Chip.
        /// </summary>
        public bool EsEncabezado => Encabezado != null;
    }
}
