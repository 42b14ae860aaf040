/*
 * Dialog for creating or editing a budget heading, either as a top-level title or as a sub-title
 * under a chosen parent. The parent combo is filled with a flattened, indented copy of the
 * budget's title tree. GenerarCodigoAutomatico proposes the next free code from the sibling codes.
 * On save, the fields are validated and then written into the Titulo instance. The caller reads
 * Guardado, ObtenerTitulo and TituloPadreSeleccionado to attach the title to the tree, since the
 * dialog itself never moves it.
 */
using System;
using System.Linq;
using System.Windows;
using MelmeBex.Models.Costos;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    public partial class CostosTituloDialog : Window
    {
        private readonly Presupuesto _presupuesto;
        private readonly Titulo _titulo;
        private readonly bool _esNuevo;

        public bool Guardado { get; private set; }
        public Titulo? TituloPadreSeleccionado { get; private set; }

        /// <summary>
        /// New-title mode. The code is proposed straight away because the principal radio button
        /// starts checked.
        /// </summary>
        public CostosTituloDialog(Presupuesto presupuesto)
        {
            InitializeComponent();
            _presupuesto = presupuesto;
            _titulo = new Titulo();
            _esNuevo = true;

            TxtTitulo.Text = Lang.Get("Costos_NewTitle");
            
            CargarTitulosDisponibles();
            GenerarCodigoAutomatico();
        }

        /// <summary>
        /// Edit mode. The title object is modified in place, and tituloPadre preselects sub-title
        /// mode and the parent.
        /// </summary>
        public CostosTituloDialog(Presupuesto presupuesto, Titulo titulo, Titulo? tituloPadre = null)
        {
            InitializeComponent();
            _presupuesto = presupuesto;
            _titulo = titulo;
            _esNuevo = false;
            TituloPadreSeleccionado = tituloPadre;

            TxtTitulo.Text = Lang.Get("Costos_EditTitle");
            BtnGuardar.Content = Lang.Get("Common_SaveChanges");
            
            // The combo must be filled before CargarDatos, which looks up the parent among its
            // items.
            CargarTitulosDisponibles();
            CargarDatos();
        }

        public Titulo ObtenerTitulo() => _titulo;

        private readonly System.Collections.Generic.List<TituloComboItem> _titulosDisponibles = new();

        /// <summary>
        /// Rebuilt from scratch each time and walked depth-first by Orden, so children appear
        /// directly under their parent.
        /// </summary>
        private void CargarTitulosDisponibles()
        {
            _titulosDisponibles.Clear();
            
            if (_presupuesto?.Titulos == null || CmbTituloPadre == null) return;

            foreach (var titulo in _presupuesto.Titulos.OrderBy(t => t.Orden))
            {
                AgregarTituloRecursivo(titulo, 0);
            }

            CmbTituloPadre.ItemsSource = _titulosDisponibles;
            CmbTituloPadre.DisplayMemberPath = "DisplayText";
        }

        private void CargarDatos()
        {
            TxtCodigo.Text = _titulo.Codigo;
            TxtDescripcion.Text = _titulo.Descripcion;
            TxtOrden.Text = _titulo.Orden.ToString();

            // Checking RbSubTitulo fires TipoTitulo_Checked before the window is loaded. The
            // IsLoaded guard there keeps the existing code from being overwritten.
            if (TituloPadreSeleccionado != null)
            {
                RbSubTitulo.IsChecked = true;
                var itemPadre = _titulosDisponibles.FirstOrDefault(t => t.Titulo.Id == TituloPadreSeleccionado.Id);
                if (itemPadre != null)
                {
                    CmbTituloPadre.SelectedItem = itemPadre;
                }
            }
            else
            {
                RbTituloPrincipal.IsChecked = true;
            }
        }

        /// <summary>
        /// Leaves the code box unchanged when sub-title mode has no parent selected yet. Any
        /// exception is logged and swallowed.
        /// </summary>
        private void GenerarCodigoAutomatico()
        {
            if (TxtCodigo == null || RbTituloPrincipal == null || _presupuesto == null) return;

            try
            {
                // Generar código para título principal
                if (RbTituloPrincipal.IsChecked == true)
                {
                    // Non-numeric codes count as 0. For top-level codes "01", "03" and "A", the
                    // maximum is 3 and the proposal is "04". An empty budget gives "01".
                    int orden = _presupuesto.Titulos?.Select(t =>
                    {
                        int num;
                        return int.TryParse(t.Codigo, out num) ? num : 0;
                    }).DefaultIfEmpty(0).Max() ?? 0;
                    
                    TxtCodigo.Text = (orden + 1).ToString("D2");
                }
                // Generar código para sub-título
                else
                {
                    if (CmbTituloPadre?.SelectedItem is TituloComboItem tituloPadre)
                    {
                        var padre = tituloPadre.Titulo;
                        // Uses the last dot-separated segment of each sub-title code. For parent
                        // "02" with "02.01" and "02.05", the proposal is "02.06".
                        int orden = padre.SubTitulos?.Select(s =>
                        {
                            var partes = s.Codigo.Split('.');
                            var ultimaParte = partes.LastOrDefault() ?? "0";
                            int num;
                            return int.TryParse(ultimaParte, out num) ? num : 0;
                        }).DefaultIfEmpty(0).Max() ?? 0;
                        
                        TxtCodigo.Text = $"{padre.Codigo}.{(orden + 1):D2}";
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Views", "CostosTituloDialog.GenerarCodigoAutomatico", ex);
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and only the first failure is reported, with focus moved to
        /// that field. Orden must parse as an integer of zero or more.
        /// </summary>
        private bool ValidarCampos()
        {
            if (string.IsNullOrWhiteSpace(TxtCodigo.Text))
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_CodeReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                TxtCodigo.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtDescripcion.Text))
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_DescReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                TxtDescripcion.Focus();
                return false;
            }

            if (!int.TryParse(TxtOrden.Text, out int orden) || orden < 0)
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_OrderReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                TxtOrden.Focus();
                return false;
            }

            if (RbSubTitulo.IsChecked == true && CmbTituloPadre.SelectedItem == null)
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Validation"), Lang.Get("Costos_SelectParentReqMsg"), Diagnostics2.Dialogs.MessageIcon.Warning);
                CmbTituloPadre.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Must only run after ValidarCampos, which guarantees that int.Parse succeeds.
        /// </summary>
        private void AplicarCambios()
        {
            _titulo.Codigo = TxtCodigo.Text.Trim();
            // Upper-cased again here because CharacterCasing only affects typed input, not text
            // loaded into the box.
            _titulo.Descripcion = TxtDescripcion.Text.Trim().ToUpperInvariant();
            _titulo.Orden = int.Parse(TxtOrden.Text);

            if (RbSubTitulo.IsChecked == true && CmbTituloPadre.SelectedItem is TituloComboItem itemPadre)
            {
                TituloPadreSeleccionado = itemPadre.Titulo;
            }
            else
            {
                TituloPadreSeleccionado = null;
            }
        }

        private void TipoTitulo_Checked(object sender, RoutedEventArgs e)
        {
            // Returns while PanelPadre is not yet assigned.
            if (PanelPadre == null) return;
            PanelPadre.Visibility = RbSubTitulo.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (this.IsLoaded)
            {
                GenerarCodigoAutomatico();
            }
        }

        private void BtnGenerarCodigo_Click(object sender, RoutedEventArgs e)
        {
            GenerarCodigoAutomatico();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Guardado = false;
            DialogResult = false;
            Close();
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarCampos())
                return;

            try
            {
                AplicarCambios();
                Guardado = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // A failure while applying the values keeps the dialog open with the user's input
                // intact.
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_SaveError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        private void AgregarTituloRecursivo(Titulo titulo, int nivel)
        {
            if (titulo == null) return;
            // In edit mode, the title and its whole subtree are skipped, because the return comes
            // before the recursion. This means a title can never be chosen as its own parent or a
            // descendant's.
            if (!_esNuevo && titulo.Id == _titulo.Id) return;

            _titulosDisponibles.Add(new TituloComboItem(titulo, nivel));

            if (titulo.SubTitulos != null)
            {
                foreach (var sub in titulo.SubTitulos.OrderBy(s => s.Orden))
                {
                    AgregarTituloRecursivo(sub, nivel + 1);
                }
            }
        }
    }

    /// <summary>
    /// Combo entry that wraps a title with its depth in the tree.
    /// </summary>
    public class TituloComboItem
    {
        public Titulo Titulo { get; }
        public string CodigoDescripcion => $"{Titulo.Codigo} - {Titulo.Descripcion}";
        public int Nivel { get; }
        /// <summary>
        /// Indents four spaces per level: a title at level 2 with code "02.01" and description
        /// "MUROS" shows as eight spaces followed by "02.01 - MUROS".
        /// </summary>
        public string DisplayText => new string(' ', Nivel * 4) + CodigoDescripcion;

        public TituloComboItem(Titulo titulo, int nivel = 0)
        {
            Titulo = titulo;
            Nivel = nivel;
        }
    }
}
