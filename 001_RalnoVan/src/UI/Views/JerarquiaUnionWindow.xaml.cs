/*
 * Lets the user reorder the joint-class hierarchy read from UnionSettings and writes it back only
 * when Guardar is clicked. Every change rebuilds the list rows from _jerarquia.Orden through
 * Mostrar, so the ListBox keeps no order of its own. Because Mostrar also resets the tie-break
 * checkbox from the hierarchy, the checkbox value is copied into _jerarquia before each move and
 * on save.
 */
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using RalnoVan.Helpers;
using RalnoVan.Helpers.Union;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Editor de la <see cref="JerarquiaUnion"/>: la prioridad de cada clase
    /// de unión. Solo ordena las clases que ya existen.
    /// </summary>
    public partial class JerarquiaUnionWindow : Window
    {
        JerarquiaUnion _jerarquia;

        /// <summary>
        /// Private, so the dialog opens only through Editar.
        /// </summary>
        JerarquiaUnionWindow()
        {
            InitializeComponent();
            _jerarquia = UnionSettings.Jerarquia();
            Mostrar(0);
        }

        public static bool Editar()
            => RebarUtils.ShowRevitDialog(new JerarquiaUnionWindow()) == true;

        public static string NombreDe(ClaseUnion clase)
            => Lang.Get("Union_Clase_" + clase.ToString());

        void Mostrar(int seleccion)
        {
            // Positions are 1-based for display, so the first class in Orden shows as 1.
            LstClases.ItemsSource = _jerarquia.Orden
                .Select((c, i) => new Fila(Posicion: i + 1, NombreDe(c), c))
                .ToList();
            LstClases.SelectedIndex = seleccion;
            ChkDesempate.IsChecked = _jerarquia.DesempatePorSeccion;
        }

        void Mover(int delta)
        {
            int antes = LstClases.SelectedIndex;
            // Without a selection the index is -1 and nothing moves.
            if (antes < 0) return;
            _jerarquia.DesempatePorSeccion = ChkDesempate.IsChecked == true;
            // The index returned by Mover becomes the new selection.
            Mostrar(_jerarquia.Mover(antes, delta));
            LstClases.Focus();
        }

        void BtnSubir_Click(object sender, RoutedEventArgs e) => Mover(-1);

        void BtnBajar_Click(object sender, RoutedEventArgs e) => Mover(+1);

        void BtnRestablecer_Click(object sender, RoutedEventArgs e)
        {
            // Also resets the checkbox through Mostrar; nothing is stored until Guardar.
            _jerarquia = JerarquiaUnion.PorDefecto();
            Mostrar(0);
        }

        void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            _jerarquia.DesempatePorSeccion = ChkDesempate.IsChecked == true;
            UnionSettings.Jerarquia(_jerarquia);
            DialogResult = true;
            Close();
        }

        internal sealed record Fila(int Posicion, string Nombre, ClaseUnion Clase);
    }
}
