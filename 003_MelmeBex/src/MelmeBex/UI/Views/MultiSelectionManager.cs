/*
 * Tracks the options picked in a multi-selection as two sets, one of codes and one of UI borders,
 * along with a mode flag and the command group the mode belongs to. AddSelection and
 * RemoveSelection update both sets and restyle the border through BurbujasChat.MarcarOpcion.
 * ClearSelection and DisableMultiSelectMode unmark every border before emptying the sets. The mode
 * flag and group are only stored here; adding and removing do not check them, so the caller
 * decides when those calls are allowed.
 */
namespace MelmeBex.UI.Views
{
    using System.Collections.Generic;
    using System.Windows.Controls;

    /// <summary>
    /// Gestiona el estado de selección múltiple para las ventanas de UI.
    /// Permite seleccionar múltiples opciones y guarda el estado en memoria.
    /// </summary>
    public class MultiSelectionManager
    {
        /// <summary>
        /// Codes and borders live in separate sets with no link between them, so a code and its
        /// border only stay paired if callers always pass them together.
        /// </summary>
        private readonly HashSet<string> _selectedCodes = new HashSet<string>();
        private readonly HashSet<Border> _selectedBorders = new HashSet<Border>();

        /// <summary>
        /// Códigos seleccionados actualmente.
        /// </summary>
        public IReadOnlyCollection<string> SelectedCodes => _selectedCodes;

        /// <summary>
        /// Bordes UI seleccionados actualmente.
        /// </summary>
        public IReadOnlyCollection<Border> SelectedBorders => _selectedBorders;

        /// <summary>
        /// Indica si está activa la selección múltiple.
        /// </summary>
        public bool IsMultiSelectMode { get; private set; }

        /// <summary>
        /// Grupo de comando actual para el cual se aplica la selección múltiple.
        /// </summary>
        public string CurrentCommandGroup { get; private set; }

        /// <summary>
        /// Añade una selección al grupo de selección actual.
        /// </summary>
        public void AddSelection(string code, Border border)
        {
            // Adding a code or border that is already present leaves the sets unchanged but still
            // reapplies the selected style.
            _selectedCodes.Add(code);
            _selectedBorders.Add(border);
            ApplyBorderStyle(border, isSelected: true);
        }

        /// <summary>
        /// Quita una selección del grupo de selección actual.
        /// </summary>
        public void RemoveSelection(string code, Border border)
        {
            _selectedCodes.Remove(code);
            _selectedBorders.Remove(border);
            ApplyBorderStyle(border, isSelected: false);
        }

        /// <summary>
        /// Limpia todas las selecciones del grupo actual.
        /// </summary>
        public void ClearSelection()
        {
            // The borders are unmarked before the sets are cleared; clearing first would leave
            // nothing to iterate, and the borders would stay marked.
            foreach (var border in _selectedBorders)
            {
                ApplyBorderStyle(border, isSelected: false);
            }
            
            _selectedCodes.Clear();
            _selectedBorders.Clear();
        }

        /// <summary>
        /// Inicia un nuevo modo de selección múltiple para un grupo específico.
        /// </summary>
        public void EnableMultiSelectMode(string commandGroup)
        {
            IsMultiSelectMode = true;
            CurrentCommandGroup = commandGroup;
        }

        /// <summary>
        /// Desactiva el modo de selección múltiple y limpia las selecciones.
        /// </summary>
        public void DisableMultiSelectMode()
        {
            // ClearSelection runs before the flag and group are reset, so leaving the mode always
            // empties the selection as well.
            ClearSelection();
            IsMultiSelectMode = false;
            CurrentCommandGroup = null;
        }

        private void ApplyBorderStyle(Border border, bool isSelected)
        {
            BurbujasChat.MarcarOpcion(border, isSelected);
        }
    }
}
