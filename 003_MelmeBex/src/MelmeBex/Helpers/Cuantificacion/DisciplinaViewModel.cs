/*
 * Wraps one scanned discipline for the UI. It copies the discipline's type, name and element
 * total, builds a CategoriaViewModel per category in a fixed order, and prepares a localized note
 * counting the empty categories. Everything except the two flags is set once in the constructor.
 */
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// ViewModel para una disciplina en la UI
    /// </summary>
    public partial class DisciplinaViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates IsSelected and IsVisible with change notification; disciplines
        /// start selected and hidden.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected = true;

        [ObservableProperty]
        private bool _isVisible;

        public DisciplinaType Tipo { get; }
        public string Nombre { get; }
        public int TotalElementos { get; }

        public ObservableCollection<CategoriaViewModel> Categorias { get; }

        public string TextoVacias { get; }

        public DisciplinaViewModel(Disciplina disciplina)
        {
            Tipo = disciplina.Tipo;
            // A null name falls back to the enum name.
            Nombre = disciplina.Nombre ?? disciplina.Tipo.ToString();
            TotalElementos = disciplina.TotalElementos;

            Categorias = new ObservableCollection<CategoriaViewModel>();
            int categoriasVacias = 0;
            // A null Categorias list leaves the collection empty and TextoVacias empty.
            if (disciplina.Categorias != null)
            {
                // Orden canónico: con elementos primero y, dentro de cada grupo, por
                // código normativo y luego por nombre.
                var ordenadas = disciplina.Categorias
                    .OrderByDescending(c => c.CantidadElementos > 0)
                    .ThenBy(c => c.PartidaCodigo, ComparadorCodigoNormativo.Instancia)
                    .ThenBy(c => c.Nombre, MelmeBex.Models.Metrados.ComparadorNatural.Instancia);

                // OrderByDescending on a bool puts true first. With five categories where two are
                // empty, the three with elements come first, then the two empty ones, each group
                // sorted by code and name.
                foreach (var cat in ordenadas)
                    Categorias.Add(new CategoriaViewModel(cat));

                // In that example the count 2 is the only argument passed to the localized
                // Cuant_EmptyCategories format string.
                categoriasVacias = disciplina.Categorias.Count(c => c.CantidadElementos == 0);
                TextoVacias = categoriasVacias > 0
                    ? string.Format(MelmeBex.Localization.Lang.Get("Cuant_EmptyCategories"), categoriasVacias)
                    : string.Empty;
            }
            else
            {
                TextoVacias = string.Empty;
            }
        }
    }
}
