/*
 * Plain data carriers for the 3D model: a bar between two points with its section and material,
 * and the material record that bars and areas share. Everything is a public field with a default,
 * so a new frame has a 0.3 by 0.3 rectangular section and an undefined material.
 */
namespace Evvilin.Bridge
{
    /// <summary>
    /// Una barra del modelo 3D, de (X1,Y1,Z1) a (X2,Y2,Z2).
    /// Por defecto la sección es la rectangular paramétrica (Depth/Width);
    /// si <see cref="PerfilAcero"/> es true la sección es el perfil de
    /// acero identificado por <see cref="Section"/>.
    /// </summary>
    public sealed class BridgeFrame
    {
        public long Id;
        public double X1, Y1, Z1;
        public double X2, Y2, Z2;
        public double Angle;

        /// <summary>Nombre de sección (por defecto la sección paramétrica rectangular, RC30x30).</summary>
        public string Section = "RC30x30";

        /// <summary>Canto de la sección paramétrica rectangular.</summary>
        public double Depth = 0.3;
        /// <summary>Ancho de la sección paramétrica rectangular.</summary>
        public double Width = 0.3;

        /// <summary>
        /// True si el frame usa un perfil de acero identificado por <see cref="Section"/>;
        /// false = sección paramétrica rectangular.
        /// </summary>
        public bool PerfilAcero;

        /// <summary>Material del frame.</summary>
        public MaterialPuente Material = new MaterialPuente();
    }

    /// <summary>
    /// Material de un frame o área.
    /// </summary>
    public sealed class MaterialPuente
    {
        public string Nombre = string.Empty;
        public string Tipo = string.Empty;   // "C" (concreto) o "S" (acero)
        public double ResistenciaKPa;        // resistencia, en kPa
        public double ElasticidadKPa;        // módulo E, kPa
        public double PesoKNm3;              // densidad de peso, kN/m3
        public double Poisson;               // coeficiente de Poisson
        /// <summary>
        /// Tipo is compared case-sensitively, so "c" or "s" leaves the material undefined, and so
        /// does an empty name with a valid type.
        /// </summary>
        public bool Definido { get { return Nombre.Length > 0 && (Tipo == "C" || Tipo == "S"); } }
    }
}
