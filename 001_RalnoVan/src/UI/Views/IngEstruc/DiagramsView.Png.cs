/*
 * Renders the diagram canvas, on a white background, into PNG bytes at the given scale; null while
 * the canvas has no size yet.
 */
#nullable enable
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalnoVan.UI.Views.IngEstruc
{
    public partial class DiagramsView
    {
        private byte[]? RenderizarPng(double escala)
        {
            // ActualWidth and ActualHeight are zero before layout, so an unmeasured canvas or a
            // non-positive scale gives null instead of an empty image.
            double w = DiagramCanvas.ActualWidth, h = DiagramCanvas.ActualHeight;
            if (w < 1 || h < 1 || escala <= 0) return null;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var marco = new Rect(0, 0, w, h);
                // White goes down first because a Pbgra32 bitmap starts transparent; the canvas is
                // then painted over it through a VisualBrush.
                dc.DrawRectangle(Brushes.White, null, marco);
                dc.DrawRectangle(new VisualBrush(DiagramCanvas), null, marco);
            }
            // Pixels and DPI scale together: e.g. a 400 by 300 canvas at scale 2 gives an 800 by
            // 600 bitmap at 192 DPI, the same logical size.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(w * escala), (int)Math.Ceiling(h * escala),
                96 * escala, 96 * escala, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
    }
}
