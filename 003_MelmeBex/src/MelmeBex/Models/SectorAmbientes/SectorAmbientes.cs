/*
 * Holds the state of a room-colouring session. Each room has a base colour and a 0..100 intensity,
 * which is blended toward white to give the grid fill and its hex code. Levels are wrapped for a
 * picker, and a state object keeps the level, rooms and flags between runs. Setting Color or
 * Intensidad announces every derived colour property, so bound views repaint with no further
 * calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;

namespace MelmeBex.Models.SectorAmbientes
{
    /// <summary>
    /// Un ambiente con dato y color editables.
    /// Implementa INotifyPropertyChanged para que el DataGrid refleje un cambio
    /// de color.
    /// </summary>
    public sealed class AmbienteSector : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string UniqueId { get; set; } = string.Empty;
        public string Numero { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public double AreaM2 { get; set; }
        public bool Sectorizado { get; set; }

        private Color _color;

        /// <summary>Intensidad 0..100: 100 = color de la clase; 0 = más claro.</summary>
        private int _intensidad = 100;

        /// <summary>
        /// Uses the invariant culture, so the separator is always a dot: 7.5 gives "7.50". It
        /// raises no change notification.
        /// </summary>
        public string AreaTexto => AreaM2.ToString("0.00", CultureInfo.InvariantCulture);

        public Color Color
        {
            get => _color;
            set
            {
                // Returning on an equal value keeps AvisarColor from raising four notifications
                // for an assignment that changes nothing.
                if (_color == value) return;
                _color = value;
                AvisarColor();
            }
        }

        public int Intensidad
        {
            get => _intensidad;
            set
            {
                if (_intensidad == value) return;
                // The value is stored unclamped: 150 is kept as given and only limited to 0..100
                // inside Mezclar.
                _intensidad = value;
                AvisarColor();
            }
        }

        /// <summary>Color final ya atenuado por <see cref="Intensidad"/> (blanco mezclado).</summary>
        public Color ColorFinal => Mezclar(_color, _intensidad);

        /// <summary>Tono de relleno de la grilla de planta (color + intensidad).</summary>
        public Brush Pincel
        {
            get
            {
                // A new brush is built on every read. Freeze makes it immutable, so WPF can share
                // it across threads without change tracking.
                var b = new SolidColorBrush(ColorFinal);
                b.Freeze();
                return b;
            }
        }

        public string Hex => $"#{ColorFinal.R:X2}{ColorFinal.G:X2}{ColorFinal.B:X2}";

        /// <summary>
        /// Mezcla el color con blanco según la intensidad: 100 conserva el color
        /// exacto, 0 lo deja blanco.
        /// </summary>
        public static Color Mezclar(Color color, int intensidad)
        {
            // At intensity 65 with a channel of 200, t is 0.65 and 200×0.65 + 255×0.35 = 219.25,
            // which rounds to 219; a channel of 0 gives 89. The sum never exceeds 255, so the byte
            // cast cannot overflow.
            var t = Math.Max(0, Math.Min(100, intensidad)) / 100.0;
            static byte Mix(byte c, double tt) =>
                (byte)Math.Round((c * tt) + (255 * (1 - tt)));
            // FromRgb sets alpha to 255, so any transparency in the input colour is dropped and
            // Hex never needs an alpha byte.
            return Color.FromRgb(Mix(color.R, t), Mix(color.G, t), Mix(color.B, t));
        }

        private void AvisarColor()
        {
            // Every property derived from the colour is raised here. A new derived property has to
            // be added to this list, or views bound to it keep showing the old value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorFinal)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Pincel)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Hex)));
        }
    }

    /// <summary>Nivel de Revit con su nombre mostrable (para enlazarlo al ComboBox).</summary>
    public sealed class NivelSector
    {
        public NivelSector(Autodesk.Revit.DB.ElementId id, string nombre)
        {
            Id = id;
            Nombre = nombre;
        }

        public Autodesk.Revit.DB.ElementId Id { get; }
        public string Nombre { get; }
        public override string ToString() => Nombre;
    }

    /// <summary>
    /// Estado portable entre las corridas de sectorizar/editar. Conserva la
    /// selección, los colores y la intensidad que hubiera puesto el usuario.
    /// </summary>
    public sealed class EstadoSector
    {
        public bool EsPlanta { get; set; }
        public Autodesk.Revit.DB.ElementId NivelId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public string NivelNombre { get; set; } = string.Empty;
        /// <summary>Niveles encontrados en el último sectorizado (selector manual).</summary>
        public List<NivelSector> Niveles { get; set; } = new();
        public List<AmbienteSector> Ambientes { get; set; } = new();
        /// <summary>
        /// This is a session-wide default of 65, kept apart from each room's own Intensidad, which
        /// starts at 100.
        /// </summary>
        public int Intensidad { get; set; } = 65;
        public bool Aplicado { get; set; }
        public bool MurosPintados { get; set; }
    }
}
