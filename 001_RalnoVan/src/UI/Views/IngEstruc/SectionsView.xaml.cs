/*
 * Shows the model's cross-sections in an editable grid and lets the engineer add, duplicate and
 * resize them. UpdateView must receive a model first. It builds one SectionRow per section around
 * the model's own CrossSection objects, so grid edits and button actions change the model
 * directly. Each change sets a shared dirty flag. The apply button then renames automatic
 * rectangular names, clears the model's analyzed flag and raises ReanalyzeRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.UI.Views.IngEstruc
{
    /// <summary>
    /// Biblioteca de secciones: el ingeniero crea o duplica secciones, edita su b×h
    /// y la grilla le muestra al instante el área Ax y la inercia Ix de cada sección.
    /// «Aplicar y re-analizar» pide un nuevo análisis del modelo.
    /// </summary>
    public partial class SectionsView : UserControl
    {
        /// <summary>
        /// Raised only by an apply that had pending changes.
        /// </summary>
        public event EventHandler ReanalyzeRequested;

        private ObservableCollection<SectionRow> _rows = new ObservableCollection<SectionRow>();
        private StructuralModel _model;
        /// <summary>
        /// Set by any committed cell edit, add or duplicate; cleared by UpdateView and by an apply
        /// that goes through.
        /// </summary>
        private bool _dirty;

        public SectionsView() => InitializeComponent();

        public void UpdateView(StructuralModel model)
        {
            _model = model;

            // With no model or no sections the grid is emptied and the empty-state message shows,
            // but a non-null model is still kept in _model.
            if (model == null || model.Sections.Count == 0)
            {
                _rows = new ObservableCollection<SectionRow>();
                DgSections.ItemsSource = _rows;
                EmptyState.Visibility  = Visibility.Visible;
                return;
            }

            EmptyState.Visibility = Visibility.Collapsed;

            // Cuántos elementos usa cada sección (referencia de en qué elementos se refleja).
            var usage = model.Elements.GroupBy(e => e.Section)
                              .ToDictionary(g => g.Key, g => g.Count());

            // Each row wraps the model's CrossSection object itself, so SectionRow setters write
            // straight into the model.
            _rows = new ObservableCollection<SectionRow>(model.Sections.Select(s => new SectionRow
            {
                Section = s,
                UsedBy  = usage.TryGetValue(s, out int n) ? $"{n} elemento(s)" : "—",
            }));
            DgSections.ItemsSource = _rows;
            TxtSubtitle.Text = $"{model.Sections.Count} secciones  ·  edite b y h y pulse «Aplicar y re-analizar»";
            _dirty = false;
        }

        private void DgSections_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits leave the flag alone; a commit counts as a change even when the
            // row's range check then ignores the value.
            if (e.EditAction == DataGridEditAction.Commit) _dirty = true;
        }

        private void BtnAgregar_Click(object sender, RoutedEventArgs e)
        {
            if (_model == null) return;
            // The new id is one past the largest, e.g. ids 1, 2 and 5 give 6, and an empty library
            // starts at 1. The name uses the count, so three sections give «Nueva 4».
            int id = _model.Sections.Count > 0 ? _model.Sections.Max(s => s.Id) + 1 : 1;
            var s  = new CrossSection
            {
                Id    = id,
                Name  = $"Nueva {_model.Sections.Count + 1}",
                Shape = SectionShape.Rectangular,
                B     = 300, H = 500,
            };
            _model.Sections.Add(s);
            _rows.Add(new SectionRow { Section = s, UsedBy = "—" });
            EmptyState.Visibility = Visibility.Collapsed;
            _dirty = true;
        }

        private void BtnDuplicar_Click(object sender, RoutedEventArgs e)
        {
            if (_model == null) return;
            var row = DgSections.SelectedItem as SectionRow;
            if (row == null)
            {
                MessageBox.Show("Seleccione la sección a duplicar.", "Sin selección",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Shape and every dimension, including the flange and web values, are copied. No
            // element points to the copy yet, so its usage shows as none.
            var src = row.Section;
            var s   = new CrossSection
            {
                Id    = _model.Sections.Max(x => x.Id) + 1,
                Name  = src.Name + " (copia)",
                Shape = src.Shape,
                B     = src.B, H = src.H, Bf = src.Bf, Tf = src.Tf, Tw = src.Tw,
            };
            _model.Sections.Add(s);
            _rows.Add(new SectionRow { Section = s, UsedBy = "—" });
            _dirty = true;
        }

        private void BtnAplicar_Click(object sender, RoutedEventArgs e)
        {
            if (_model == null) return;
            // A cell still being edited is pushed into its row first, so that edit can set the
            // dirty flag before the check.
            DgSections.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            if (!_dirty)
            {
                MessageBox.Show("No hay cambios pendientes en las secciones.", "Sin cambios",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Renombrar las rectangulares con nombre automático («b x h cm»);
            // los demás nombres puestos por el ingeniero se mantienen.
            foreach (var s in _model.Sections.Where(sx => sx.Shape == SectionShape.Rectangular))
            {
                // Dividing the mm dimensions by ten gives the name in cm, e.g. B 300 and H 500
                // give «30x50 cm». Only names containing both 'x' and «cm» are replaced; names
                // like «Nueva 4» stay.
                string desired = $"{s.B / 10.0:F0}x{s.H / 10.0:F0} cm";
                if (s.Name.Contains('x') && s.Name.Contains("cm")) s.Name = desired;
            }

            _dirty = false;
            // The model is marked not analyzed before the event is raised, so listeners see it as
            // stale.
            _model.IsAnalyzed = false;
            ReanalyzeRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Fila de la grilla (expone área e inercia derivadas, no editables).</summary>
        public sealed class SectionRow : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public CrossSection Section { get; set; }
            public string Name      => Section.Name;
            public string ShapeName
            {
                get
                {
                    switch (Section.Shape)
                    {
                        case SectionShape.Rectangular: return "Rectangular";
                        case SectionShape.Circular:    return "Circular";
                        case SectionShape.ISection:    return "Perfil I";
                        case SectionShape.TSection:    return "Perfil T";
                        default:                       return Section.Shape.ToString();
                    }
                }
            }
            public double B
            {
                get => Section.B;
                set
                {
                    // Values outside 50–5000 mm are ignored. The section keeps its previous width
                    // and no notification is sent.
                    if (value >= 50 && value <= 5000)
                    {
                        Section.B = value;
                        Notify();
                        NotifyDerived();
                    }
                }
            }
            public double H
            {
                get => Section.H;
                set
                {
                    // Same 50–5000 mm rule as B.
                    if (value >= 50 && value <= 5000)
                    {
                        Section.H = value;
                        Notify();
                        NotifyDerived();
                    }
                }
            }
            /// <summary>
            /// Area in mm² is divided by 100, e.g. 150000 mm² shows as 1500.0 cm². Ix in mm⁴ is
            /// divided by 10000.
            /// </summary>
            public double AreaCm2 => Section.Area / 100.0;   // mm² → cm²
            public double IxCm4   => Section.Ix   / 10000.0; // mm⁴ → cm⁴
            /// <summary>
            /// UsedBy is set when the row is built and raises no change notification, so edits
            /// never refresh it.
            /// </summary>
            public string UsedBy  { get; set; } = "";

            /// <summary>
            /// CallerMemberName supplies the calling property's name, «B» or «H».
            /// </summary>
            private void Notify([System.Runtime.CompilerServices.CallerMemberName] string p = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
            }

            private void NotifyDerived()
            {
                // CrossSection ya calcula Area/Ix; avisamos a la grilla que esos totales cambiaron.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("AreaCm2"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IxCm4"));
            }
        }
    }
}
