/*
 * Two non-interactive adorners draw over form fields. PistaSugerencia paints the suggested value
 * as faint text inside the field. It also paints a rounded popup beside the field with a key cap,
 * a localized prompt and an optional note, and keeps that popup inside the window's content area.
 * Cambiar swaps the suggestion and forces a repaint. MarcaVacio draws a red rounded outline just
 * outside its element. Both look up theme brushes on every render, with fixed fallbacks, so a
 * theme change shows on the next repaint.
 */
using RalnoVan.Localization;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalnoVan.UI.Controls;

/// <summary>Pista <c>ⓘ Tab · valor sugerido</c> dibujada sobre un campo.</summary>
sealed class PistaSugerencia : Adorner
{
    /// <summary>
    /// The Content of this window gives the bounds the popup is kept inside.
    /// </summary>
    readonly Window _ventana;
    Sugerido _sugerido;

    public PistaSugerencia(Control campo, Sugerido sugerido, Window ventana) : base(campo)
    {
        _sugerido = sugerido;
        _ventana = ventana;
        // With hit testing off, clicks and typing pass through the hint to the field underneath.
        IsHitTestVisible = false;
    }

    /// <summary>Reemplaza el valor sugerido y repinta.</summary>
    public void Cambiar(Sugerido sugerido)
    {
        _sugerido = sugerido;
        // InvalidateVisual re-runs OnRender with the new value; without it the old hint stays
        // painted until something else forces a render.
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn when the adorned element is not a Control.
        if (AdornedElement is not Control campo) return;

        // PixelsPerDip is handed to every FormattedText so text is measured and drawn for the
        // monitor's DPI.
        double ppp = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        FontFamily familia = campo.TryFindResource("MacOSFontFamily") as FontFamily ?? campo.FontFamily;
        var normal = new Typeface(familia, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var negrita = new Typeface(familia, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        Brush texto = Brush(campo, "MacOSText", Brushes.Black);
        Brush secundario = Brush(campo, "MacOSTextSecondary", Brushes.DimGray);
        Brush terciario = Brush(campo, "MacOSTextTertiary", Brushes.Gray);
        Brush fondo = Brush(campo, "PopupBackground", Brushes.White);
        Brush borde = Brush(campo, "PopupBorderBrush", Brushes.LightGray);
        Brush fondoTecla = Brush(campo, "MacOSGray1", Brushes.WhiteSmoke);
        Brush bordeTecla = Brush(campo, "MacOSGray4", Brushes.Silver);

        // Fantasma gives the ghost text for the current value; a null or empty result draws
        // nothing inside the field, but the popup is still drawn.
        string fantasma = AsistenteSugerencia.Fantasma(campo, _sugerido.Valor);
        if (!string.IsNullOrEmpty(fantasma))
        {
            var ft = new FormattedText(fantasma, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, normal, campo.FontSize, terciario, ppp)
            {
                MaxTextWidth = Math.Max(10, campo.ActualWidth - 30),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            // The text starts after the left border and padding plus 5 for combo boxes or 2
            // otherwise (border 1, padding 4, combo gives x = 10), and it is centred vertically;
            // its width is the field width minus 30, never under 10.
            double x = campo.BorderThickness.Left + campo.Padding.Left + (campo is ComboBox ? 5 : 2);
            dc.DrawText(ft, new Point(x, (campo.ActualHeight - ft.Height) / 2));
        }

        UIElement contenedor = _ventana.Content as UIElement;
        Point posicion = default;
        bool enVentana = false;
        if (contenedor is not null)
        {
            // TranslatePoint throws InvalidOperationException when the two elements share no
            // visual ancestor; enVentana then stays false and the popup is drawn without clamping.
            try { posicion = campo.TranslatePoint(new Point(0, 0), contenedor); enVentana = true; }
            catch (InvalidOperationException) { }
        }
        // Without a position the 480 fallback only feeds maxAncho, since the placement checks
        // below run only when enVentana is true.
        double ancho = enVentana ? contenedor.RenderSize.Width : 480;
        double alto = enVentana ? contenedor.RenderSize.Height : double.MaxValue;

        var tecla = new FormattedText(Lang.Get("Sug_Tecla"), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                      negrita, 9.5, texto, ppp);
        double anchoTecla = tecla.Width + 10, altoTecla = tecla.Height + 2;
        // Text width left in the window: container width minus 8 margin, 14 box padding, the key
        // cap and a 6 gap, never below 120 (width 400, cap 30 gives 342).
        double maxAncho = Math.Max(120, ancho - 8 - 14 - anchoTecla - 6);

        var titulo = new FormattedText(Lang.Get("Sug_PulseTab"), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                       normal, 11, texto, ppp) { MaxTextWidth = maxAncho };
        FormattedText? nota = string.IsNullOrWhiteSpace(_sugerido.Nota) ? null
            : new FormattedText(_sugerido.Nota, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, normal, 10, secundario, ppp)
            {
                MaxTextWidth = maxAncho,
                MaxLineCount = 3,
                Trimming = TextTrimming.CharacterEllipsis
            };

        // Box width is 7 padding, key cap, 6 gap, the wider of title and note capped at maxAncho,
        // then 7; height is 5, the taller of cap and title, the note plus 1 if present, then 5.
        double anchoTot = 7 + anchoTecla + 6 + Math.Min(Math.Max(titulo.WidthIncludingTrailingWhitespace,
                                                                 nota?.WidthIncludingTrailingWhitespace ?? 0), maxAncho) + 7;
        double altoTot = 5 + Math.Max(altoTecla, titulo.Height) + (nota is not null ? nota.Height + 1 : 0) + 5;

        // By default the popup sits 4 below the bottom of the field.
        double caida = campo.ActualHeight + 4;
        double corrx = 0;
        if (enVentana)
        {
            // It flips above only if it overflows below and still fits above; for a field at Y
            // 500, 24 high, popup 40, container 540: 500+28+40 > 538 and 500-44 > 0, so caida
            // becomes -44.
            if (posicion.Y + caida + altoTot > alto - 2 && posicion.Y - altoTot - 4 > 0)
                caida = -altoTot - 4; // arriba del campo si abajo no cabe
            // First shift left so the right edge stays 4 inside; the left clamp runs last and
            // wins, so a popup wider than the window starts at 4.
            if (posicion.X + anchoTot > ancho - 4) corrx = ancho - 4 - posicion.X - anchoTot;
            if (posicion.X + corrx < 4) corrx = 4 - posicion.X;
        }

        var caja = new Rect(corrx, caida, anchoTot, altoTot);
        var sombra = new SolidColorBrush(Color.FromArgb(26, 0, 0, 0));
        // The translucent shadow is drawn first, 2 lower with a larger radius, so the box covers
        // all but its bottom edge.
        dc.DrawRoundedRectangle(sombra, null, new Rect(caja.X, caja.Y + 2, anchoTot, altoTot), 7, 7);
        dc.DrawRoundedRectangle(fondo, new Pen(borde, 1), caja, 6, 6);

        double y = caida + 5;
        // The key cap is centred vertically on the title's first line.
        var cajaTecla = new Rect(caja.X + 7, y + (titulo.Height - altoTecla) / 2, anchoTecla, altoTecla);
        dc.DrawRoundedRectangle(fondoTecla, new Pen(bordeTecla, 1), cajaTecla, 3, 3);
        dc.DrawText(tecla, new Point(cajaTecla.X + 5, cajaTecla.Y + 1));
        double x2 = caja.X + 7 + anchoTecla + 6;
        dc.DrawText(titulo, new Point(x2, y));
        if (nota is not null) dc.DrawText(nota, new Point(x2, y + titulo.Height + 1));
    }

    private static Brush Brush(FrameworkElement campo, string clave, Brush respaldo)
        => campo.TryFindResource(clave) as Brush ?? respaldo;
}

/// <summary>Marco rojo alrededor de un campo obligatorio vacío.</summary>
sealed class MarcaVacio : Adorner
{
    public MarcaVacio(UIElement campo) : base(campo) => IsHitTestVisible = false;

    protected override void OnRender(DrawingContext dc)
    {
        Brush rojo = (AdornedElement as FrameworkElement)?.TryFindResource("MacOSRed") as Brush ?? Brushes.Red;
        // The rectangle extends 1 beyond each side so the 1.5 pen surrounds the field's own border
        // instead of covering it.
        var r = new Rect(-1, -1, AdornedElement.RenderSize.Width + 2, AdornedElement.RenderSize.Height + 2);
        dc.DrawRoundedRectangle(null, new Pen(rojo, 1.5), r, 7, 7);
    }
}
