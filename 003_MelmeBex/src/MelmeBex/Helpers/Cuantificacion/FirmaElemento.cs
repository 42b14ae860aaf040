/*
 * Signature of a model element that OrigenEvvilin.Detectar hands to FirmaOrigen.Clasificar: its
 * category id and, for a family instance, the family name, or for a DirectShape its application
 * id, application data id and name.
 */
namespace MelmeBex.Helpers.Cuantificacion
{
    public sealed class FirmaElemento
    {
        public int CategoriaId { get; set; }
        public bool EsEjemplarDeFamilia { get; set; }
        public string Familia { get; set; } = string.Empty;
        public bool EsFormaDirecta { get; set; }
        public string Aplicacion { get; set; } = string.Empty;
        public string DatoAplicacion { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
    }
}
