/*
 * Enumerations whose members the files of this namespace use by name.
 */
namespace App.Layout
{
    /// <summary>
    /// Member names are stored data: PreferenciasTomas uses tipo.ToString() as the JSON key and
    /// builds the "Tom_Tipo" language key from it, so renaming a member orphans saved preferences
    /// and loses its display text.
    /// </summary>
    public enum RoomKind { Generico, Bano, Cocina, Dormitorio }

    public enum ObstacleKind { Vano, Mueble, Mobiliario, Meson }

    public enum FixtureKind { Muro, Cabecera, Lavatorio, Meson, Tv }

    public enum SolidClass { Muro, Columna, Estructura, Vano, Mueble, Meson }

    public enum RouteDomain { Piping, HvacDuctFlex }

    /// <summary>
    /// Ninguno means no point was placed, so Coloca is false; PorEsquina groups EsquinaLibre with
    /// CentroLibre.
    /// </summary>
    public enum PlacementOrigin { Ninguno, PuntoBajo, EsquinaLibre, CentroLibre }

    public enum PipeFamily { Tuberia, Bandeja, Otra }

    public enum MatchStatus { Igual, Difiere, Falta, Sobra }

    public enum ItemState { Enposicion, Bloqueada }

    public enum Verdict2 { SelloVerificado, SelloFueraDeNorma, TrampaSinMedida, SinConexion, NoVerificable }

    /// <summary>
    /// A candidate with ChocaConAparato still counts as placed and is listed under ConAviso.
    /// </summary>
    public enum PlacementReason { Ninguno, SinContorno, ChocaConAparato }

    public enum OrphanReason { SinSistema, SinAparato, SinAparatoNiSistema }

    public enum ObstacleLevel { Ninguna, Recorrido, SolidoAccesorio, Nombre }

    public enum FixtureVerdict { Correcto, DemasiadoJuntos, SeparacionExcesiva, AreaExcedida, SinVecinos }

    public enum FixtureState { SeEtiqueta, YaTiene }

    public enum ElementKind { Nivel, Eje }

    public enum CutState { SinCambios, Cortar, NoCortable }
}
