/*
 * Keeps a budget and its linked Excel cost workbook in step. Reads go through ReadState, which
 * prefers a live workbook from WorkbookHandle.Attach and otherwise imports the saved file only
 * when its last-write time moved or the read is forced. Each result is kept in _ultimaLectura as
 * the index of known rows. Writes start in BuildSyncPlan, which compares current prices and
 * quantities against three PriceCache instances and produces a batch of changed cells plus
 * appended rows. TrySyncBudget applies that batch to the live workbook or to disk and records the
 * written values only after that succeeds. ExportCostPack separately merges priced items and
 * materials into the stored country cost pack.
 */
using App.Resources;
using ContractDocuments;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Budgeting
{
    /// <summary>
    /// Resultado de un intento de actualización de precios desde un Excel vinculado.
    /// </summary>
    public sealed class PriceSnapshot
    {
        /// <summary>Precios actuales de las partidas e insumos.</summary>
        public Dictionary<string, decimal> Partidas { get; set; } = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys ignore case, so codes that differ only in letter case share one entry. When
        /// BudgetFile fills a snapshot, each dictionary is the result of PriceCache.MergeChanged,
        /// so HayCambios is true as soon as either one holds an entry.
        /// </summary>
        public Dictionary<string, decimal> Insumos { get; set; } = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True si el Excel vinculado tiene precios distintos a los de la hoja.</summary>
        public bool HayCambios => Partidas.Count > 0 || Insumos.Count > 0;
    }

    /// <summary>
    /// Vínculo persistente entre el Excel de costos de un presupuesto y su hoja de costos.
    /// Un archivo por presupuesto (su ruta): los precios y metrados se copian en las celdas
    /// de costos y las filas que faltan se anexan al final.
    /// </summary>
    public sealed class BudgetFile
    {
        /// <summary>
        /// These hold the last values known per code for item prices, material prices and item
        /// quantities. HasChanged compares against them, and they grow only through the deferred
        /// actions from BuildSyncPlan, which run after a write succeeds.
        /// </summary>
        private readonly PriceCache _partidas = new PriceCache();
        private readonly PriceCache _insumos = new PriceCache();
        private readonly PriceCache _metrados = new PriceCache();

        // Último estado leído del archivo: filas y precios conocidos.
        private BudgetIndex _ultimaLectura = new BudgetIndex();

        /// <summary>Última escritura del archivo conocida (UTC); evita re-leer el Excel si no cambió en disco.</summary>
        private DateTime _archivoLeido = DateTime.MinValue;

        public BudgetFile(string ruta) => Ruta = ruta;

        public string Ruta { get; }

        /// <summary>Ruta del Excel vinculado de un presupuesto, en Documentos, saneando los
        /// caracteres inválidos del nombre de archivo.</summary>
        public static string BuildFilePath(string nombrePresupuesto, string token) {
            // Every character in Path.GetInvalidFileNameChars becomes an underscore and the result
            // is trimmed; null counts as empty. For example, "Obra: A/B" becomes "Obra_ A_B".
            string nombre = new string((nombrePresupuesto ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            // A name that is empty after cleaning, such as null or only spaces, falls back to a
            // fixed name, so the file name never holds just the token.
            if (nombre.Length == 0) nombre = "Presupuesto";
            // The file goes under a fixed subfolder of the user's Documents folder, and the
            // bracketed token tells apart budgets that share a name.
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "MelmeBex", "CostosVinculados", StringTable.GetString2588() + nombre + " [" + token + "].xlsx");
        }

        public bool Existe => File.Exists(Ruta);

        public void SaveBudget(MelmeBex.Models.Costos.Presupuesto presupuesto, IEnumerable<MelmeBex.Models.Costos.Insumo> insumos, string moneda, string tokenPresupuesto) {
            // Writes a complete workbook built from the budget, its materials, the currency and
            // the token to Ruta.
            BudgetExcel.ExportBudget(Ruta, BudgetExcel.BuildBudget(presupuesto, insumos, moneda, tokenPresupuesto));
            // Resetting the stored write time makes the next unforced read import the file again
            // instead of treating it as unchanged.
            _archivoLeido = DateTime.MinValue;
        }

        /// <summary>
        /// Lee los precios del Excel vinculado: la lista de partidas ("Costos") y la de insumos ("Casa").
        /// </summary>
        public PriceSnapshot LoadPrices() {
            // A forced read imports the saved file even when its write time has not moved. A null
            // state gives an empty snapshot, so HayCambios is false.
            BudgetIndex r = ReadState(forzar: true);
            return r is null ? new PriceSnapshot() : new PriceSnapshot { Partidas = _partidas.MergeChanged(r.Partidas.Precios), Insumos = _insumos.MergeChanged(r.Insumos.Precios) };
        }

        public PriceSnapshot LoadLatestPrices() {
            // An unforced read returns null when no live workbook could be attached and the file's
            // write time equals the last one recorded. That makes this variant cheap to call
            // repeatedly.
            BudgetIndex r = ReadState(forzar: false);
            return r is null ? new PriceSnapshot() : new PriceSnapshot { Partidas = _partidas.MergeChanged(r.Partidas.Precios), Insumos = _insumos.MergeChanged(r.Insumos.Precios) };
        }

        /// <summary>Carga el estado del archivo: la hoja viva de Excel si está abierta ahí, si no el libro
        /// leído en disco (cuando cambió o si se fuerza). Null si no hay archivo, no cambió o no se logró leer.</summary>
        private BudgetIndex ReadState(bool forzar) {
            try {
                if (!File.Exists(Ruta)) return null;
                // The live path never touches _archivoLeido, so the disk path below still judges
                // changes by the file's own write time.
                using (var hoja = WorkbookHandle.Attach(Ruta)) {
                    if (hoja is not null) {
                        var pars = hoja.ReadRange("Costos", 5);
                        var insu = hoja.ReadRange("Casa", 5);
                        // Both sheets must be readable. If either range is null, the code falls
                        // through to reading the saved file.
                        if (pars is not null && insu is not null) return _ultimaLectura = new BudgetIndex { Partidas = BudgetExcel.ALeerHoja(pars, 5), Insumos = BudgetExcel.ALeerHoja(insu, 5) };
                    }
                }
                DateTime ultima = File.GetLastWriteTimeUtc(Ruta);
                if (!forzar && ultima == _archivoLeido) return null; // nada cambió en disco
                var r = BudgetExcel.ImportBudget(Ruta);
                // The time is stored only after ImportBudget returns, so a failed import is tried
                // again on the next call.
                _archivoLeido = ultima;
                return _ultimaLectura = r;
            }
            catch (Exception ex) {
                // Any exception is logged and turned into null, which callers cannot tell apart
                // from "nothing changed".
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetString2590(), ex);
                return null;
            }
        }

        /// <summary>
        /// Copia los precios de partidas e insumos al Excel vinculado: la hoja viva de Excel si está abierta
        /// ahí, si no el archivo en disco. Retorna false si el archivo no existe o no se pudo escribir.
        /// </summary>
        public bool TrySyncBudget(MelmeBex.Models.Costos.Presupuesto presupuesto, IEnumerable<MelmeBex.Models.Costos.Insumo> insumos, out int cambios) {
            cambios = 0;
            try {
                if (!File.Exists(Ruta)) return false;
                // The plan is compared against _ultimaLectura, the index from the last read. Rows
                // appended by the plan are registered in that index only by recordar, after the
                // write below succeeds.
                PendingEdits lote = BuildSyncPlan(presupuesto, insumos, _ultimaLectura, _partidas, _insumos, _metrados, out Action recordar);
                // An empty batch counts as success with zero changes, and nothing is remembered.
                if (lote.Vacio) return true; // nada cambió desde la última lectura
                bool ok;
                using (var hoja = WorkbookHandle.Attach(Ruta)) {
                    if (hoja is not null)
                        ok = hoja.WriteChanges(lote);
                    else if (WorkbookHandle.IsFileLocked(Ruta))
                        ok = false; // el libro está abierto de otra forma: escribir en disco lo pisaría
                    else {
                        BudgetExcel.ApplyCellEdits(Ruta, lote);
                        // Only the disk path refreshes _archivoLeido, so the next unforced read
                        // does not re-import the file this method just wrote.
                        _archivoLeido = File.GetLastWriteTimeUtc(Ruta);
                        ok = true;
                    }
                }
                // On failure recordar is never called, so the caches keep their old values and a
                // retry sends the same cells again.
                if (!ok) return false;
                recordar(); // lo ya aplicado: un reintento solo reescribe lo que haga falta
                // Counts edited cells plus appended rows; for example, 3 price cells and 2 new
                // rows give 5.
                cambios = lote.Celdas.Count + lote.FilasNuevas.Count;
                return true;
            }
            catch (Exception ex) {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetString2591(), ex);
                return false;
            }
        }

        /// <summary>
        /// Lote de celdas y filas nuevas que lleva el Excel vinculado al estado del presupuesto y sus
        /// insumos. Solo se tocan las celdas cuyo valor difiere del último escrito: partidas → metrado
        /// (col. 4) y precio unitario (col. 5); insumos → precio unitario (col. 5). Partidas e insumos
        /// que no están en el archivo se anexan como filas nuevas al final y <paramref name="recordar"/> las
        /// registra en <paramref name="estado"/> y guarda lo escrito una vez aplicado el lote.
        /// </summary>
        public static PendingEdits BuildSyncPlan(MelmeBex.Models.Costos.Presupuesto presupuesto, IEnumerable<MelmeBex.Models.Costos.Insumo> insumos, BudgetIndex estado, PriceCache partidas, PriceCache insumosSync, PriceCache metrados, out Action recordar) {
            var lote = new PendingEdits();
            var difiere = new List<Action>();
            // New item rows continue numbering after the last known row of the Costos sheet.
            int fila = estado.Partidas.UltimaFila;
            // Items without a code are skipped. Duplicate codes, compared ignoring case, keep only
            // the first one in flattened order.
            foreach (var p in PriceImporter.FlattenPartidas(presupuesto.Titulos).Where(p => !string.IsNullOrWhiteSpace(p.Codigo)).GroupBy(pp => pp.Codigo, StringComparer.OrdinalIgnoreCase).Select(g => g.First())) {
                decimal precio = p.PrecioUnitarioEfectivo;
                decimal metrado = p.Metrado;
                int fExcel;
                if (!estado.Partidas.Filas.TryGetValue(p.Codigo, out fExcel)) {
                    // Example: with UltimaFila at 40, the first two unknown codes get rows 41 and
                    // 42, in budget order.
                    fExcel = ++fila; // orden del presupuesto
                    lote.FilasNuevas.Add(("Costos", fExcel, BudgetExcel.BuildPartidaRow(new BudgetLine { Codigo = p.Codigo, Descripcion = p.Descripcion, Unidad = p.Unidad, Metrado = metrado, Precio = precio, Fuente = p.FuentePrecio, PrecioCalculado = !PriceImporter.LacksPrice(p) }, fExcel)));
                    // Registering the row in estado once the batch is applied means a later plan
                    // against the same index edits this row's cells instead of appending it again.
                    string codigoNuevo = p.Codigo; int filaNueva = fExcel;
                    difiere.Add(() => { estado.Partidas.Filas[codigoNuevo] = filaNueva; estado.Partidas.UltimaFila = filaNueva; });
                }
                else {
                    // Existing rows get only the cells whose value differs from the cache, written
                    // as double.
                    if (HasChanged(partidas, p.Codigo, precio)) lote.Celdas.Add(("Costos", fExcel, 5, (double)precio));
                    if (HasChanged(metrados, p.Codigo, metrado)) lote.Celdas.Add(("Costos", fExcel, 4, (double)metrado));
                }
                // Each deferred action captures this iteration's code, price and quantity. New
                // rows are remembered too, so their values are not sent again later as cell edits.
                string codigo = p.Codigo;
                difiere.Add(() => {
                    partidas.Registrar(new[] { new KeyValuePair<string, decimal>(codigo, precio) });
                    metrados.Registrar(new[] { new KeyValuePair<string, decimal>(codigo, metrado) });
                });
            }
            // Insumos: solo precio unitario (5).
            int fInsumo = estado.Insumos.UltimaFila;
            // Only active materials with a code take part. A null list counts as empty, and
            // duplicate codes keep the first one.
            foreach (var i in (insumos ?? Enumerable.Empty<MelmeBex.Models.Costos.Insumo>()).Where(i => i.Activo && !string.IsNullOrWhiteSpace(i.Codigo))
                    .GroupBy(ii => ii.Codigo, StringComparer.OrdinalIgnoreCase).Select(g => g.First())) {
                decimal precio = i.PrecioUnitario;
                int fExcel;
                if (!estado.Insumos.Filas.TryGetValue(i.Codigo, out fExcel)) {
                    // Materials use their own row counter, which continues after the last known
                    // row of the Casa sheet.
                    fExcel = ++fInsumo;
                    lote.FilasNuevas.Add(("Casa", fExcel, BudgetExcel.BuildInsumoRow(new BudgetLine { Codigo = i.Codigo, Descripcion = i.Descripcion, Unidad = i.Unidad, Tipo = i.TipoAbreviado, Precio = precio })));
                    string codigoNuevo = i.Codigo; int filaNueva = fExcel;
                    difiere.Add(() => { estado.Insumos.Filas[codigoNuevo] = filaNueva; estado.Insumos.UltimaFila = filaNueva; });
                }
                else if (HasChanged(insumosSync, i.Codigo, precio)) lote.Celdas.Add(("Casa", fExcel, 5, (double)precio));
                string codigo = i.Codigo;
                difiere.Add(() => insumosSync.Registrar(new[] { new KeyValuePair<string, decimal>(codigo, precio) }));
            }
            // recordar runs every deferred update in plan order. Calling it once the batch has
            // been applied is the caller's job.
            recordar = () => { foreach (var rec in difiere) rec(); };
            return lote;
        }

        /// <summary>Guarda los precios del presupuesto y de sus insumos como paquete de costos del
        /// país (costos validados en uso) y refresca los precios normativos.</summary>
        public static void ExportCostPack(string pais, string moneda, MelmeBex.Models.Costos.Presupuesto presupuesto, IEnumerable<MelmeBex.Models.Costos.Insumo> insumos) {
            // Without a country or a budget, nothing is loaded or saved.
            if (string.IsNullOrWhiteSpace(pais) || presupuesto is null) return;
            // Starts from the stored pack for that country, or from a new one whose code is
            // upper-cased.
            var pack = MelmeBex.Models.Costos.Regional.CostPackRegistry.LoadForCountry(pais)
                       ?? new MelmeBex.Models.Costos.Regional.CountryCostPack { CountryCode = pais.ToUpperInvariant() };
            pack.CurrencyCode = moneda;
            pack.Source = "Costos validados en uso";
            // An existing version is kept; only a blank one becomes "base".
            pack.Version = string.IsNullOrWhiteSpace(pack.Version) ? "base" : pack.Version;
            // The stamp is today's local date in year-month-day form.
            pack.AsOf = DateTime.Today.ToString("yyyy-MM-dd");
            // Keying the existing seeds by code, ignoring case, lets budget items replace seeds
            // with the same code while seeds the budget lacks are kept.
            var pars = pack.Partidas.GroupBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var p in PriceImporter.FlattenPartidas(presupuesto.Titulos)) {
                // Items with no code, or with a zero or negative effective price, are left out, so
                // an unpriced item never replaces a stored seed.
                if (string.IsNullOrWhiteSpace(p.Codigo) || p.PrecioUnitarioEfectivo <= 0m) continue;
                pars[p.Codigo] = new MelmeBex.Models.Costos.Regional.PartidaSeed {
                    Codigo = p.Codigo, Descripcion = p.Descripcion, Unidad = p.Unidad,
                    PrecioReferencia = p.PrecioUnitarioEfectivo, Verified = true
                };
            }
            pack.Partidas = pars.Values.ToList();
            var insus = pack.Insumos.GroupBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var i in insumos ?? Enumerable.Empty<MelmeBex.Models.Costos.Insumo>()) {
                // Materials are kept whatever their price; Verified is true only when the price is
                // positive.
                if (string.IsNullOrWhiteSpace(i.Codigo)) continue;
                insus[i.Codigo] = new MelmeBex.Models.Costos.Regional.InsumoSeed {
                    Codigo = i.Codigo, Descripcion = i.Descripcion, Unidad = i.Unidad,
                    Tipo = i.Tipo.ToString(), Categoria = i.Categoria, PrecioReferencia = i.PrecioUnitario,
                    Verified = i.PrecioUnitario > 0m
                };
            }
            pack.Insumos = insus.Values.ToList();
            if (pack.Insumos.Count == 0) return; // sin insumos no se guarda el paquete
            MelmeBex.Models.Costos.Regional.CostPackRegistry.Save(pack);
            // Reached only after a save, so the cache is left alone whenever nothing was written.
            PriceSource.ClearCache();
        }

        /// <summary>
        /// A code missing from the cache counts as changed. Only the new value is rounded to six
        /// decimals before comparing: a cached 12.5 and a new 12.5000001 compare equal, so no cell
        /// is written.
        /// </summary>
        private static bool HasChanged(PriceCache precios, string codigo, decimal precio)
            => !precios.Conocidos.TryGetValue(codigo, out decimal anterior) || anterior != Math.Round(precio, 6);
    }
}
