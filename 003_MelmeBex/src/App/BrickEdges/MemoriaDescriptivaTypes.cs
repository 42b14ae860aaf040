/*
 * Small bindable data holders: a code and label choice, a discipline with its selection, detection
 * and element count, and a professional's name, specialty and registration. Fields marked
 * [ObservableProperty] get notifying properties from the toolkit's source generator, which is why
 * those classes are partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MelmeBex.Models.MemoriaDescriptiva;

namespace App.BrickEdges
{
    /// <summary>
    /// ToString returns Display, so lists bound without a template show the label.
    /// </summary>
    public sealed class ChoiceItem
    {
        public string Code { get; init; } = string.Empty;

        public string Display { get; init; } = string.Empty;

        public override string ToString() => Display;
    }

    public partial class DisciplineItem : ObservableObject
    {
        public DisciplineItem(DocumentDiscipline disciplina, string nombre)
        {
            Disciplina = disciplina;
            Nombre = nombre;
        }

        public DocumentDiscipline Disciplina { get; }

        public string Nombre { get; }

        /// <summary>
        /// The generator produces an IsSelected property that raises change notices when set.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private bool _detectada;

        [ObservableProperty]
        private int _elementos;
    }

    public partial class ProfessionalInfo : ObservableObject
    {
        [ObservableProperty]
        private string _nombreCompleto = string.Empty;

        [ObservableProperty]
        private string _especialidad = string.Empty;

        [ObservableProperty]
        private string _colegiatura = string.Empty;
    }
}
