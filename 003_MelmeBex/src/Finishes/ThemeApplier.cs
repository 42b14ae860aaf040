/*
 * Recolours ribbon elements found in the host's main window and can undo every change.
 * FindThemedElements walks the visual tree for tab items and type-name matches, and FindByFileName
 * picks one of them by its visible text or tooltip. ApplyTheme resets that element, then paints
 * either its background and text colour or its border brush and thickness. Before a property is
 * first changed, SaveAndSet records its original local value in a private attached property on
 * that node; Restore reads the record back and removes it, which ResetElement and ResetTheme rely
 * on. All walks use explicit stacks with depth limits and skip nodes whose children cannot be
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Resources;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Finishes
{
    internal static class ThemeApplier
    {
        // Guarda el valor ORIGINAL de la propiedad visual la primera vez que se toca,
        // para poder restaurar (reset) luego.
        private static readonly DependencyProperty FondoOrig =
            DependencyProperty.RegisterAttached(StringTable.GetCachedString6229(), typeof(SavedValue), typeof(ThemeApplier));
        private static readonly DependencyProperty LetraOrig =
            DependencyProperty.RegisterAttached(StringTable.GetCachedString6230(), typeof(SavedValue), typeof(ThemeApplier));
        private static readonly DependencyProperty PincelOrig =
            DependencyProperty.RegisterAttached(StringTable.GetCachedString6231(), typeof(SavedValue), typeof(ThemeApplier));
        private static readonly DependencyProperty GrosorOrig =
            DependencyProperty.RegisterAttached(StringTable.GetCachedString6232(), typeof(SavedValue), typeof(ThemeApplier));

        // Propiedad que pinta el fondo del control.
        private static DependencyProperty GetBackgroundProperty(DependencyObject nodo) => nodo switch
        {
            Border => Border.BackgroundProperty,

            Control => Control.BackgroundProperty,

            Panel => Panel.BackgroundProperty,

            _ => null,
        };

        /// <summary>
        /// TextBlock needs its own case because it is not a Control. Any other node gives null, and
        /// SaveAndSet and Restore then do nothing for it.
        /// </summary>
        private static DependencyProperty GetForegroundProperty(DependencyObject nodo) => nodo switch
        {
            TextBlock => TextBlock.ForegroundProperty,
            Control => Control.ForegroundProperty,
            _ => null,
        };

        private static DependencyProperty GetBorderBrushProperty(DependencyObject nodo) => nodo switch
        {
            Border => Border.BorderBrushProperty,
            Control => Control.BorderBrushProperty,
            _ => null,
        };

        private static DependencyProperty GetBorderThicknessProperty(DependencyObject nodo) => nodo switch
        {
            Border => Border.BorderThicknessProperty,
            Control => Control.BorderThicknessProperty,
            _ => null,
        };

        // Guarda/aplica/restaura una propiedad de forma genérica.
        private static void SaveAndSet(DependencyObject nodo, DependencyProperty marca, DependencyProperty prop, object valor)
        {
            if (prop == null) return;
            try
            {
                // Only the first call on a node stores the original, so repainting without a reset
                // keeps the value from before any theme, not the previous theme colour.
                // ReadLocalValue yields UnsetValue when the property had no local value.
                if (nodo.GetValue(marca) == null)
                    nodo.SetValue(marca, new SavedValue { Valor = nodo.ReadLocalValue(prop) });
                nodo.SetValue(prop, valor);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString6193(), StringTable.GetCachedString6226(), ex);
            }
        }

        private static void Restore(DependencyObject nodo, DependencyProperty marca, DependencyProperty prop)
        {
            // Nodes that were never painted carry no marker and are left unchanged, so calling
            // this on untouched nodes has no effect.
            if (prop == null || !(nodo.GetValue(marca) is SavedValue guardado)) return;
            try
            {
                // Si no había valor local (herencia/estilo), se limpia el valor local para
                // que vuelva a tomarse lo heredado; si lo había, se reaplica exacto.
                if (ReferenceEquals(guardado.Valor, DependencyProperty.UnsetValue))
                    nodo.ClearValue(prop);
                else
                    nodo.SetValue(prop, guardado.Valor);
                // Clearing the marker lets the next SaveAndSet capture the restored value as a
                // fresh original.
                nodo.ClearValue(marca);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString6193(), StringTable.GetCachedString6227(), ex);
            }
        }

        // ---- Localizar el ribbon de Revit (árbol visual) ----

        // Visual raiz de la ventana principal de Revit.
        private static Visual GetRibbonRoot(UIApplication aplicacion)
        {
            try
            {
                IntPtr ventana = aplicacion.MainWindowHandle;
                if (ventana == IntPtr.Zero) return null;
                // Returns null when the window has no handle, has no HwndSource, or a call throws;
                // FindThemedElements then returns an empty list.
                return System.Windows.Interop.HwndSource.FromHwnd(ventana)?.RootVisual;
            }
            catch { return null; }
        }

        // Recorre el arbol visual en profundidad con tope de profundidad
        private static IEnumerable<DependencyObject> WalkVisualTree(DependencyObject raiz, int profundidadMaxima = 40)
        {
            var pila = new Stack<(DependencyObject Nodo, int Prof)>();
            // Children are pushed in index order, so the last child is popped first. The walk is a
            // lazy depth-first pre-order, yielding nodes while the caller iterates.
            pila.Push((raiz, 0));
            while (pila.Count > 0)
            {
                var (nodo, Prof) = pila.Pop();
                yield return nodo;
                // Nodes at the limit are still yielded, but their children are not read. The root
                // has depth 0, so a limit of 6 reaches descendants six levels down.
                if (Prof >= profundidadMaxima) continue;
                int hijos;
                try { hijos = VisualTreeHelper.GetChildrenCount(nodo); }
                catch { continue; }
                for (int i = 0; i < hijos; i++)
                {
                    DependencyObject hijo;
                    try { hijo = VisualTreeHelper.GetChild(nodo, i); }
                    catch { continue; }
                    if (hijo != null) pila.Push((hijo, Prof + 1));
                }
            }
        }

        // El propio elemento seguido de los descendientes de su árbol visual
        private static IEnumerable<DependencyObject> WalkFromElement(FrameworkElement elemento, int profundidadMaxima)
        {
            // WalkVisualTree yields the root first, so Skip(1) keeps the element from appearing
            // twice.
            return Enumerable.Repeat<DependencyObject>(elemento, 1)
                .Concat(WalkVisualTree(elemento, profundidadMaxima).Skip(1));
        }

        // Recorre los TextBlock del arbol buscando algun texto no vacio
        private static IEnumerable<string> GetTexts(DependencyObject raiz)
        {
            // Depth 6 limits the search to text close to the element.
            foreach (DependencyObject nodo in WalkVisualTree(raiz, 6))
                if (nodo is TextBlock texto && !string.IsNullOrWhiteSpace(texto.Text))
                    yield return texto.Text;
        }

        // Elementos del ribbon a tematizar: pestañas y los que coinciden por nombre de tipo
        internal static List<FrameworkElement> FindThemedElements(UIApplication aplicacion)
        {
            var elementos = new List<FrameworkElement>();
            Visual raiz = GetRibbonRoot(aplicacion);
            if (raiz == null) return elementos;
            foreach (DependencyObject nodo in WalkVisualTree(raiz, 40))
            {
                if (!(nodo is FrameworkElement elemento)) continue;
                // Nested matches are all collected, so a parent and its descendants can both be in
                // the list.
                bool candidato = nodo is TabItem ||
                             nodo.GetType().Name.IndexOf(StringTable.GetCachedString6228(), StringComparison.OrdinalIgnoreCase) >= 0;
                if (candidato) elementos.Add(elemento);
            }
            return elementos;
        }

        // Resuelve el control del ribbon cuyos TextBlock visibles contienen el
        // nombre del archivo (sin extensión)
        internal static FrameworkElement FindByFileName(List<FrameworkElement> elementos, string archivo,
                                              HashSet<FrameworkElement> yaUsadas = null)
        {
            if (string.IsNullOrWhiteSpace(archivo)) return null;
            string nombre = Path.GetFileNameWithoutExtension(archivo);
            // A name that is only an extension, such as .rfa, leaves an empty result, so the whole
            // input is matched instead.
            if (string.IsNullOrWhiteSpace(nombre)) nombre = archivo;
            FrameworkElement parcial = null;
            foreach (FrameworkElement elemento in elementos)
            {
                if (yaUsadas != null && yaUsadas.Contains(elemento)) continue;   // botón ya ocupado
                // Preferencia: el TextBlock visible coincide EXACTO con el nombre
                foreach (string texto in GetTexts(elemento))
                {
                    // Example: for C:\x\Muro.rfa the name is Muro. A label Muro.png matches
                    // exactly and returns at once, while Muro exterior only becomes the partial
                    // candidate.
                    string sinExtension = Path.GetFileNameWithoutExtension(texto.Trim());
                    if (string.Equals(sinExtension, nombre, StringComparison.OrdinalIgnoreCase))
                    {
                        yaUsadas?.Add(elemento);
                        return elemento;
                    }
                    // Only the first partial candidate in list order is kept, but an exact match
                    // in a later element still wins over it.
                    if (parcial == null && texto.IndexOf(nombre, StringComparison.OrdinalIgnoreCase) >= 0)
                        parcial = elemento;
                }
                // Alternativa: el tooltip del control contiene el nombre
                if (parcial == null &&
                    elemento.ToolTip is string tooltip &&
                    tooltip.IndexOf(nombre, StringComparison.OrdinalIgnoreCase) >= 0)
                    parcial = elemento;
            }
            // Recording the returned element in yaUsadas makes repeated calls map different files
            // to different controls.
            if (parcial != null) yaUsadas?.Add(parcial);
            return parcial;
        }

        // ---- Tema de los botones del ribbon ----

        // Restaura el control y aplica relleno o borde según el estilo.
        // Retorna true si alguna propiedad llegó a pintarse.
        internal static bool ApplyTheme(FrameworkElement elemento, Color color, BorderStyle estilo)
        {
            // Resetting first removes any earlier fill or border, so a switch of style never
            // leaves both painted, and the next save captures the true original.
            ResetElement(elemento);
            // Every style other than Relleno is drawn as a border, with the width taken from
            // ToBorderWidth.
            return estilo == BorderStyle.Relleno ? ApplyFill(elemento, color)
                                         : ApplyBorder(elemento, color, BorderThicknessExtensions.ToBorderWidth(estilo));
        }

        private static bool ApplyFill(FrameworkElement elemento, Color color)
        {
            var fondo = new SolidColorBrush(color);
            // Freezing makes the single brush immutable, so every node painted here can share it.
            fondo.Freeze();

            var pintado = false;
            // Fondo del propio control y de los Border de su árbol (hasta 6 niveles).
            foreach (DependencyObject nodo in WalkFromElement(elemento, 6).Where(candidato =>
                ReferenceEquals(candidato, elemento) ||
                candidato is Border))
            {
                DependencyProperty propiedad = GetBackgroundProperty(nodo);
                if (ReferenceEquals(propiedad, null)) continue;
                SaveAndSet(nodo, FondoOrig, propiedad, fondo);
                pintado = true;
            }

            // Tipo de letra según la luminancia del fondo: oscura=blanco, clara=casi negro
            var letra = new SolidColorBrush(IsDark(color) ? Color.FromRgb(255, 255, 255)
                                                          : Color.FromRgb(28, 28, 30));
            letra.Freeze();
            // Text colour goes on every node with a Foreground property down to eight levels,
            // deeper than the background pass, and does not affect the return value.
            foreach (DependencyObject nodo in WalkFromElement(elemento, 8))
                SaveAndSet(nodo, LetraOrig, GetForegroundProperty(nodo), letra);

            return pintado;
        }

        // Luminancia del fondo < 55% -> fondo oscuro.
        private static bool IsDark(Color color)
        {
            // Uses Rec. 709 luma weights. Example: pure red gives 0.2126, below 0.55, so the text
            // turns white; yellow gives 0.2126 + 0.7152 = 0.9278, so the text is near-black; mid
            // grey 128 gives about 0.502 and counts as dark.
            return (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255d < 0.55;
        }

        // Pinta pincel y grosor de borde en el propio control y en los Border de su árbol;
        // fondo y texto no se tocan. Retorna true si alguna propiedad llegó a pintarse.
        private static bool ApplyBorder(FrameworkElement elemento, Color color, double grosor)
        {
            var pincel = new SolidColorBrush(color);
            pincel.Freeze();
            var espesor = new Thickness(grosor);
            bool pintado = false;

            void Pintar(DependencyObject nodo)
            {
                SaveAndSet(nodo, PincelOrig, GetBorderBrushProperty(nodo), pincel);
                SaveAndSet(nodo, GrosorOrig, GetBorderThicknessProperty(nodo), espesor);
                // pintado becomes true for every node visited here, even one that lacks one of the
                // two properties.
                pintado = true;
            }

            // The element itself is painted only when it is a Control; an element that is a Border
            // is walked but not painted, because of the check below.
            if (elemento is Control)
                Pintar(elemento);

            // Los Border del árbol (hasta 6 niveles) se pintan sin recorrer su interior.
            var cola = new Stack<(DependencyObject Nodo, int Prof)>();
            cola.Push((elemento, 0));
            while (cola.Count > 0)
            {
                var (nodo, prof) = cola.Pop();
                // A descendant Border is painted and its subtree skipped, so Borders nested inside
                // it keep their own look.
                if (nodo is Border && !ReferenceEquals(nodo, elemento))
                {
                    Pintar(nodo);
                    continue;
                }
                // A node at depth 6 is still painted if it is a Border, but its children are not
                // read.
                if (prof >= 6) continue;
                int hijos;
                try { hijos = VisualTreeHelper.GetChildrenCount(nodo); }
                catch { continue; }
                for (int i = 0; i < hijos; i++)
                {
                    DependencyObject hijo;
                    try { hijo = VisualTreeHelper.GetChild(nodo, i); }
                    catch { continue; }
                    if (hijo != null) cola.Push((hijo, prof + 1));
                }
            }

            return pintado;
        }

        // Restaura el fondo, color de letra, pincel y grosor de los elementos marcados.
        internal static void ResetElement(FrameworkElement elemento)
        {
            // Eight levels reach every node that either painter can touch, since the text pass
            // goes eight deep and the others six.
            foreach (DependencyObject nodo in WalkFromElement(elemento, 8))
            {
                Restore(nodo, FondoOrig, GetBackgroundProperty(nodo));
                Restore(nodo, LetraOrig, GetForegroundProperty(nodo));
                Restore(nodo, PincelOrig, GetBorderBrushProperty(nodo));
                Restore(nodo, GrosorOrig, GetBorderThicknessProperty(nodo));
            }
        }

        // Localiza los elementos tematizados del ribbon y les quita el tema
        internal static int ResetTheme(UIApplication aplicacion)
        {
            List<FrameworkElement> elementos = FindThemedElements(aplicacion);
            foreach (FrameworkElement elemento in elementos) ResetElement(elemento);
            // The count is of elements found, not of those that actually had a saved value to
            // restore.
            return elementos.Count;
        }

        // Marcador para restaurar: guarda el objeto de la propiedad LOCAL original
        // (UnsetValue = no había valor local, es decir venía de herencia/estilo, y se
        // restaura limpiando el valor local).
        private sealed class SavedValue
        {
            /// <summary>
            /// Wrapping the value lets a missing marker read as null, while an original that was
            /// null or UnsetValue still counts as saved.
            /// </summary>
            public object Valor;
        }
    }
}
