/*
 * Screen-region capture for CmdViewImage. CapturarZona covers every screen with a dimmed window,
 * lets the user drag a rectangle and returns those screen pixels as a bitmap; Escape or an empty
 * rectangle returns null. GuardarJpg writes the bitmap in the format its extension names (jpg, tif,
 * anything else png).
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelmeBex.Commands.Utilidades
{
    internal static class ImageCapture
    {
        public static Bitmap CapturarZona()
        {
            // The black brush at alpha 60 of 255 dims the screens while leaving them visible, and
            // giving the canvas a background makes it hit-testable, so it receives the mouse
            // events.
            var lienzo = new Canvas { Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(60, 0, 0, 0)) };
            var marco = new System.Windows.Shapes.Rectangle { Stroke = System.Windows.Media.Brushes.Red, StrokeThickness = 2, Visibility = Visibility.Collapsed };
            lienzo.Children.Add(marco);
            // Spanning the virtual screen covers every monitor; its Left and Top can be negative
            // when a monitor sits left of or above the primary one.
            var capa = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                Topmost = true, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize, Cursor = Cursors.Cross,
                Left = SystemParameters.VirtualScreenLeft, Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth, Height = SystemParameters.VirtualScreenHeight,
                Content = lienzo
            };

            System.Windows.Point? inicio = null;
            Rect zona = Rect.Empty;
            // Clearing zona makes the check after ShowDialog return null even after a drag has
            // started.
            capa.KeyDown += (s, e) => { if (e.Key == Key.Escape) { zona = Rect.Empty; capa.Close(); } };
            // Capturing the mouse keeps move and up events coming to the canvas when the pointer
            // leaves it.
            lienzo.MouseLeftButtonDown += (s, e) => { inicio = e.GetPosition(lienzo); marco.Visibility = Visibility.Visible; lienzo.CaptureMouse(); };
            lienzo.MouseMove += (s, e) =>
            {
                if (inicio == null) return;
                // Rect built from two points orders them itself, so a drag up and to the left
                // still gives a positive width and height.
                zona = new Rect(inicio.Value, e.GetPosition(lienzo));
                Canvas.SetLeft(marco, zona.X); Canvas.SetTop(marco, zona.Y);
                marco.Width = zona.Width; marco.Height = zona.Height;
            };
            // Letting go closes the overlay and ends ShowDialog; a click without movement leaves
            // zona empty.
            lienzo.MouseLeftButtonUp += (s, e) => { lienzo.ReleaseMouseCapture(); capa.Close(); };

            // The window's device scale turns the dragged rectangle (device-independent units)
            // into screen pixels.
            Matrix escala = Matrix.Identity;
            // If no presentation source is found, escala stays the identity and one unit maps to
            // one pixel.
            capa.Loaded += (s, e) =>
            {
                var fuente = PresentationSource.FromVisual(capa);
                if (fuente?.CompositionTarget != null) escala = fuente.CompositionTarget.TransformToDevice;
            };
            capa.ShowDialog();

            // A drag under 2 units on a side counts as a click.
            if (zona.IsEmpty || zona.Width < 2 || zona.Height < 2) return null;
            // Canvas coordinates are offset by the window's screen position and then scaled; for
            // example, Left 0, zona.X 100 and M11 1.5 give x = 150.
            int x = (int)Math.Round((capa.Left + zona.X) * escala.M11);
            int y = (int)Math.Round((capa.Top + zona.Y) * escala.M22);
            int ancho = (int)Math.Round(zona.Width * escala.M11);
            int alto = (int)Math.Round(zona.Height * escala.M22);
            if (ancho < 1 || alto < 1) return null;

            var bmp = new Bitmap(ancho, alto, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(ancho, alto));
            return bmp;
        }

        /// <summary>
        /// Only the exact lowercase strings "jpg" and "tif" are matched, so "JPG" or ".jpg" is
        /// saved as PNG.
        /// </summary>
        public static void GuardarJpg(Bitmap bmp, string ruta, string extension)
        {
            var formato = extension switch
            {
                "jpg" => ImageFormat.Jpeg,
                "tif" => ImageFormat.Tiff,
                _ => ImageFormat.Png
            };
            bmp.Save(ruta, formato);
        }
    }
}
