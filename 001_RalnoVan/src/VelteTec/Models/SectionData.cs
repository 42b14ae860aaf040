/*
 * Holds the bindable settings for creating one section view, following the same pattern as
 * ElevationData. Setters raise PropertyChanged only on a real change. Depth and Height, both in
 * metres, need a difference of more than 0.001, which is ten times finer than ElevationData's
 * 0.01. Setting Depth from 5.0 to 5.0005 is ignored, while 5.002 is stored and raises the event.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace RalnoVan.VelteTec.Models
{
    /// <summary>
    /// Datos para crear una nueva sección (SECTION) individual.
    /// </summary>
    public class SectionData : INotifyPropertyChanged
    {
        /// <summary>
        /// A new instance starts as "Sección 01" at scale "1/100", 5 m deep and 4 m high, with Fine
        /// detail and a null template name.
        /// </summary>
        private string _name = "Sección 01";
        private string _scale = "1/100";
        private double _depth = 5.0;     // "cut depth" en metros
        private double _height = 4.0;     // "far clip offset" en metros
        private string _viewTemplateName;
        private ViewDetailLevel _detailLevel = ViewDetailLevel.Fine;

        /// <summary>
        /// Nombre de la sección
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// Escala de la sección
        /// </summary>
        public string Scale
        {
            get => _scale;
            set
            {
                if (_scale != value)
                {
                    _scale = value;
                    OnPropertyChanged(nameof(Scale));
                }
            }
        }

        /// <summary>
        /// Profundidad del recorte trasero en metros (cut depth).
        /// </summary>
        public double Depth
        {
            get => _depth;
            set
            {
                // A change of 0.001 or less is dropped without storing the new value.
                if (System.Math.Abs(_depth - value) > 0.001)
                {
                    _depth = value;
                    OnPropertyChanged(nameof(Depth));
                }
            }
        }

        /// <summary>
        /// Extensión de la vista en altura en metros (far clip offset).
        /// </summary>
        public double Height
        {
            get => _height;
            set
            {
                // Height uses the same 0.001 rule as Depth.
                if (System.Math.Abs(_height - value) > 0.001)
                {
                    _height = value;
                    OnPropertyChanged(nameof(Height));
                }
            }
        }

        /// <summary>Nombre de la plantilla de vista aplicada a esta sección</summary>
        public string ViewTemplateName
        {
            get => _viewTemplateName;
            set
            {
                if (_viewTemplateName != value)
                {
                    _viewTemplateName = value;
                    OnPropertyChanged(nameof(ViewTemplateName));
                }
            }
        }

        /// <summary>Nivel de detalle: Coarse / Medium / Fine (por defecto Fine)</summary>
        public ViewDetailLevel DetailLevel
        {
            get => _detailLevel;
            set
            {
                if (_detailLevel != value)
                {
                    _detailLevel = value;
                    OnPropertyChanged(nameof(DetailLevel));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers, raising the event does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Depth and Height are printed with an "m" suffix. The template and detail level are not
        /// shown.
        /// </summary>
        public override string ToString() => $"Section: {Name} | Escala: {Scale} | Profundidad: {Depth}m | Altura: {Height}m";
    }
}
