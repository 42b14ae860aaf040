/*
 * Option enums for an extruded wall profile: the anchor point, the parametric variation channel,
 * the orientation and the section template.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.Models.PerfilMuro;

/// <summary>Tipo de anclaje del perfil en el muro extruido.</summary>
public enum AnclajePerfil { Inicio, Centro, Fin }

/// <summary>Canal de variación paramétrica del perfil.</summary>
public enum CanalPerfil { Altura, Rotacion, Torsion, Escala, Separacion }

/// <summary>Orientación del perfil.</summary>
public enum OrientacionPerfil { Vertical, Horizontal }

/// <summary>Plantillas de sección del perfil.</summary>
public enum PlantillaSeccion
{
    /// <summary>
    /// Rectangulo is the zero member and so the default template.
    /// </summary>
    Rectangulo, Redondeado, Gota, Ala, Onda, Triangulo,
    Hexagono, Capsula, Aerodinamico, Lente, Rombo, Trapecio,
    Octogono, MediaCana, PerfilT, PerfilL, PerfilU, PerfilI, PerfilZ,
    Cruz, Estrella, Dentado, LamaCurva, Hoja, Libre
}
