/*
 * Rearranges the minimize, maximize and close buttons of windows whose type comes from a
 * registered assembly. RegisterAssembly installs one process-wide Loaded handler per assembly.
 * That handler queues ArrangeWindowButtons for each matching window, which runs once per window.
 * ArrangeWindowButtons picks buttons whose Path geometry matches one of three shapes and whose top
 * lies near the window's top, groups them by parent Panel, and passes each group to
 * ArrangePanelButtons. That method either right-aligns the buttons in place within a Grid or moves
 * them into a new right-aligned horizontal StackPanel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Text;

namespace Licensing {
    /// <summary>Reordena los botones de minimizar, maximizar y cerrar de la barra de título de las ventanas.</summary>
    public static class TitleBarButtonLayout {
        /// <summary>Instala la compatibilidad para todas las ventanas que cargue el complemento indicado.</summary>
        public static void RegisterAssembly(Assembly complemento) {
            // The set is shared across calls and HashSet is not thread-safe, so access is locked.
            // A duplicate full name makes Add return false, so the class handler is registered at
            // most once per assembly.
            lock (Instalados) {
                if (!Instalados.Add(complemento.FullName ?? string.Empty)) return;
            }
            try {
                // The class handler sees every Window's Loaded event in the process, so windows
                // are filtered by their type's assembly. Arrangement is deferred to Loaded
                // priority so it runs after the current layout pass.
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((object objeto, RoutedEventArgs evento) => {
                    Window? window = objeto as Window;
                    if (window != null && window.GetType().Assembly == complemento) window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => ArrangeWindowButtons(window)));
                }));
            }
            catch (Exception excepcion) {
                Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString93(), excepcion);
            }
        }

        /// <summary>Revisa una ventana y agrupa sus botones de barra de título según su contenedor real.</summary>
        public static void ArrangeWindowButtons(Window ventana) {
            try {
                // The weak table remembers handled windows without keeping them alive, so a window
                // that raises Loaded again is not rearranged twice.
                if (Hechas.TryGetValue(ventana, out _)) return;
                Hechas.Add(ventana, new object());
                List<Button> botones = EnumerateDescendants(ventana).OfType<Button>().Where(boton => GetButtonKind(boton) >= 0 && IsInTitleBar(ventana, boton)).ToList();
                if (botones.Count == 0) return;
                // Buttons whose logical parent is not a Panel have a null key and are skipped.
                foreach (IGrouping<Panel, Button> grupo in botones.GroupBy(boton => boton.Parent as Panel).Where(grupo => grupo.Key != null))
                    ArrangePanelButtons(grupo.Key, grupo.ToList());
            }
            catch (Exception excepcion) {
                Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString94(), excepcion);
            }
        }

        /// <summary>Deja los botones agrupados, en orden visual y sin centrarlos.</summary>
        private static void ArrangePanelButtons(Panel original, List<Button> botones) {
            DependencyObject? padre = original.Parent;
            Grid? rejilla = original as Grid;
            // The in-place path applies only to a Grid that is not inside a DockPanel and directly
            // holds every button in the group.
            if (rejilla != null && !(padre is DockPanel) && botones.All(boton => boton.Parent == rejilla)) {
                // Descending kind puts close (2) first, so it receives the smallest right margin
                // and sits rightmost.
                List<Button> orden = botones.OrderByDescending(boton => GetButtonKind(boton)).ToList();
                double desplazamiento = 6;
                foreach (Button boton in orden) {
                    boton.HorizontalAlignment = HorizontalAlignment.Right;
                    boton.Margin = new Thickness(0, boton.Margin.Top, desplazamiento, boton.Margin.Bottom);
                    // Missing or NaN widths count as 22. Example: close at width 30 gets right
                    // margin 6, and the offset becomes 40. A maximize button with NaN width gets
                    // 40, and the offset becomes 66. Minimize gets 66, and the offset ends at 92.
                    desplazamiento += (boton.Width > 0 && !double.IsNaN(boton.Width) ? boton.Width : 22) + 4;
                }
                // Other right-aligned children in the grid are pushed left by the final offset so
                // they do not overlap the buttons.
                foreach (UIElement elemento in rejilla.Children)
                    if (elemento is FrameworkElement campos && (elemento is not Button boton || !botones.Contains(boton)) && campos.HorizontalAlignment == HorizontalAlignment.Right)
                        campos.Margin = new Thickness(campos.Margin.Left, campos.Margin.Top, campos.Margin.Right + desplazamiento, campos.Margin.Bottom);
                return;
            }
            // Any other container is left untouched.
            if (padre is not Grid && padre is not DockPanel) return;
            // Ascending kind lays out minimize, maximize and close from left to right inside the
            // new StackPanel.
            List<Button> ordenados = botones.OrderBy(boton => GetButtonKind(boton)).ToList();
            StackPanel nuevo = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            };
            // Buttons are removed first because an element can have only one logical parent.
            foreach (Button boton in ordenados) original.Children.Remove(boton);
            for (int indice = 0; indice < ordenados.Count; indice++) {
                ordenados[indice].Margin = indice == 0 ? new Thickness(0) : new Thickness(4, 0, 0, 0);
                nuevo.Children.Add(ordenados[indice]);
            }
            if (padre is Grid fila) {
                int filaOrigen = Grid.GetRow(original);
                int alturaOrigen = Grid.GetRowSpan(original);
                int columnaOrigen = Grid.GetColumn(original);
                // A grid with no columns gets a star column first, so its existing content keeps
                // column 0 and the Auto button column is added after it.
                if (fila.ColumnDefinitions.Count == 0) fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                int columnaBotones = fila.ColumnDefinitions.Count - 1;
                Grid.SetRow(nuevo, filaOrigen);
                Grid.SetRowSpan(nuevo, alturaOrigen);
                Grid.SetColumn(nuevo, columnaBotones);
                fila.Children.Add(nuevo);
                // An emptied panel is removed. Its column collapses to zero only if no other
                // element uses it, it is not the last column and it is not star-sized.
                if (original.Children.Count == 0) {
                    fila.Children.Remove(original);
                    bool quedanControles = fila.Children.Cast<UIElement>().Any(elemento => Grid.GetColumn(elemento) == columnaOrigen && !ReferenceEquals(elemento, nuevo));
                    if (!quedanControles && columnaOrigen < fila.ColumnDefinitions.Count - 1 && !fila.ColumnDefinitions[columnaOrigen].Width.IsStar)
                        fila.ColumnDefinitions[columnaOrigen].Width = new GridLength(0);
                }
            }
            else if (padre is DockPanel panel) {
                DockPanel.SetDock(nuevo, Dock.Right);
                // DockPanel docks children in order, so inserting at index 0 keeps the last child
                // as the fill element.
                panel.Children.Insert(0, nuevo);
                if (original.Children.Count == 0) panel.Children.Remove(original);
            }
        }

        private static bool IsInTitleBar(Window ventana, Button boton) {
            try {
                // The button counts as title-bar only if its top-left corner is within 48 units of
                // the window's top. TransformToAncestor throws when the button is not under the
                // window, and that case yields false.
                Point posicionRelativa = boton.TransformToAncestor(ventana).Transform(new Point(0, 0));
                return posicionRelativa.Y < 48;
            }
            catch (Exception) { return false; }
        }

        private static int GetButtonKind(Button boton) {
            // Geometries are compared as invariant-culture strings, normalized the same way as the
            // three fields, so differences in markup formatting do not matter.
            string? datos = (boton.Content as Path)?.Data?.ToString(CultureInfo.InvariantCulture);
            if (datos == null) return -1;
            if (datos == Minimizar) return 0;
            if (datos == Maximizar) return 1;
            if (datos == Quitar) return 2;
            return -1;
        }

        /// <summary>Recorre el árbol visual en profundidad y devuelve todos los descendientes, sin incluir la raíz.</summary>
        private static IEnumerable<DependencyObject> EnumerateDescendants(DependencyObject raiz) {
            Stack<DependencyObject> pendientes = new Stack<DependencyObject>();
            pendientes.Push(raiz);
            while (pendientes.Count > 0) {
                DependencyObject actual = pendientes.Pop();
                int cantidad = VisualTreeHelper.GetChildrenCount(actual);
                // Children are pushed in reverse so they pop in order, giving a pre-order walk.
                for (int indice = cantidad - 1; indice >= 0; indice--) pendientes.Push(VisualTreeHelper.GetChild(actual, indice));
                if (!ReferenceEquals(actual, raiz)) yield return actual;
            }
        }

        private static readonly ConditionalWeakTable<Window, object> Hechas = new ConditionalWeakTable<Window, object>();
        private static readonly HashSet<string> Instalados = new HashSet<string>();
        /// <summary>
        /// These three reference shapes are parsed once at type initialization and map to kinds 0,
        /// 1 and 2.
        /// </summary>
        private static readonly string Minimizar = Geometry.Parse(StringTable.GetString95()).ToString(CultureInfo.InvariantCulture);
        private static readonly string Maximizar = Geometry.Parse(StringTable.GetString96()).ToString(CultureInfo.InvariantCulture);
        private static readonly string Quitar = Geometry.Parse(StringTable.GetString97()).ToString(CultureInfo.InvariantCulture);
    }
}
