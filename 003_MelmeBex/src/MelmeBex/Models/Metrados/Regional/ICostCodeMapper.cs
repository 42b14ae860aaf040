/*
 * Maps element kinds to cost-code strings for concrete, formwork and steel, and offers a general
 * lookup by discipline and free-text subtype.
 */
namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Maps disciplines and element kinds to cost codes.</summary>
    public interface ICostCodeMapper
    {
        string System { get; }

        string Concreto(ElementKind kind);

        string Encofrado(ElementKind kind);

        string Acero(ElementKind kind);

        string Map(Discipline discipline, string subtype);
    }
}
