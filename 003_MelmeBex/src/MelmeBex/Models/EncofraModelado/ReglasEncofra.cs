/*
 * Turns the Z component of a face normal into a face type and decides from it which faces of a
 * structural element receive formwork. It also gives each element category a position in the build
 * order, a piece name and a budget item code and description. Clasificar produces the
 * EncofraTipoCara that CaraEncofrable, EsContraEncofrado, FondoEnvuelto, EsCantoDeMuro and the
 * second Secuencia overload take as input. The category Secuencia values feed Precede, which sorts
 * elements. No state is shared: every method depends only on its arguments and the constants
 * declared here.
 */
using System;

namespace MelmeBex.Models.EncofraModelado
{
    /// <summary>
    /// Reglas de negocio del encofrado modelado, puras, sin Revit. Deciden qué
    /// caras de un sólido llevan encofrado, cuáles están prohibidas y en qué
    /// orden se habilitan los elementos.
    /// </summary>
    public static class ReglasEncofra
    {
        /// <summary>Umbral |Z| a partir del cual una normal se reconoce de piso o de techo.</summary>
        public const double UMBRAL_CARA = 0.5;

        /// <summary>Coseno del eje Z por encima del cual una piel Superior se considera tapa horizontal y no contraencofrado.</summary>
        public const double COS_TAPA = 0.94;

        /// <summary>
        /// Tolerancia, en metros, para reconocer una cara de losa que descansa
        /// sobre la base de emisión (su Z apenas por encima de la cota de la
        /// base). No es factor de escala entre unidades: la longitud interna de
        /// Revit es el pie, no el metro.
        /// </summary>
        public const double TOLERANCIA_BASE_M = 0.01;

        /// <summary>
        /// Coseno a partir del cual una cara lateral es un canto de muro y no
        /// una cara vertical del muro. Es distinto de UMBRAL_CARA: ese separa
        /// Superior de Lateral, esto separa vertical de canto.
        /// </summary>
        public const double COS_CANTO = 0.9;

        /// <summary>Valor de secuencia que no coincide con ninguna enumeración conocida.</summary>
        public const int SECUENCIA_AJENA = 9;

        /// <summary>Decide el tipo de una cara a partir de su normal.</summary>
        /// <param name="nz">Componente Z de la normal de la cara, normalizada.</param>
        public static EncofraTipoCara Clasificar(double nz)
        {
            // Both comparisons are strict, so a normal with nz exactly -0.5 or 0.5 is Lateral. For
            // example, nz = -0.7 gives Fondo, nz = 0.8 gives Superior and nz = 0.3 gives Lateral.
            // A NaN fails both tests and also ends up Lateral.
            if (nz < -UMBRAL_CARA) return EncofraTipoCara.Fondo;
            if (nz > UMBRAL_CARA) return EncofraTipoCara.Superior;
            return EncofraTipoCara.Lateral;
        }

        /// <summary>
        /// Indica si la categoría apoya sobre su base, pieza aparte. Columnas,
        /// cimentaciones, muros y escaleras apoyan aparte; las demás no.
        /// </summary>
        public static bool ApoyaEnSuBase(EncofraCategoria categoria)
        {
            // CaraEncofrable uses this for Fondo faces. For these four categories a bottom face
            // only gets formwork when the caller reports that it rests on the base; beams, slabs
            // and any other category always form their bottom.
            return categoria == EncofraCategoria.Columnas
                || categoria == EncofraCategoria.Fundaciones
                || categoria == EncofraCategoria.Muros
                || categoria == EncofraCategoria.Escaleras;
        }

