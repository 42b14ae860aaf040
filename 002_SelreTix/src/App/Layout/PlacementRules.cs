/*
 * Holds a set of numeric limits and heights, plus three strings, as plain fields behind get/set
 * properties. No setter validates its value, so a zero, negative or inconsistent value is stored
 * exactly as given. A new instance starts from the field initializers' defaults, and no field is
 * linked to another. The class has no state beyond these fields and no methods beyond the
 * accessors, so any rule can be changed at any time.
 */
using System.Diagnostics;
using App.Text;
namespace App.Layout
{
    public sealed class PlacementRules
    {
        /// <summary>
        /// Backing fields are marked DebuggerBrowsable Never so the debugger shows only the public
        /// properties and not each value twice. The same attribute is on every field below and has
        /// no effect at run time.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double separacionMaxM = 3.66;

        /// <summary>
        /// The default 1.83 is half of the 3.66 default above, but the two are independent fields.
        /// Setting SeparacionMaxM leaves DistanciaEsquinaMaxM unchanged, so a caller who wants them
        /// to stay related must set both.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double distanciaEsquinaMaxM = 1.83;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double panoMinimoM = 0.6;

        /// <summary>
        /// The default 1.22 equals 3.66 / 3, but nothing recomputes it when SeparacionMaxM changes.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double separacionMesonMaxM = 1.22;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double mesonMinimoM = 0.3;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double distanciaLavatorioM = 0.9;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double retiroEsquinaM = 0.3;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double alturaConvencionalM = 0.4;

        /// <summary>
        /// AlturaMesonM and AlturaBanoM share the default 1.1 but are separate fields, so changing
        /// one never moves the other.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double alturaMesonM = 1.1;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double alturaTvM = 1.3;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double alturaBanoM = 1.1;

        /// <summary>
        /// Each of the three strings gets its own call to StringTable.GetString56() when the
        /// instance is built. Later changes to one property do not affect the other two.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string fuente = StringTable.GetString56();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string fuenteMeson = StringTable.GetString56();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string fuenteBano = StringTable.GetString56();

        public double SeparacionMaxM
        {
            get
            {
                return separacionMaxM;
            }
            set
            {
                separacionMaxM = value;
            }
        }

        public double DistanciaEsquinaMaxM
        {
            get
            {
                return distanciaEsquinaMaxM;
            }
            set
            {
                distanciaEsquinaMaxM = value;
            }
        }

        public double PanoMinimoM
        {
            get
            {
                return panoMinimoM;
            }
            set
            {
                panoMinimoM = value;
            }
        }

        public double SeparacionMesonMaxM
        {
            get
            {
                return separacionMesonMaxM;
            }
            set
            {
                separacionMesonMaxM = value;
            }
        }

        public double MesonMinimoM
        {
            get
            {
                return mesonMinimoM;
            }
            set
            {
                mesonMinimoM = value;
            }
        }

        public double DistanciaLavatorioM
        {
            get
            {
                return distanciaLavatorioM;
            }
            set
            {
                distanciaLavatorioM = value;
            }
        }

        public double RetiroEsquinaM
        {
            get
            {
                return retiroEsquinaM;
            }
            set
            {
                retiroEsquinaM = value;
            }
        }

        public double AlturaConvencionalM
        {
            get
            {
                return alturaConvencionalM;
            }
            set
            {
                alturaConvencionalM = value;
            }
        }

        public double AlturaMesonM
        {
            get
            {
                return alturaMesonM;
            }
            set
            {
                alturaMesonM = value;
            }
        }

        public double AlturaTvM
        {
            get
            {
                return alturaTvM;
            }
            set
            {
                alturaTvM = value;
            }
        }

        public double AlturaBanoM
        {
            get
            {
                return alturaBanoM;
            }
            set
            {
                alturaBanoM = value;
            }
        }

        public string Fuente
        {
            get
            {
                return fuente;
            }
            set
            {
                fuente = value;
            }
        }

        public string FuenteMeson
        {
            get
            {
                return fuenteMeson;
            }
            set
            {
                fuenteMeson = value;
            }
        }

        public string FuenteBano
        {
            get
            {
                return fuenteBano;
            }
            set
            {
                fuenteBano = value;
            }
        }

        /// <summary>
        /// The empty constructor relies entirely on the field initializers, so every new instance
        /// begins with the same defaults.
        /// </summary>
        public PlacementRules()
        {
        }
    }
}
