/*
 * Names the possible sources of a takeoff value and tells which of them count as measured from the
 * model rather than assumed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// These values are display texts compared exactly, so EsReal recognises a source only if it is
    /// one of these strings.
    /// </summary>
    public static class FuenteDato
    {
        public const string Modelo = "Modelo";
        public const string Parametro = "Parámetro";
        public const string Geometria = "Geometría";
        public const string Tabla = "Tabla";
        public const string Inferido = "Inferido";
        public const string PorDefecto = "Por defecto";
        public const string SinDato = "Sin dato";

        /// <summary>
        /// Lo que se leyó del modelo o nació de su geometría es dato; lo demás es supuesto.
        /// </summary>
        public static bool EsReal(string fuente)
            => fuente == Modelo || fuente == Parametro || fuente == Geometria;
    }
}
