/*
 * Wraps one scanned category as a selectable list entry. It shows the category's name, element
 * count and a one-line detail. Whenever IsSelected changes, the new value is copied back into the
 * wrapped CategoriaConfig.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;
using MelmeBex.Localization;

namespace MelmeBex.Helpers.Cuantificacion
{
    public partial class CategoriaViewModel : ObservableObject
    {
        public MelmeBex.Models.Cuantificacion.CategoriaConfig Source { get; }

        [ObservableProperty]
        private bool _isSelected;

        public string Nombre => Source.Nombre ?? string.Empty;
        public int CantidadElementos => Source.CantidadElementos;
        // Detalle = datos de la partida (código, unidad, tipos) en una sola línea.
        public string Detalle => string.Join("  ·  ", new[]
        {
            Source.PartidaCodigo,
            Source.Unidad,
            string.Format(Lang.Get("Cuant_TypesCount"), Source.CantidadTipos)
        }.Where(t => !string.IsNullOrWhiteSpace(t)));
        public bool TieneElementos => Source.CantidadElementos > 0;

        public CategoriaViewModel(MelmeBex.Models.Cuantificacion.CategoriaConfig categoria)
        {
            Source = categoria ?? throw new ArgumentNullException(nameof(categoria));
            // Assigning the field directly skips the generated setter, so Source.Seleccionada is
            // not written here and only follows later IsSelected changes. Categories with zero
            // elements start unchecked.
            _isSelected = categoria.CantidadElementos > 0;
        }

        partial void OnIsSelectedChanged(bool value) => Source.Seleccionada = value;
    }
}
