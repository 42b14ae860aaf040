/*
 * Formwork wizard options: the working mode, the element categories to cover, and which element
 * face gets formwork.
 */
namespace MelmeBex.Models.EncofraModelado {
    /// <summary>
    /// Modo de wizard: por elementos del modelo o por caras/superficies explícitas.
    /// </summary>
    public enum EncofraModo { Elementos, Caras }
    public enum EncofraCategoria { Columnas, Vigas, Suelos, Muros, Fundaciones, Escaleras }
    public enum EncofraTipoCara { Lateral, Fondo, Superior }
}
