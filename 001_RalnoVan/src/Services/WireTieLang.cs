/*
 * The wire-tie service's texts: language keys (read through Lang.Get: the tie type names, under
 * Tipo_lío + the class, and the comment mark) and the log and label formats it writes.
 */
namespace RalnoVan.Services
{
    internal static class WireTieLang
    {
        // Claves de idioma.
        public const string Tipo_lío = "Amarre_Tipo_";
        public const string Enlazar = "Amarre_Tipo_solape";
        public const string Marca_formato = "Amarre_Marca";

        // Etiquetas del tipo y del registro.
        public const string Gancho_formato = "g{0:F0}x{1:F1}";
        public const string Holgura_formato = "h{0:F0}";
        public const string Sin_huésped = "-";
        public const string Piezas = "barras";
        public const string Material_común = "Alambre negro recocido";

        // Registro.
        public const string Sin_barras_a_amarrar = "Amarres: no hay barras que amarrar.";
        public const string Sin_sitio_para_amarres = "Amarres: las barras no se cruzan ni se solapan.";
        public const string No_colocó = "Amarres: {0} no se colocaron; el primero: {1}";
        public const string Resumen = "Amarres: {0} colocados ({1}, calibre {2}) de {3} cruces, {4} con gancho.";
        public const string no_regeneró = "Amarres: no se regeneró el modelo: ";
        public const string no_amarró = "Amarres: no se amarraron las piezas: ";
        public const string sin_datos = "Amarres: barra sin datos: ";
        public const string no_describirla = "Amarres: posición {0} sin curvas: {1}";
        public const string sin_puntos = "Amarres: curva sin puntos: ";
        public const string sin_registro = "Amarres: tipo sin registrar en la biblioteca: ";
        public const string sin_material = "Amarres: sin material: ";
    }
}
