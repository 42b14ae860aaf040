/*
 * Holds the three section sizes of a formwork piece in feet and builds them in one of two ways. De
 * drops the signs and sorts the sizes, so the narrowest becomes Espesor and the longest becomes
 * Longitud. Exactas keeps the caller's order and only drops signs. Both factories go through the
 * private constructor, so a stored size is never negative. Seccion turns Espesor and Altura into
 * an inch label for strip tags, and Longitud never appears in it.
 */
using System;
using System.Globalization;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// ESTÁNDAR del Encofrador.
    ///
    /// Toda familia del generador define sus parámetros geométricos nombrados
    /// por su FUNCIÓN CONSTRUCTIVA, no por el eje de extrusión:
    ///
    ///   · Espesor  (inglés: Thickness) ... dimensión PERPENDICULAR a la cara donde
    ///                                      apoya la pieza (por ejemplo, el ancho del
    ///                                      listón que hace contacto con la tabla).
    ///   · Altura   (inglés: Height/Width) dimensión PARALELA a la cara de apoyo y
    ///                                      PERPENDICULAR a la dirección de la pieza
    ///                                      (por ejemplo, el canto del listón).
    ///   · Longitud (inglés: Length) ..... dimensión a lo largo de la pieza.
    ///
    /// REGLA DE ORO: la sección constructiva NUNCA rota. Los parámetros definen las
    /// gemelas inequívocas C1=Espesor, C2=Altura, C3=Longitud siempre, en cualquier
    /// orientación. La posición (cabecera/fondo, extremos) se expresa en GLOBAL ±X/Y/Z
    /// SIN utilizar Mirror/PorCentro, y la dirección de la pieza (Rotacion) SOLO
    /// intercambia los dos ejes horizontales, nunca toca la vertical. A la familia le
    /// llega la sección constructiva tal cual editó el usuario, salvo las tablas de
    /// fondo/cabecera horizontales, que se ordenan (espesor = la más estrecha de las dos).
    ///
    /// Todos los parámetros de sección en unidades INTERNAS de Revit (pies), siguiendo
    /// EncofradoSlab/Pilar/AABBZ/Draw y los .rfa. Esta estructura es la ÚNICA fuente de
    /// la sección tomada como geometría en los generadores (Casquillo, Husillo): antes
    /// cada uno repetía la recogida y el ordenado a su manera y algún camino salía con las
    /// unidades mezcladas (.mm crudo). Ahora toman la sección AQUÍ, ya en pies, y solo
    /// añaden el ajuste de holgura; aplican el cambio de unidades en fin de trabajo, igual
    /// que EncofradoPilar (que no guarda el residuo que esta estructura desecha).
    /// </summary>
    public readonly struct DimensionesPieza
    {
        /// <summary>
        /// Every stored size is in feet, so Seccion multiplies by this factor to get inches.
        /// </summary>
        private const double FEET_TO_INCH = 12.0;

        /// <summary>
        /// La más estrecha de las tres dimensiones = dimensión PERPENDICULAR a la cara de
        /// apoyo = espesor de la pieza. Es el criterio extensible: nuevos tipos plegados
        /// (L, U, tubo rectangular…) seguirán la misma regla.
        /// </summary>
        public double Espesor { get; }

        /// <summary>
        /// El canto paralelo a la cara de apoyo (dimensión intermedia).
        /// </summary>
        public double Altura { get; }

        /// <summary>
        /// La arista de mayor luz = dimensión A LO LARGO de la pieza. Es la que necesita
        /// la cara frontal, por eso la recogida de tablas se bifurca aquí.
        /// </summary>
        public double Longitud { get; }

        /// <summary>
        /// The constructor is private, so every instance comes from De or Exactas, which both apply
        /// Math.Abs before storing; the constructor itself does no checks or ordering.
        /// </summary>
        private DimensionesPieza(double espesor, double altura, double longitud)
        {
            Espesor = espesor;
            Altura = altura;
            Longitud = longitud;
        }

        /// <summary>
        /// Ordena las tres dimensiones de menor a mayor.
        ///
        /// Solo para las tablas de FONDO y CABECERA, que van horizontales: ahí no importa
        /// qué eje sea cuál, igual que en la tabla LATERAL, donde el ancho de un sólido
        /// rotado no es fiable y la tabla pierde su espesor (lo mismo pasa con los
        /// listones). Las horizontales se ordenan e insertan por su dim3 (espesor), de
        /// modo que siempren llevan la dim3 más estrecha.
        /// </summary>
        public static DimensionesPieza De(double medida1, double medida2, double medida3)
        {
            // Math.Abs runs before sorting, so a negative extent from a reversed axis sorts by its
            // size and not its sign: (-0.125, 0.5, 0.25) becomes 0.125, 0.25, 0.5.
            double[] partes = { Math.Abs(medida1), Math.Abs(medida2), Math.Abs(medida3) };
            // The ascending sort fixes the mapping: index 0 (smallest) becomes Espesor, index 1
            // becomes Altura and index 2 becomes Longitud. Equal sizes need no tie rule, since
            // only the values are stored.
            Array.Sort(partes);
            return new DimensionesPieza(partes[0], partes[1], partes[2]);
        }

        /// <summary>
        /// Los valores tal cual los editó el usuario, SIN reordenar, en los tres elementos,
        /// sin recortar el espesor, en pies.
        ///
        /// ESPESOR EXACTO en todos los componentes. Antes se aliasaba aquí con De() en los
        /// paneles verticales porque su espesor salía de dejar el bbox al ras de las caras
        /// —y el redondeo a fracción lo alargaba, y como el eje de rotación es el del
        /// espesor GIRABA alrededor de él—. Ahora esos componentes suben su espesor EXACTO
        /// electrónicamente (EncofradoSlabGeometria.AplicarDimensionAlEje), así que el
        /// valor de la sección puede ser el teórico pleno y ahí SÍ tiene que serlo: si la
        /// tabla saliera recortada o fraccionada, no encajaría en el marco que la rodea.
        /// </summary>
        public static DimensionesPieza Exactas(double espesor, double altura, double longitud)
        {
            // There is no sorting here, so Espesor can be larger than Altura or Longitud if the
            // caller passes them that way; the properties then follow the caller's roles, not size
            // order.
            return new DimensionesPieza(Math.Abs(espesor), Math.Abs(altura), Math.Abs(longitud));
        }

        /// <summary>
        /// Secció com text per a etiquetes de llistona: «1.5" x 3.5"» (sempre en polzades,
        /// igual que la resta d'etiquetes de l'eina). Espesor i Altura en peus →
        /// pol·lzades = × 12.
        /// </summary>
        public string Seccion
        {
            get
            {
                // InvariantCulture keeps a dot as the decimal mark in any locale, and 0.## prints
                // at most two decimals with no trailing zeros. For example, Espesor 0.125 ft and
                // Altura 0.2916667 ft give 1.5 and 3.5000004 inches, printed as 1.5" x 3.5".
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.##}\" x {1:0.##}\"",
                    Espesor * FEET_TO_INCH,
                    Altura * FEET_TO_INCH);
            }
        }
    }
}