        /// <summary>
        /// Decide si una cara de la forma propia recibe encofrado.
        /// Los laterales se encofran siempre. Un fondo recibe encofrado cuando
        /// la pieza no apoya aparte sobre su base o cuando reposa sobre la base
        /// (<paramref name="sobreLaBase"/>). Una tapa recibe encofrado cuando es
        /// inclinada o cuando se confirmó concreto encima.
        /// </summary>
        /// <param name="categoria">Categoría de la pieza que se está encofrando.</param>
        /// <param name="tipo">Tipo de la cara en el marco de la pieza.</param>
        /// <param name="nz">Componente Z de la normal, para el caso de tapa.</param>
        /// <param name="sobreLaBase">Verdadero si el fondo reposa en el plano de la base.</param>
        /// <param name="conConcretoEncima">
        /// Verdadero cuando se confirmó que encima de la tapa hay concreto. Sólo
        /// aplica a tapas.
        /// </param>
        public static bool CaraEncofrable(EncofraCategoria categoria, EncofraTipoCara tipo, double nz,
            bool sobreLaBase, bool conConcretoEncima)
        {
            // Lateral faces always return true. The other two face types depend on the category,
            // on nz, and on flags that the caller must work out beforehand.
            switch (tipo)
            {
                case EncofraTipoCara.Lateral:
                    return true;
                case EncofraTipoCara.Fondo:
                    // A Vigas bottom face with sobreLaBase false still returns true, because beams
                    // do not rest on a separate base. A Columnas bottom face with sobreLaBase
                    // false returns false.
                    return !ApoyaEnSuBase(categoria) || sobreLaBase;
                case EncofraTipoCara.Superior:
                    // A Superior face already has nz above 0.5, so this branch splits the range
                    // (0.5, 1] at 0.94. With nz = 0.8 the face is inclined and always formed. With
                    // nz = 0.98 it is nearly horizontal and is formed only when conConcretoEncima
                    // is true.
                    return nz < COS_TAPA || conConcretoEncima;
                // Any value outside the three known face types is never formed.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Indica si la cara es el fondo de una pieza cuya geometría propia
        /// llega envuelta hasta su base: vigas, losas y escaleras.
        /// </summary>
        public static bool FondoEnvuelto(EncofraCategoria categoria, EncofraTipoCara tipo)
        {
            // Escaleras appears both here and in ApoyaEnSuBase, so a stair bottom can be enveloped
            // and can also be a bottom that rests separately on its base.
            return tipo == EncofraTipoCara.Fondo
                && (categoria == EncofraCategoria.Vigas || categoria == EncofraCategoria.Suelos || categoria == EncofraCategoria.Escaleras);
        }

        /// <summary>
        /// Indica si una cara es una tapa superior inclinada, candidata a
        /// contraencofrado: una cara Superior cuya normal queda por debajo de
        /// COS_TAPA.
        /// </summary>
        /// <param name="tipo">Tipo de la cara en el marco de la pieza.</param>
        /// <param name="nz">Componente Z de la normal.</param>
        public static bool EsContraEncofrado(EncofraTipoCara tipo, double nz)
        {
            // This is the same test as the nz < COS_TAPA branch of CaraEncofrable, so every face
            // this accepts is also formable regardless of conConcretoEncima. The window is nz in
            // (0.5, 0.94) for a face that Clasificar called Superior.
            return tipo == EncofraTipoCara.Superior && nz < COS_TAPA;
        }

        /// <summary>
        /// Indica si una cara lateral es un canto de muro y no una cara
        /// vertical del muro: su normal va alineada con el eje y su centroide
        /// queda dentro del ancho del muro.
        /// </summary>
        /// <param name="tipo">Tipo de la cara en el marco de la pieza.</param>
        /// <param name="cosEje">Coseno entre la normal de la cara y la del eje.</param>
        /// <param name="distanciaPies">Del centroide del panel al eje del tabique, con signo, en pies.</param>
        /// <param name="anchoMuroPies">Ancho del muro, en pies, como cota.</param>
        public static bool EsCantoDeMuro(EncofraTipoCara tipo, double cosEje, double distanciaPies, double anchoMuroPies)
        {
            if (tipo != EncofraTipoCara.Lateral) return false;
            // The comparison is negated instead of written as less-than, so a NaN cosine returns
            // false. Both a normal aligned with the axis and one opposite to it pass, because the
            // absolute value is taken.
            if (!(Math.Abs(cosEje) >= COS_CANTO)) return false;
            // The signed distance is compared in absolute value against the full width, with a
            // floor of 0.1 ft for a zero or negative width. For example, width 0.66 ft and
            // distance -0.4 ft gives 0.4 <= 0.66, which is true; a width of 0 still accepts
            // centroids within 0.1 ft of the axis.
            return Math.Abs(distanciaPies) <= Math.Max(anchoMuroPies, 0.1);
        }

        /// <summary>Posición de la partida en la secuencia de habilitación.</summary>
        public static int Secuencia(EncofraCategoria categoria)
        {
            // Foundations come first (0) and slabs last among the known categories (5). Any other
            // category gets 6, which sorts after all of them when Precede compares values in
            // ascending order.
            switch (categoria)
            {
                case EncofraCategoria.Fundaciones: return 0;
                case EncofraCategoria.Columnas: return 1;
                case EncofraCategoria.Muros: return 2;
                case EncofraCategoria.Vigas: return 3;
                case EncofraCategoria.Escaleras: return 4;
                case EncofraCategoria.Suelos: return 5;
                default: return 6;
            }
        }

        /// <summary>
        /// Posición del rubro dentro de la partida: Lateral antes que
        /// Fondo. Una cara que no es ni la una ni la otra cae al final.
        /// </summary>
        public static int Secuencia(EncofraTipoCara tipo)
        {
            // Superior faces and any other value share position 2.
            switch (tipo)
            {
                case EncofraTipoCara.Lateral: return 0;
                case EncofraTipoCara.Fondo: return 1;
                default: return 2;
            }
        }

        /// <summary>
        /// Decide si A va antes que B en la secuencia de habilitación:
        /// primero por secuencia, luego por el nombre de la pieza en sentido
        /// ordinal.
        /// </summary>
        /// <param name="secuenciaA">Secuencia de la pieza A.</param>
        /// <param name="claveA">Nombre de la pieza A.</param>
        /// <param name="secuenciaB">Secuencia de la pieza B.</param>
        /// <param name="claveB">Nombre de la pieza B.</param>
        public static bool Precede(int secuenciaA, string claveA, int secuenciaB, string claveB)
        {
            // Order is ascending by sequence number. For example, (0, "CIMENTACION") precedes (3,
            // "COLUMNA") no matter what the names are.
            if (secuenciaA != secuenciaB) return secuenciaA < secuenciaB;
            // Null names compare as empty, so a null name precedes any non-empty name. Equal names
            // return false, which keeps this a strict ordering. Example: (1, "VIGA") against (1,
            // "COLUMNA") compares "VIGA" > "COLUMNA" ordinally and returns false.
            return string.CompareOrdinal(claveA ?? string.Empty, claveB ?? string.Empty) < 0;
        }

        /// <summary>Nombre de la pieza que escribe el pase.</summary>
        public static string Clave(EncofraCategoria categoria)
        {
            // For the six known categories, DesdeClave maps these names back. "ELEMENTO" is not
            // recognised there, so an unknown category does not survive the round trip.
            switch (categoria)
            {
                case EncofraCategoria.Columnas: return "COLUMNA";
                case EncofraCategoria.Vigas: return "VIGA";
                case EncofraCategoria.Suelos: return "LOSA";
                case EncofraCategoria.Muros: return "MURO";
                case EncofraCategoria.Fundaciones: return "CIMENTACION";
                case EncofraCategoria.Escaleras: return "ESCALERA";
                default: return "ELEMENTO";
            }
        }

        /// <summary>Familia de un nombre de pieza, o nada si el nombre es desconocido.</summary>
        public static EncofraCategoria? DesdeClave(string clave)
        {
            // A string switch matches exactly and is case-sensitive: "viga" or " VIGA" return
            // null. A null clave also falls to the default branch.
            switch (clave)
            {
                case "COLUMNA": return EncofraCategoria.Columnas;
                case "VIGA": return EncofraCategoria.Vigas;
                case "LOSA": return EncofraCategoria.Suelos;
                case "MURO": return EncofraCategoria.Muros;
                case "CIMENTACION": return EncofraCategoria.Fundaciones;
                case "ESCALERA": return EncofraCategoria.Escaleras;
                default: return null;
            }
        }

        /// <summary>Código de la partida.</summary>
        public static string PartidaCodigo(EncofraCategoria categoria)
        {
            // These codes are fixed literals per category. Unknown categories share the default
            // code.
            switch (categoria)
            {
                case EncofraCategoria.Fundaciones: return "03.01.02";
                case EncofraCategoria.Columnas: return "03.02.03";
                case EncofraCategoria.Muros: return "03.02.04";
                case EncofraCategoria.Vigas: return "03.03.04";
                case EncofraCategoria.Suelos: return "03.03.05";
                case EncofraCategoria.Escaleras: return "03.04.03";
                default: return "03.00.00";
            }
        }

        /// <summary>Nombre de la partida, en el vocabulario del proyecto.</summary>
        public static string NombrePartida(EncofraCategoria categoria)
        {
            // PartidaDescripcion uses these names, so changing a name here also changes the item
            // description.
            switch (categoria)
            {
                case EncofraCategoria.Fundaciones: return "ZAPATAS";
                case EncofraCategoria.Columnas: return "COLUMNAS";
                case EncofraCategoria.Muros: return "PLACAS Y MUROS";
                case EncofraCategoria.Vigas: return "VIGAS";
                case EncofraCategoria.Suelos: return "LOSAS";
                case EncofraCategoria.Escaleras: return "ESCALERAS";
                default: return "ELEMENTOS";
            }
        }

        /// <summary>Descripción técnica de la partida.</summary>
        public static string PartidaDescripcion(EncofraCategoria categoria)
        {
            // Example: Muros gives "ENCOFRADO Y DESENCOFRADO EN PLACAS Y MUROS", and Partida
            // prefixes that with "03.02.04 ".
            return "ENCOFRADO Y DESENCOFRADO EN " + NombrePartida(categoria);
        }

        /// <summary>Código de la partida seguido de su descripción técnica.</summary>
        public static string Partida(EncofraCategoria categoria) => PartidaCodigo(categoria) + " " + PartidaDescripcion(categoria);
    }
}
