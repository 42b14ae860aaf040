/*
 * Holds, in meters, only what the preview of a profile section has to draw: the overall size and
 * layout values, an optional silhouette, and the lists of fins and openings. Callers fill the
 * lists in place. LargoCruzM is the one value it derives itself.
 */
using MelmeBex.Models.MuroCara;

namespace MelmeBex.Models.PerfilMuro
{
    /// <summary>Maqueta para la vista previa de la sección de la ventana "Perfil de muro". Es la
    /// proyección de esa descripción, no parte de ella: solo lleva lo que hay que pintar.</summary>
    public sealed class PerfilMuroPreview
    {
        public double AnchoM { get; set; }
        public double AltoM { get; set; }
        public double MargenM { get; set; }
        public double PasoM { get; set; }
        public double AlturaMaximaM { get; set; }
        public bool Horizontal { get; set; }
        public bool Truncado { get; set; }

        /// <summary>Silueta, en metros y en el plano del croquis: la del patrón (sin sangre,
        /// con los óvalos abiertos) o la del cuadro cuando no hay patrón. Es la oficial, la que
        /// cuadra con la sección y con el 3D.</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Major", "CA1721:Los nombres de propiedad no deben estar próximos a miembros existentes")]
        public ContornoCara? Contorno { get; set; }
        /// <summary>Largo del perímetro que sirve: el alto en uno horizontal.</summary>
        public double LargoCruzM => Horizontal ? AltoM : AnchoM;

        /// <summary>
        /// Both lists are get-only and start empty, so they are never null. Callers add to them
        /// rather than replacing them.
        /// </summary>
        public System.Collections.Generic.List<AletaPerfil> Aletas { get; } = new System.Collections.Generic.List<AletaPerfil>();
        public System.Collections.Generic.List<HuecoPlano> Huecos { get; } = new System.Collections.Generic.List<HuecoPlano>();
        public int AletasCortadas { get; set; }
    }
}
