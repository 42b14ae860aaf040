/*
 * Builds the display rows for a list of proposed views. A row is either a trade header made by
 * Grupo or a row that wraps one VistaPropuesta. The proposal constructor works out the text, badge
 * prefix and frozen trade brushes once, so the read-only properties only return stored values.
 * Selection is kept on the wrapped proposal, and Seleccionada reads it, writes it and raises
 * PropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.Models.ViewTemplates;

namespace MelmeBex.UI.Views
{
    /// <summary>Fila del juego de propuestas: la vista propuesta o un encabezado de especialidad.</summary>
    public sealed class FilaJuego : INotifyPropertyChanged
    {
        /// <summary>
        /// Header rows leave Propuesta null, so EsNueva and Seleccionada stay false and the
        /// selection setter does nothing. Strings and brushes are set to empty and transparent so
        /// bindings never receive null.
        /// </summary>
        private FilaJuego(string texto)
        {
            Texto = texto;
            EsGrupo = true;
            Detalle = string.Empty;
            Insignia = string.Empty;
            Tinta = Brushes.Transparent;
            InsigniaFondo = Brushes.Transparent;
        }

        public FilaJuego(VistaPropuesta propuesta)
        {
            Propuesta = propuesta;
            Texto = propuesta.Nombre;
            Insignia = NombresDelJuego.Prefijo(propuesta.Especialidad);

            var def = propuesta.Definicion;
            var partes = new List<string>();
            // An existing view shows the localized existing-name text and then the template name.
            // Any other state, not only Nueva, shows the title, an optional level, the scale and
            // the template name. Example: title A, level L2, scale 50 and template T give "A  ·
            // L2  ·  1:50  ·  T".
            if (propuesta.Estado == EstadoPropuesta.Existe)
            {
                partes.Add(string.Format(Lang.Get("VTJ_DetalleExiste"), propuesta.Existente));
            }
            else
            {
                partes.Add(propuesta.Titulo);
                if (!string.IsNullOrEmpty(propuesta.NivelNombre)) partes.Add(propuesta.NivelNombre);
                // 3D views leave out the scale part.
                if (def.Familia != FamilyKind.Vista3D) partes.Add("1:" + def.Escala);
            }
            partes.Add(def.Nombre);
            Detalle = string.Join("  ·  ", partes);

            Consejo = propuesta.Rango?.ToString();

            var color = ColorDe(propuesta.Especialidad);
            var tinta = new SolidColorBrush(color);
            tinta.Freeze();
            // An alpha of 30 out of 255, about 12% opacity, gives a faint badge background in the
            // same colour as the solid tint.
            var fondo = new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B));
            fondo.Freeze();
            Tinta = tinta;
            InsigniaFondo = fondo;
        }

        public static FilaJuego Grupo(string texto) => new FilaJuego(texto);

        public VistaPropuesta Propuesta { get; }

        public bool EsGrupo { get; }

        public bool EsFila => !EsGrupo;

        public bool EsNueva => Propuesta?.Estado == EstadoPropuesta.Nueva;

        public string Texto { get; }

        public string Detalle { get; }

        public string Consejo { get; }

        public string Insignia { get; }

        public Brush Tinta { get; }

        public Brush InsigniaFondo { get; }

        /// <summary>Estado del punto de la fila.</summary>
        public string EstadoClave => EsNueva ? "Nueva" : "Existe";

        /// <summary>
        /// Header rows show no state text, but EstadoClave still returns "Existe" for them because
        /// EsNueva is false.
        /// </summary>
        public string EstadoTexto =>
            EsGrupo ? string.Empty : Lang.Get(EsNueva ? "VTJ_Nueva" : "VTJ_Existe");

        public bool Seleccionada
        {
            get => Propuesta?.Seleccionada ?? false;
            set
            {
                // The event fires only for changes made through this property, not for changes
                // made on the proposal directly.
                if (Propuesta == null || Propuesta.Seleccionada == value) return;
                Propuesta.Seleccionada = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Seleccionada)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Unlisted disciplines fall back to the default colour. The four trade cases return the
        /// same values as the matching cases of DisciplinaColor.
        /// </summary>
        private static Color ColorDe(Discipline2 e)
        {
            switch (e)
            {
                case Discipline2.Estructuras: return Color.FromRgb(0xC0, 0x00, 0x00);
                case Discipline2.Mecanicas:   return Color.FromRgb(0x00, 0x8C, 0x3C);
                case Discipline2.Electricas:  return Color.FromRgb(0xDC, 0x96, 0x00);
                case Discipline2.Sanitarias:  return Color.FromRgb(0x00, 0x78, 0xC8);
                default:                      return Color.FromRgb(0x00, 0x52, 0x93);
            }
        }
    }
}
