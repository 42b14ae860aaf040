/*
 * Holds the bindable settings for creating one elevation view. Each setter stores the new value
 * and raises PropertyChanged only when the value really changes. Strings, enums and bools are
 * compared for equality, while doubles must differ by more than 0.01. A smaller change to a double
 * is dropped completely, so the old value is kept. For example, setting CropDepth from 10.0 to
 * 10.005 leaves it at 10.0 with no event, while 10.02 is stored and raises the event.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace RalnoVan.VelteTec.Models
{
    /// <summary>
    /// Datos para crear un nuevo alzado (ELEVATION) individual.
    /// </summary>
    public class ElevationData : INotifyPropertyChanged
    {
        /// <summary>
        /// These are the defaults a new instance starts with: "Elevation 01", scale "1/100", crop
        /// depth 10.0, Fine detail, zero offsets, cropping on, and a null template name.
        /// </summary>
        private string _name = "Elevation 01";
        private string _scale = "1/100";
        private double _cropDepth = 10.0;
        private string _viewTemplateName;
        private ViewDetailLevel _detailLevel = ViewDetailLevel.Fine;
        private double _rightOffset = 0;
        private double _leftOffset = 0;
        private bool _cropToViewport = true;

        /// <summary>
        /// Nombre del alzado
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                // Setting null over null, or the same text again, raises no event.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// Escala del alzado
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
        /// Profundidad del recorte del alzado.
        /// </summary>
        public double CropDepth
        {
            get => _cropDepth;
            set
            {
                // The change has to be larger than 0.01 before it is stored, and a change of
                // exactly 0.01 is also ignored.
                if (System.Math.Abs(_cropDepth - value) > 0.01)
                {
                    _cropDepth = value;
                    OnPropertyChanged(nameof(CropDepth));
                }
            }
        }

        /// <summary>Nombre de la plantilla de vista aplicada a este alzado</summary>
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

        /// <summary>Extensión a la derecha del recorte horizontal</summary>
        public double RightOffset
        {
            get => _rightOffset;
            // The same 0.01 rule as CropDepth, so nudging an offset by 0.005 changes nothing.
            set { if (System.Math.Abs(_rightOffset - value) > 0.01) { _rightOffset = value; OnPropertyChanged(nameof(RightOffset)); } }
        }

        /// <summary>Extensión a la izquierda del recorte horizontal</summary>
        public double LeftOffset
        {
            get => _leftOffset;
            // LeftOffset follows the same 0.01 rule as RightOffset.
            set { if (System.Math.Abs(_leftOffset - value) > 0.01) { _leftOffset = value; OnPropertyChanged(nameof(LeftOffset)); } }
        }

        /// <summary>Activa el recorte de la vista</summary>
        public bool CropToViewport
        {
            get => _cropToViewport;
            set { if (_cropToViewport != value) { _cropToViewport = value; OnPropertyChanged(nameof(CropToViewport)); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers, raising the event does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            // Only the name, scale and depth are shown; the template, detail level, offsets and
            // crop flag are left out.
            return $"Elevation: {Name} | Escala: {Scale} | Profundidad: {CropDepth}";
        }
    }
}
