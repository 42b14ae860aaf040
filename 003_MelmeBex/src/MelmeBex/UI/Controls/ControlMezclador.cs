/*
 * Base of the console-style value controls (fader and knob): a range control that turns a pointer
 * press or drag into a value through the overrides, carries the accent brush, and gives the
 * drawing helpers the controls share.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MelmeBex.UI.Controls
{
    public abstract class ControlMezclador : RangeBase
    {
        public static readonly DependencyProperty AcentoProperty = DependencyProperty.Register(
            nameof(Acento), typeof(Brush), typeof(ControlMezclador),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

        private Point _inicio;
        private double _valorInicio;

        protected ControlMezclador()
        {
            Minimum = 0;
            Maximum = 100;
        }

        /// <summary>Pincel del tramo encendido.</summary>
        public Brush Acento
        {
            get => (Brush)GetValue(AcentoProperty);
            set => SetValue(AcentoProperty, value);
        }

        /// <summary>Color del acento; gris si el pincel no es de un solo color.</summary>
        protected Color ColorAcento => Acento is SolidColorBrush s ? s.Color : Colors.Gray;

        /// <summary>Posicion del valor en el rango, de 0 a 1.</summary>
        protected double Fraccion => Maximum - Minimum <= 0 ? 0 : (Value - Minimum) / (Maximum - Minimum);

        /// <summary>Si una pulsacion lleva el valor directamente al punto pulsado.</summary>
        protected virtual bool SaltaAlPulsar => false;

        protected virtual double ValorEnPunto(Point punto) => Value;

        protected abstract double ValorDesdeArrastre(Point inicio, Point actual, double valorInicio);

        /// <summary>El valor cambió (al arrastrar o al fijarlo desde el código).</summary>
        public event EventHandler ValorCambiado;

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            InvalidateVisual();
            ValorCambiado?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _inicio = e.GetPosition(this);
            if (SaltaAlPulsar) Value = ValorEnPunto(_inicio);
            _valorInicio = Value;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!IsMouseCaptured) return;
            Value = Math.Max(Minimum, Math.Min(Maximum, ValorDesdeArrastre(_inicio, e.GetPosition(this), _valorInicio)));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsMouseCaptured) ReleaseMouseCapture();
        }

        protected static Brush Congelado(Brush pincel)
        {
            pincel.Freeze();
            return pincel;
        }

        protected static Pen Lapiz(Brush pincel, double grosor, bool redondo)
        {
            var lapiz = new Pen(pincel, grosor);
            if (redondo) { lapiz.StartLineCap = PenLineCap.Round; lapiz.EndLineCap = PenLineCap.Round; }
            lapiz.Freeze();
            return lapiz;
        }

        /// <summary>Texto de la escala con la fuente del control.</summary>
        protected FormattedText Texto(string texto, double tamano, Brush pincel)
            => new FormattedText(texto, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), tamano, pincel,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

        /// <summary>El pincel del recurso de la aplicacion con esa clave, o el de reserva.</summary>
        protected Brush Recurso(string clave, Brush reserva) => TryFindResource(clave) as Brush ?? reserva;
    }
}
