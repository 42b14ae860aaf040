/*
 * Lays out an ItemsControl's items in a grid of fixed-size cells and scrolls it vertically itself,
 * creating containers only for the rows in view. MeasureOverride works out the columns, rows,
 * extent and visible index range from the scroll offset. It then generates and measures those
 * containers and disposes of all the others. ArrangeOverride places each realised container at its
 * row and column, shifted up by the offset. Scroll commands only change _offset.Y and invalidate
 * measure, so every scroll reruns virtualisation.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MelmeBex.UI.Controls
{
    /// <summary>
    /// Panel de cuadrícula (wrap) VIRTUALIZADO con scroll interno: crea ÚNICAMENTE los
    /// contenedores visibles y descarta el resto, de modo que el Visual Tree
    /// se mantiene en unas pocas decenas de nodos sea cual sea el tamaño de la colección.
    /// Implementa VirtualizingPanel + IScrollInfo (patrón clásico de generador virtual).
    /// </summary>
    public class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
    {
        public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register(
            nameof(ItemWidth), typeof(double), typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(196d, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register(
            nameof(ItemHeight), typeof(double), typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(216d, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double ItemWidth { get => (double)GetValue(ItemWidthProperty); set => SetValue(ItemWidthProperty, value); }
        public double ItemHeight { get => (double)GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }

        // ── IScrollInfo ─────────────────────────────────────────────
        public ScrollViewer? ScrollOwner { get; set; }
        public bool CanHorizontallyScroll { get; set; }
        public bool CanVerticallyScroll { get; set; }
        public double ExtentWidth => _extent.Width;
        public double ExtentHeight => _extent.Height;
        public double ViewportWidth => _viewport.Width;
        public double ViewportHeight => _viewport.Height;
        public double HorizontalOffset => _offset.X;
        public double VerticalOffset => _offset.Y;

        /// <summary>
        /// These fields hold the total scrollable size, the visible size and the scroll position;
        /// only the Y of the offset is ever changed.
        /// </summary>
        private Size _extent;
        private Size _viewport;
        private Point _offset;

        private const double AnchoPorDefecto = 196d;
        private const double AltoPorDefecto = 216d;

        /// <summary>
        /// Sizes of 1 or less, including zero and negative values, fall back to the defaults.
        /// </summary>
        private double AnchoCelda => ItemWidth > 1 ? ItemWidth : AnchoPorDefecto;
        private double AltoCelda => ItemHeight > 1 ? ItemHeight : AltoPorDefecto;

        /// <summary>
        /// Returns the number of whole cells that fit, never fewer than one. For example, 700 / 196
        /// = 3.57 gives 3. Infinite or non-positive space gives 1.
        /// </summary>
        private int Columnas(double disponible)
        {
            if (double.IsInfinity(disponible) || disponible <= 0) return 1;
            return Math.Max(1, (int)(disponible / AnchoCelda));
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var owner = ItemsControl.GetItemsOwner(this);
            int total = owner?.Items.Count ?? 0;
            _ = InternalChildren; // el acceso asegura que el generador de contenedores esté listo

            // With unbounded space, the panel assumes a size of one cell wide and four cells tall.
            double anchoDisp = double.IsInfinity(availableSize.Width) ? AnchoCelda : availableSize.Width;
            double altoDisp = double.IsInfinity(availableSize.Height) ? AltoCelda * 4 : availableSize.Height;

            int columnas = Columnas(anchoDisp);
            // Ceiling division: 10 items in 3 columns give (10 + 2) / 3 = 4 rows.
            int filas = total == 0 ? 0 : (total + columnas - 1) / columnas;

            _extent = new Size(columnas * AnchoCelda, filas * AltoCelda);
            _viewport = new Size(anchoDisp, altoDisp);

            // Acotar offset tras cambios de tamaño/colección.
            double maxOffset = Math.Max(0, _extent.Height - _viewport.Height);
            // After a shrink, the old offset may point past the end. For example, an extent of 864
            // and a viewport of 500 cap the offset at 364.
            if (_offset.Y > maxOffset) _offset.Y = maxOffset;
            // Tells the ScrollViewer to read the extent, viewport and offset again.
            ScrollOwner?.InvalidateScrollInfo();

            if (total == 0)
            {
                // With no items, a range whose last index is below its first removes every
                // container.
                LimpiarSobrantes(0, -1);
                return new Size(anchoDisp, 0);
            }

            // Rango visible (índices) según offset vertical y altura del viewport.
            int primerFila = Math.Max(0, (int)Math.Floor(_offset.Y / AltoCelda));
            int ultimaFila = (int)Math.Floor((_offset.Y + _viewport.Height) / AltoCelda);
            int primera = primerFila * columnas;
            int ultima = Math.Min(total - 1, (ultimaFila + 1) * columnas - 1);
            if (ultima < primera) ultima = Math.Min(total - 1, primera);

            var gen = ItemContainerGenerator;
            if (gen == null) return new Size(anchoDisp, altoDisp);
            var startPos = gen.GeneratorPositionFromIndex(primera);
            // An Offset of 0 means the position is an already realised child at Index; otherwise
            // the first new container goes right after it, at Index + 1.
            int childIndex = startPos.Offset == 0 ? startPos.Index : startPos.Index + 1;

            // Passing true allows starting on a realised item, so existing containers are returned
            // rather than duplicated; disposing the block ends the generation batch.
            using (gen.StartAt(startPos, GeneratorDirection.Forward, true))
            {
                for (int i = primera; i <= ultima; i++, childIndex++)
                {
                    // Generation stops early if the generator yields no element.
                    if (gen.GenerateNext(out bool isNew) is not UIElement celda)
                    {
                        break;
                    }
                    // Only new containers are inserted at the current child position and prepared;
                    // reused ones are already in place.
                    if (isNew)
                    {
                        if (childIndex >= InternalChildren.Count) AddInternalChild(celda);
                        else InsertInternalChild(childIndex, celda);
                        gen.PrepareItemContainer(celda);
                    }
                    // Every realised cell is measured at exactly the cell size.
                    celda.Measure(new Size(AnchoCelda, AltoCelda));
                }
            }

            // Runs after generation, so the containers just realised inside the range are kept.
            LimpiarSobrantes(primera, ultima);
            return new Size(anchoDisp, altoDisp);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var gen = ItemContainerGenerator;
            if (gen == null) return finalSize;
            // Columns are recomputed here from the width being arranged.
            int columnas = Columnas(finalSize.Width);

            for (int i = 0; i < InternalChildren.Count; i++)
            {
                var celda = InternalChildren[i];
                // Maps the child position back to its item index; negative results are skipped.
                int indice = gen.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                if (indice < 0) continue;
                int fila = indice / columnas, col = indice % columnas;
                // Example: index 7 in 3 columns is row 2, column 1, placed at (196, 432 − offset).
                celda.Arrange(new Rect(col * AnchoCelda, fila * AltoCelda - _offset.Y, AnchoCelda, AltoCelda));
            }
            return finalSize;
        }

        /// <summary>Descarta contenedores que han quedado fuera del rango visible.</summary>
        private void LimpiarSobrantes(int primera, int ultima)
        {
            var gen = ItemContainerGenerator;
            if (gen == null) return;
            // Walks backwards so that removing a child does not shift the positions still to be
            // checked.
            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                var pos = new GeneratorPosition(i, 0);
                int indice = gen.IndexFromGeneratorPosition(pos);
                if (indice >= primera && indice <= ultima) continue;
                // The generator drops the container and the panel drops the child, which keeps the
                // two in step.
                gen.Remove(pos, 1);
                RemoveInternalChildRange(i, 1);
            }
        }

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    // Removes the children of the affected items at their position.
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Move:
                    // Removes the children of the moved items at their old position.
                    RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // A reset scrolls back to the top and removes every child.
                    _offset.Y = 0;
                    RemoveInternalChildRange(0, InternalChildren.Count);
                    break;
            }
            // Every change, including adds and moves, reruns measure to regenerate the visible
            // range.
            InvalidateMeasure();
        }

        // ── API IScrollInfo ─────────────────────────────────────────
        public void LineUp() => SetVerticalOffset(_offset.Y - AltoCelda / 3);
        /// <summary>
        /// Arrow keys scroll a third of a cell, the wheel half a cell and page commands one
        /// viewport height; all of them pass through the clamp in SetVerticalOffset.
        /// </summary>
        public void LineDown() => SetVerticalOffset(_offset.Y + AltoCelda / 3);
        public void PageUp() => SetVerticalOffset(_offset.Y - _viewport.Height);
        public void PageDown() => SetVerticalOffset(_offset.Y + _viewport.Height);
        public void MouseWheelUp() => SetVerticalOffset(_offset.Y - AltoCelda / 2);
        public void MouseWheelDown() => SetVerticalOffset(_offset.Y + AltoCelda / 2);
        /// <summary>
        /// Horizontal commands do nothing; the grid scrolls only vertically.
        /// </summary>
        public void LineLeft() { }
        public void LineRight() { }
        public void PageLeft() { }
        public void PageRight() { }
        public void MouseWheelLeft() { }
        public void MouseWheelRight() { }
        public void SetHorizontalOffset(double offset) { }

        public void SetVerticalOffset(double offset)
        {
            // Clamped to the range 0 to extent − viewport. For example, an extent of 864, a
            // viewport of 500 and a request of 400 give 364.
            offset = Math.Max(0, Math.Min(offset, Math.Max(0, _extent.Height - _viewport.Height)));
            // Changes under half a pixel are ignored, so a negligible move triggers no new
            // measure.
            if (Math.Abs(offset - _offset.Y) < 0.5) return;
            _offset.Y = offset;
            ScrollOwner?.InvalidateScrollInfo();
            InvalidateMeasure(); // re-virtualiza el nuevo rango visible
        }

        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            try
            {
                // Desplazar la celda indicada al área visible.
                if (visual is UIElement ue && ue.IsDescendantOf(this))
                {
                    var transform = ue.TransformToAncestor(this);
                    var pos = transform.Transform(new Point(0, 0));
                    // Arrange has already subtracted the offset, so adding it back gives the
                    // cell's top in content coordinates. For example, an offset of 300 and a cell
                    // at -84 give 216, which lies above the view and becomes the new offset.
                    double yAbs = pos.Y + _offset.Y;
                    if (yAbs < _offset.Y) SetVerticalOffset(yAbs);
                    else if (yAbs + AltoCelda > _offset.Y + _viewport.Height)
                        SetVerticalOffset(yAbs + AltoCelda - _viewport.Height);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the transform is logged, and the requested rectangle is still
                // returned unchanged.
                global::Diagnostics2.ErrorLogger.LogException("Controls", "VirtualizingWrapPanel.MakeVisible", ex);
            }
            return rectangle;
        }
    }
}
