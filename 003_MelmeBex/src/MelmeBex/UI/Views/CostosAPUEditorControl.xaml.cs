/*
 * Shows a budget item's unit-price analysis in four grids: labour, materials, equipment and
 * subcontracts. It also keeps the quantities and totals in step with the header fields and the
 * grid edits. CargarPartida loads the item's analysis into the four collections. The header text
 * boxes and cell edits then call Recalcular, which rewrites derived quantities and then calls
 * ActualizarTotales. ObtenerAPU and GuardarEnPartida rebuild the analysis from the collections and
 * write its total back to the item. The _cargando flag keeps loading from triggering a
 * recalculation that would overwrite stored quantities.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelmeBex.Models.Costos;
using Budgeting;
using Finishes;

namespace MelmeBex.UI.Views
{
    public partial class CostosAPUEditorControl : UserControl
    {
        /// <summary>
        /// The analysis being edited; after CargarAPU it is the item's own APU object, and
        /// ObtenerAPU writes into and returns this same instance.
        /// </summary>
        private AnalisisPrecioUnitario _apu = new AnalisisPrecioUnitario();
        /// <summary>
        /// Stays null until CargarPartida runs; GuardarEnPartida then only returns the analysis and
        /// touches no item.
        /// </summary>
        private Partida _partidaVinculada;
        /// <summary>
        /// True while CargarAPU fills the text boxes, so the TextChanged handlers do not
        /// recalculate half-loaded data.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// Created in InicializarColecciones; the Agregar handlers query it by supply type to fill
        /// the picker.
        /// </summary>
        private SupplyCatalog _insumoService = null;

        /// <summary>
        /// One collection per TipoInsumo; each is the ItemsSource of its grid, so code clears and
        /// refills them instead of replacing them.
        /// </summary>
        public ObservableCollection<RecursoAPU> ManoObra { get; set; } = new();
        public ObservableCollection<RecursoAPU> Materiales { get; set; } = new();
        public ObservableCollection<RecursoAPU> Equipos { get; set; } = new();
        public ObservableCollection<RecursoAPU> Subcontratos { get; set; } = new();

        public CostosAPUEditorControl()
        {
            InitializeComponent();
            // Must follow InitializeComponent because it binds the named grids; the handlers below
            // also rely on those controls existing.
            InicializarColecciones();

            // La jornada (Hh) y el rendimiento afectan al APU: al cambiar
            // cualquiera de los dos, se recalculan las cantidades de los recursos
            // de mano de obra y el total.
            txtRendimiento.TextChanged += (_, _) => Recalcular();
            txtJornada.TextChanged += (_, _) => Recalcular();

            // Al editar una celda, el binding se actualiza al confirmar; con
            // el dispatcher recalculamos los totales cuando la celda ya refleja
            // el valor (Dispatch evita leer la celda antes del commit).
            foreach (var grid in new[] { dgManoObra, dgMateriales, dgEquipos, dgSubcontratos })
                grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(
                    new Action(Recalcular), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Rehace la cuadrilla con la capacidad real del APU: Cantidad = Cuadrilla
        /// × Jornada(Hh) ÷ Rendimiento. Además, un equipo definido por "% de M.O."
        /// toma como cantidad el total de M.O. (parcial) ÷ 100, para que cambiar
        /// los recursos de M.O. actualice su costo.
        /// </summary>
        private void Recalcular()
        {
            // Skipped during loading so stored quantities are shown unchanged.
            if (_cargando) return;

            decimal rendimiento, jornada;
            // Text that does not parse, or a value of zero or less, leaves the crew-based
            // quantities untouched, which also avoids dividing by zero; the %mo equipment and the
            // totals are still updated below.
            bool okR = decimal.TryParse(txtRendimiento.Text, out rendimiento) && rendimiento > 0;
            bool okJ = decimal.TryParse(txtJornada.Text, out jornada) && jornada > 0;

            if (okR && okJ)
            {
                // Example: crew 2, 8 hour day, output 16 per day gives 2 × 8 ÷ 16 = 1.
                foreach (var r in ManoObra)
                    r.Cantidad = r.Cuadrilla * jornada / rendimiento;
                // Equipment not priced as a labour percentage follows the same crew formula as
                // labour.
                foreach (var r in Equipos.Where(r => !EsPorcentajeMO(r)))
                    r.Cantidad = r.Cuadrilla * jornada / rendimiento;
            }

            // Equipos "% de M.O." ⇒ Cantidad = total M.O. parcial ÷ 100.
            decimal totalMO = ManoObra.Sum(r => r.Parcial);
            // Runs after the labour quantities change, so the labour total already reflects them;
            // a labour total of 250 gives a quantity of 2.5.
            foreach (var r in Equipos.Where(EsPorcentajeMO))
                r.Cantidad = totalMO / 100m;

            // Refrescar las grillas para mostrar las cantidades recalculadas; con
            // una edición en curso el refresco no está permitido y se omite.
            foreach (var grid in new[] { dgManoObra, dgMateriales, dgEquipos, dgSubcontratos })
            {
                try
                {
                    grid.Items.Refresh();
                }
                catch (InvalidOperationException)
                {
                }
            }

            ActualizarTotales();
        }

        /// <summary>Detecta un equipo expresado como porcentaje de la mano de obra
        /// (unidad %mo).</summary>
        private static bool EsPorcentajeMO(RecursoAPU r) =>
            string.Equals(r.Unidad?.Trim(), "%mo", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reassigns the four properties before binding, so each grid and its property share one
        /// instance.
        /// </summary>
        private void InicializarColecciones()
        {
            ManoObra = new ObservableCollection<RecursoAPU>();
            Materiales = new ObservableCollection<RecursoAPU>();
            Equipos = new ObservableCollection<RecursoAPU>();
            Subcontratos = new ObservableCollection<RecursoAPU>();

            dgManoObra.ItemsSource = ManoObra;
            dgMateriales.ItemsSource = Materiales;
            dgEquipos.ItemsSource = Equipos;
            dgSubcontratos.ItemsSource = Subcontratos;

            _insumoService = new SupplyCatalog();
        }

        private void CargarAPU(AnalisisPrecioUnitario apu)
        {
            _cargando = true;
            _apu = apu;

            txtCodigo.Text = apu.Codigo;
            txtDescripcion.Text = apu.Descripcion;
            // Setting these texts fires TextChanged, which returns early because _cargando is
            // true.
            txtRendimiento.Text = apu.Rendimiento.ToString("F2");
            txtJornada.Text = apu.JornadaHoras.ToString("F2");

            // Buscar y seleccionar la unidad
            foreach (ComboBoxItem item in cboUnidad.Items)
            {
                // When no item matches the stored unit, the combo keeps whatever it had selected
                // before.
                if (item.Content.ToString() == apu.Unidad)
                {
                    cboUnidad.SelectedItem = item;
                    break;
                }
            }

            ManoObra.Clear();
            Materiales.Clear();
            Equipos.Clear();
            Subcontratos.Clear();

            // The collections hold the same RecursoAPU objects as apu.Recursos, so grid edits
            // change those objects directly.
            foreach (var r in apu.Recursos)
            {
                switch (r.Tipo)
                {
                    case TipoInsumo.ManoObra:
                        ManoObra.Add(r);
                        break;
                    case TipoInsumo.Material:
                        Materiales.Add(r);
                        break;
                    case TipoInsumo.Equipo:
                        // Equipo definido por "% de M.O.": el porcentaje (precio
                        // unitario) se reconstruye desde la cantidad guardada y el
                        // total de mano de obra.
                        if (EsPorcentajeMO(r) && r.PrecioUnitario == 1m)
                        {
                            // Summed over all labour in apu.Recursos, not only the labour already
                            // added, so the order of resources does not matter.
                            decimal totalMo = apu.Recursos
                                .Where(x => x.Tipo == TipoInsumo.ManoObra)
                                .Sum(x => x.Parcial);
                            // With no labour cost the division is skipped and the stored unit
                            // price is kept.
                            if (totalMo > 0)
                                r.PrecioUnitario = Math.Round(r.Cantidad / (totalMo / 100m), 2);
                        }
                        Equipos.Add(r);
                        break;
                    case TipoInsumo.Subcontrato:
                        Subcontratos.Add(r);
                        break;
                }
            }

            // The flag is cleared before the totals are shown; Recalcular is not called, so loaded
            // quantities stay as stored.
            _cargando = false;
            ActualizarTotales();
        }

        /// <summary>
        /// An item without an analysis gets a new one attached to it right away, with output 1 and
        /// an 8 hour day.
        /// </summary>
        public void CargarPartida(Partida partida)
        {
            _partidaVinculada = partida;
            if (partida.APU == null)
            {
                 partida.APU = new AnalisisPrecioUnitario
                 {
                     Codigo = partida.Codigo,
                     Descripcion = partida.Descripcion,
                     Unidad = partida.Unidad,
                     PartidaId = partida.Id,
                     Rendimiento = 1.0m,
                     JornadaHoras = 8.0m
                 };
            }
            CargarAPU(partida.APU);
        }

        /// <summary>
        /// The item's unit price is overwritten only by a positive total, so an empty analysis
        /// leaves the existing price and price source in place.
        /// </summary>
        public AnalisisPrecioUnitario GuardarEnPartida()
        {
            var apu = ObtenerAPU();
            if (_partidaVinculada != null)
            {
                _partidaVinculada.APU = apu;
                // El precio unitario de la partida sale del APU.
                if (apu.PrecioUnitarioTotal > 0)
                {
                    _partidaVinculada.PrecioUnitario = apu.PrecioUnitarioTotal;
                    _partidaVinculada.FuentePrecio = "APU";
                }
            }
            return apu;
        }

        /// <summary>
        /// Text that does not parse keeps the previous output or day length, and no selected unit
        /// falls back to "m3".
        /// </summary>
        public AnalisisPrecioUnitario ObtenerAPU()
        {
            _apu.Codigo = txtCodigo.Text;
            _apu.Descripcion = txtDescripcion.Text;
            _apu.Unidad = (cboUnidad.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "m3";

            if (decimal.TryParse(txtRendimiento.Text, out decimal rendimiento))
                _apu.Rendimiento = rendimiento;
            if (decimal.TryParse(txtJornada.Text, out decimal jornada))
                _apu.JornadaHoras = jornada;

            // Recursos is rebuilt in a fixed order of labour, materials, equipment and
            // subcontracts.
            _apu.Recursos.Clear();
            _apu.Recursos.AddRange(ManoObra);
            _apu.Recursos.AddRange(Materiales);
            _apu.Recursos.AddRange(Equipos);
            _apu.Recursos.AddRange(Subcontratos);

            return _apu;
        }

        // Eventos de botones

        private void AgregarManoObra_Click(object sender, RoutedEventArgs e)
        {
            // When the picker returns null, nothing is added.
            var insumo = CostosSelectorInsumoWindow.Elegir(this, _insumoService.GetSuppliesByType(TipoInsumo.ManoObra));
            if (insumo != null)
            {
                var nuevo = CrearRecursoDesdeInsumo(insumo, TipoInsumo.ManoObra);
                // Cuadrilla inicial de 1; la cantidad se calcula con la jornada
                // y el rendimiento.
                nuevo.Cuadrilla = 1m;
                ManoObra.Add(nuevo);
                // Recalcular gives the new line its quantity and updates any %mo equipment that
                // depends on the labour total.
                Recalcular();
            }
        }

        private void AgregarMaterial_Click(object sender, RoutedEventArgs e)
        {
            var insumo = CostosSelectorInsumoWindow.Elegir(this, _insumoService.GetSuppliesByType(TipoInsumo.Material));
            if (insumo != null)
            {
                var nuevo = CrearRecursoDesdeInsumo(insumo, TipoInsumo.Material);
                // Materials start at quantity 1 for editing in the grid; they affect no other
                // line, so only the totals are refreshed.
                nuevo.Cantidad = 1m;
                Materiales.Add(nuevo);
                ActualizarTotales();
            }
        }

        private void AgregarEquipo_Click(object sender, RoutedEventArgs e)
        {
            var insumo = CostosSelectorInsumoWindow.Elegir(this, _insumoService.GetSuppliesByType(TipoInsumo.Equipo));
            if (insumo != null)
            {
                var nuevo = CrearRecursoDesdeInsumo(insumo, TipoInsumo.Equipo);
                // Recalcular then replaces this quantity with the crew formula or with labour
                // total ÷ 100 when the header values allow it.
                nuevo.Cantidad = 1m;
                Equipos.Add(nuevo);
                Recalcular();
            }
        }

        private void AgregarSubcontrato_Click(object sender, RoutedEventArgs e)
        {
            var insumo = CostosSelectorInsumoWindow.Elegir(this, _insumoService.GetSuppliesByType(TipoInsumo.Subcontrato));
            if (insumo != null)
            {
                var nuevo = CrearRecursoDesdeInsumo(insumo, TipoInsumo.Subcontrato);
                nuevo.Cantidad = 1m;
                Subcontratos.Add(nuevo);
                ActualizarTotales();
            }
        }

        /// <summary>
        /// Copies catalog data only; Cantidad and Cuadrilla are set by the calling handler.
        /// </summary>
        private RecursoAPU CrearRecursoDesdeInsumo(Insumo insumo, TipoInsumo tipo)
        {
            return new RecursoAPU
            {
                Codigo = insumo.Codigo,
                Descripcion = insumo.Descripcion,
                Unidad = insumo.Unidad,
                PrecioUnitario = insumo.PrecioUnitario,
                Tipo = tipo
            };
        }

        // Métodos para eliminar recursos seleccionados
        private void EliminarManoObra_Click(object sender, RoutedEventArgs e)
        {
            if (dgManoObra.SelectedItem is RecursoAPU r)
            {
                // Full recalculation because removing labour changes the quantity of %mo
                // equipment.
                ManoObra.Remove(r);
                Recalcular();
            }
        }

        private void EliminarMaterial_Click(object sender, RoutedEventArgs e)
        {
            if (dgMateriales.SelectedItem is RecursoAPU r)
            {
                Materiales.Remove(r);
                Recalcular();
            }
        }

        private void EliminarEquipo_Click(object sender, RoutedEventArgs e)
        {
            if (dgEquipos.SelectedItem is RecursoAPU r)
            {
                Equipos.Remove(r);
                Recalcular();
            }
        }

        private void EliminarSubcontrato_Click(object sender, RoutedEventArgs e)
        {
            if (dgSubcontratos.SelectedItem is RecursoAPU r)
            {
                Subcontratos.Remove(r);
                Recalcular();
            }
        }

        /// <summary>
        /// Sums each group's Parcial values; the tab subtotals use N2, while the summary row and
        /// grand total go through CurrencyService.FormatAmount.
        /// </summary>
        private void ActualizarTotales()
        {
            decimal moTotal = ManoObra.Sum(r => r.Parcial);
            decimal mtTotal = Materiales.Sum(r => r.Parcial);
            decimal eqTotal = Equipos.Sum(r => r.Parcial);
            decimal scTotal = Subcontratos.Sum(r => r.Parcial);
            decimal total = moTotal + mtTotal + eqTotal + scTotal;

            txtSubtotalMO.Text = moTotal.ToString("N2");
            txtSubtotalMT.Text = mtTotal.ToString("N2");
            txtSubtotalEQ.Text = eqTotal.ToString("N2");
            txtSubtotalSC.Text = scTotal.ToString("N2");

            txtResumenMO.Text = CurrencyService.FormatAmount(moTotal);
            txtResumenMT.Text = CurrencyService.FormatAmount(mtTotal);
            txtResumenEQ.Text = CurrencyService.FormatAmount(eqTotal);
            txtResumenSC.Text = CurrencyService.FormatAmount(scTotal);
            txtPrecioUnitarioTotal.Text = CurrencyService.FormatAmount(total);
        }
    }
}
