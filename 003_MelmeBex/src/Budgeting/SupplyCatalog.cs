/*
 * Keeps an in-memory list of Insumo items that is loaded once at construction and written back in
 * full as indented JSON after every add, update or remove. The constructor builds a folder under
 * the roaming application-data folder, creates it and calls CargarInsumos. CargarInsumos reads the
 * saved file or, when that file is missing or unreadable, seeds the list through
 * CargarItemsPredeterminados. Seeding tries the active CostPackRegistry pack first, then a price
 * JSON read from the installation folder, then the hard-coded list in CargarItemsEmbebidos, with
 * ParsearTipo turning textual types into TipoInsumo. Queries return new lists, and NextCode
 * derives the next free code from the codes already held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using App.Resources;
using ContractDocuments;
using MelmeBex.Models.Costos;
using MelmeBex.Models.Costos.Regional;

namespace Budgeting
{
    /// <summary>
    /// Gestor de almacenamiento persistente para insumos
    /// Maneja la persistencia en archivos JSON
    /// </summary>
    public class SupplyCatalog
    {
        /// <summary>
        /// Every query reads this list, and each public mutator changes it first and then calls
        /// SaveSupplies, so after a successful write the file matches it exactly.
        /// </summary>
        private List<Insumo> _insumos;
        /// <summary>
        /// Folder that holds the catalogue file. When it is null or empty, loading goes straight to
        /// defaults and SaveSupplies writes nothing.
        /// </summary>
        private readonly string _dataPath;

        public SupplyCatalog()
        {
            // Set before the try so the list exists even if path building or folder creation
            // throws before loading; the catch resets it anyway.
            _insumos = new List<Insumo>();
            try
            {
                // Three string-table segments under the roaming application-data folder; the file
                // name itself is appended later by CargarInsumos and SaveSupplies, which both use
                // the same string-table entry.
                _dataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    StringTable.DecodedString164(),
                    StringTable.DecodedString267(),
                    StringTable.LookupString1858()
                );
                // CreateDirectory returns without error when the folder already exists, so this
                // runs on every start.
                Directory.CreateDirectory(_dataPath);
                // CargarInsumos catches its own errors, so reaching the catch below normally means
                // the path or folder step failed.
                CargarInsumos();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetStringSlot2877(), $"Error inicializando almacenamiento: {ex.Message}", ex);
                // On this route the catalogue starts empty rather than with defaults, and whether
                // later saves write anything depends on this string-table value passing
                // SaveSupplies' IsNullOrEmpty check.
                _dataPath = StringTable.DecodedString195();
                _insumos = new List<Insumo>();
            }
        }

        /// <summary>
        /// Carga los insumos desde el archivo
        /// </summary>
        private void CargarInsumos()
        {
            // Three outcomes: the saved file is read as is, a missing file is seeded and saved at
            // once, or any read or parse error falls back to seeded defaults without saving.
            try
            {
                if (string.IsNullOrEmpty(_dataPath))
                {
                // No hay ruta disponible, cargar items predeterminados
                    _insumos = CargarItemsPredeterminados();
                    return;
                }
                // The same file name SaveSupplies writes, so a list saved on one run is found by
                // the next.
                string insumosFile = Path.Combine(_dataPath, StringTable.GetStringSlot2879());
                if (File.Exists(insumosFile))
                {
                    string json = File.ReadAllText(insumosFile);
                    // A file holding the JSON literal null deserializes to null, and the ?? keeps
                    // _insumos non-null. Stored items are used unchanged, with no price
                    // adjustment.
                    _insumos = JsonConvert.DeserializeObject<List<Insumo>>(json) ?? new List<Insumo>();
                }
                else
                {
                // Si no existe el archivo, cargar items predeterminados
                    _insumos = CargarItemsPredeterminados();
                    // Writing the seeded list means later starts read this file and no longer
                    // depend on which pack or bundled prices are available then.
                    SaveSupplies(); // Guardar los items predeterminados
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetStringSlot2880(), $"Error cargando insumos: {ex.Message}", ex);
                // Unlike the missing-file branch, defaults are not saved here, so the unreadable
                // file stays on disk until the next add, update or remove overwrites it.
                _insumos = CargarItemsPredeterminados();
            }
        }

        /// <summary>
        /// Guarda los insumos en el archivo
        /// </summary>
        public void SaveSupplies()
        {
            try
            {
                // Without a folder, changes live only in memory for this session.
                if (string.IsNullOrEmpty(_dataPath)) return;
                string insumosFile = Path.Combine(_dataPath, StringTable.GetStringSlot2879());
                // The whole list is rewritten on every call, so the file always holds the complete
                // in-memory state rather than a delta.
                string json = JsonConvert.SerializeObject(_insumos, Formatting.Indented);
                File.WriteAllText(insumosFile, json);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. Callers get no exception, and the in-memory
                // change they just made stays in place even though the file was not updated.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetStringSlot2882(), $"Error guardando insumos: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Obtiene todos los insumos
        /// </summary>
        public List<Insumo> CloneSupplies()
        {
            // ToList copies the list but not the Insumo objects. Callers can add or remove entries
            // in the copy freely, but editing an item changes the catalogue's own instance without
            // saving it.
            return _insumos?.ToList() ?? new List<Insumo>();
        }

        /// <summary>
        /// Obtiene insumos por tipo
        /// </summary>
        public List<Insumo> GetSuppliesByType(TipoInsumo tipo)
        {
            // Exact enum match on Tipo; returns an empty list, not null, when nothing matches.
            return _insumos.Where(i => i.Tipo == tipo).ToList();
        }

        /// <summary>
        /// Busca insumos por texto
        /// </summary>
        public List<Insumo> SearchSupplies(string texto)
        {
            // Null, empty or whitespace input returns a copy of every item.
            if (string.IsNullOrWhiteSpace(texto))
                return _insumos.ToList();

            // Both sides are lowercased with the current culture, giving a case-insensitive
            // substring match on code or description; for example, "HORMIG" becomes "hormig" and
            // matches "Hormigón prefabricado 250 kg/cm²".
            texto = texto.ToLower();
            return _insumos.Where(i =>
                i.Codigo.ToLower().Contains(texto) ||
                i.Descripcion.ToLower().Contains(texto)
            ).ToList();
        }

        /// <summary>
        /// Obtiene un insumo por código
        /// </summary>
        public Insumo? FindSupplyByCode(string codigo)
        {
            // Exact, case-sensitive comparison, unlike SearchSupplies; returns the first match, or
            // null when none is found.
            return _insumos.FirstOrDefault(i => i.Codigo == codigo);
        }

        /// <summary>
        /// Guarda un insumo
        /// </summary>
        public void AddSupply(Insumo insumo)
        {
            // The duplicate check uses the same exact, case-sensitive comparison. On a clash the
            // ArgumentException message ends with the code, and both the list and the file stay
            // unchanged.
            if (_insumos.Any(i => i.Codigo == insumo.Codigo))
                throw new ArgumentException(StringTable.GetStringSlot2884() + insumo.Codigo);

            _insumos.Add(insumo);
            SaveSupplies();
        }

        /// <summary>
        /// Actualiza un insumo existente
        /// </summary>
        public void UpdateSupply(Insumo insumo)
        {
            // Matches on Codigo, so a code cannot be renamed through this method. An unknown code
            // is ignored silently, with no save and no exception.
            int index = _insumos.FindIndex(i => i.Codigo == insumo.Codigo);
            if (index >= 0)
            {
                _insumos[index] = insumo;
                SaveSupplies();
            }
        }

        /// <summary>
        /// Elimina un insumo
        /// </summary>
        public void RemoveSupply(string codigo)
        {
            // Removes every entry with that code, and saves even when nothing matched.
            _insumos.RemoveAll(i => i.Codigo == codigo);
            SaveSupplies();
        }

        /// <summary>
        /// Genera un código nuevo basado en el tipo
        /// </summary>
        public string NextCode(TipoInsumo tipo)
        {
            // Each listed TipoInsumo maps to its own prefix, and any other value gets a shared
            // default prefix.
            string prefijo = tipo switch
            {
                TipoInsumo.ManoObra => StringTable.GetStringSlot2885(),
                TipoInsumo.Material => StringTable.GetStringSlot2886(),
                TipoInsumo.Equipo => StringTable.GetStringSlot2887(),
                TipoInsumo.Subcontrato => StringTable.GetStringSlot2888(),
                _ => StringTable.GetStringSlot2889()
            };

            // Encontrar el último número usado para este prefijo
            int ultimoNumero = _insumos
                .Where(i => i.Codigo.StartsWith(prefijo))
                .Select(i =>
                {
                    // Everything after the prefix must parse as an int. A suffix that does not
                    // parse counts as 0, so it never raises the maximum.
                    string numStr = i.Codigo.Substring(prefijo.Length);
                    return int.TryParse(numStr, out int num) ? num : 0;
                })
                .DefaultIfEmpty(0)
                .Max();

            // D3 pads to at least three digits. With suffixes 007 and 012 under the prefix, the
            // maximum is 12 and the result ends in 013. With no matching codes, DefaultIfEmpty
            // yields 0 and the result ends in 001, while past 999 the number grows to four digits.
            // Items are grouped by code prefix only, not by their Tipo.
            return $"{prefijo}{ultimoNumero + 1:D3}";
        }

        /// <summary>
        /// Carga items predeterminados para construcción de viviendas residenciales
        /// </summary>
        private List<Insumo> CargarItemsPredeterminados()
        {
            // A failure while reading the pack is logged and handled as if no pack were active, so
            // loading continues with the fallbacks below.
            try
            {
                var pack = CostPackRegistry.ActivePack;
                if (pack != null && pack.Insumos.Count > 0)
                {
                    // Pack items win when the pack exists and is non-empty. Their reference price
                    // becomes the unit price and is returned as is, skipping the price pass
                    // applied further down.
                    return pack.Insumos
                        .Select(a => new Insumo
                        {
                            Codigo = a.Codigo,
                            Descripcion = a.Descripcion,
                            Unidad = a.Unidad,
                            PrecioUnitario = a.PrecioReferencia,
                            Tipo = ParsearTipo(a.Tipo),
                            Categoria = a.Categoria
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetStringSlot2891(), "No se pudo cargar pack de costos regional; fallback a embebido: " + ex.Message, ex);
            }

            // The bundled file is used only when it yields at least one item; otherwise the
            // hard-coded list is built.
            List<Insumo>? tsharp = CargarDesdeJsonComprimido();
            List<Insumo> resultado = (tsharp != null && tsharp.Count > 0) ? tsharp : CargarItemsEmbebidos();
            // Each price is replaced by the result of PriceSource.ApplyPeruFallback. This pass
            // covers only the bundled and hard-coded sources, never pack items, which return
            // earlier.
            foreach (Insumo it in resultado) it.PrecioUnitario = PriceSource.ApplyPeruFallback(it.PrecioUnitario);
            return resultado;
        }

        /// <summary>
        /// Deserializa items del JSON de precios incluido en la instalación.
        /// </summary>
        private static List<Insumo>? CargarDesdeJsonComprimido()
        {
            try
            {
                // A null, empty or whitespace result counts as no file, and any parse error lands
                // in the catch. Both paths return null so the caller falls back to the hard-coded
                // list.
                string? json = InstallFolders.ReadInstalledFile(StringTable.GetStringSlot2893());
                if (string.IsNullOrWhiteSpace(json)) return null;
                SupplyCatalogFile? pack = JsonConvert.DeserializeObject<SupplyCatalogFile>(json);
                // A file with no Insumos array, or an empty one, also counts as no file.
                if (pack?.Insumos == null || pack.Insumos.Count == 0) return null;
                return pack.Insumos.Select(a => new Insumo
                {
                    Codigo = a.Codigo, Descripcion = a.Descripcion, Unidad = a.Unidad,
                    PrecioUnitario = a.PrecioUnitario, Tipo = ParsearTipo(a.Tipo), Categoria = a.Categoria
                }).ToList();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetStringSlot2894(), "Costos JSON incorporado inválido; fallback a embebido: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Trims the type text and lowercases it with the invariant culture, then compares it with
        /// fixed string-table values: four map to ManoObra, three to Equipo and two to Subcontrato.
        /// Null, empty or any unmatched text ends up as Material, so an unknown type never stops a
        /// load.
        /// </summary>
        private static TipoInsumo ParsearTipo(string? t)
        {
            string normalizado = (t ?? "").Trim().ToLowerInvariant();
            if (normalizado == StringTable.GetStringSlot2896() || normalizado == StringTable.GetStringSlot2897()
                || normalizado == StringTable.GetStringSlot2898() || normalizado == StringTable.GetStringSlot2899())
                return TipoInsumo.ManoObra;
            if (normalizado == StringTable.GetStringSlot2900() || normalizado == StringTable.GetStringSlot2901()
                || normalizado == StringTable.GetStringSlot2902())
                return TipoInsumo.Equipo;
            if (normalizado == StringTable.GetStringSlot2903() || normalizado == StringTable.GetStringSlot2904())
                return TipoInsumo.Subcontrato;
            return TipoInsumo.Material;
        }

/// <summary>
/// JSON shape of the bundled price file, of which only Insumos is read here. The property
/// initialisers give values to fields the JSON omits, but an explicit null in the file still
/// replaces them, which is why the caller checks Insumos for null.
/// </summary>
private sealed class SupplyCatalogFile
        {
            public string Version { get; set; } = StringTable.DecodedString195();
            public string FechaActualizacion { get; set; } = StringTable.DecodedString195();
            public List<SupplyRecord> Insumos { get; set; } = new List<SupplyRecord>();
        }
        /// <summary>
        /// One item in the bundled file. Tipo is free text handed to ParsearTipo, and a missing
        /// PrecioUnitario stays 0 before the price pass.
        /// </summary>
        private sealed class SupplyRecord
        {
            public string Codigo { get; set; } = StringTable.DecodedString195();
            public string Descripcion { get; set; } = StringTable.DecodedString195();
            public string Unidad { get; set; } = StringTable.DecodedString195();
            public string Tipo { get; set; } = StringTable.GetString5284();
            public string Categoria { get; set; } = StringTable.DecodedString195();
            public decimal PrecioUnitario { get; set; }
        }
        /// <summary>
        /// Last-resort seed list, built fresh on every call. Codes are not consecutive, and two
        /// entries take their code and description from the string table. NextCode later continues
        /// above the highest number it can parse under each prefix. The final entry carries a MAT
        /// code with Tipo Subcontrato, so GetSuppliesByType returns it as a subcontract while
        /// NextCode counts it by its prefix.
        /// </summary>
        private List<Insumo> CargarItemsEmbebidos()
        {
            return new List<Insumo>
            {
        // MANO DE OBRA
                new Insumo
                {
                    // These decimal literals are not final prices: when this list is used,
                    // CargarItemsPredeterminados still passes every price through
                    // ApplyPeruFallback before the items reach the catalogue.
                    Codigo = "MO001",
                    Descripcion = "Oficial albañil",
                    Unidad = "HH",
                    PrecioUnitario = 27.80m,
                    Tipo = TipoInsumo.ManoObra,
                    Categoria = "Mano de obra"
                },
                new Insumo
                {
                    Codigo = "MO002",
                    Descripcion = "Ayudante general",
                    Unidad = "HH",
                    PrecioUnitario = 23.46m,
                    Tipo = TipoInsumo.ManoObra,
                    Categoria = "Mano de obra"
                },
                new Insumo
                {
                    Codigo = "MO003",
                    Descripcion = "Pintor",
                    Unidad = "HH",
                    PrecioUnitario = 18.85m,
                    Tipo = TipoInsumo.ManoObra,
                    Categoria = "Mano de obra"
                },
                new Insumo
                {
                    Codigo = "MO004",
                    Descripcion = "Instalador eléctrico",
                    Unidad = "HH",
                    PrecioUnitario = 17.01m,
                    Tipo = TipoInsumo.ManoObra,
                    Categoria = "Mano de obra"
                },
                new Insumo
                {
                    Codigo = "MO005",
                    Descripcion = "Soldador oxiacetilénico",
                    Unidad = "HH",
                    PrecioUnitario = 24.50m,
                    Tipo = TipoInsumo.ManoObra,
                    Categoria = "Mano de obra"
                },
        // MATERIALES BASE Y PROTECCION
                new Insumo
                {
                    Codigo = "MAT063",
                    Descripcion = "Hormigón prefabricado 250 kg/cm²",
                    Unidad = "m³",
                    PrecioUnitario = 75.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Hormigón"
                },
                new Insumo
                {
                    Codigo = "MAT099",
                    Descripcion = "Hormigón prefabricado 210 kg/cm²",
                    Unidad = "m³",
                    PrecioUnitario = 72.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Hormigón"
                },
                new Insumo
                {
                    Codigo = "MAT073",
                    Descripcion = "Material de base granular H-30 y H-5",
                    Unidad = "m³",
                    PrecioUnitario = 55.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Hormigón"
                },
                new Insumo
                {
                    Codigo = "MAT086",
                    Descripcion = "Material de base granular tipo terraplén",
                    Unidad = "m³",
                    PrecioUnitario = 52.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Hormigón"
                },
                new Insumo
                {
                    Codigo = "MAT091",
                    Descripcion = "Arena fina para mortero",
                    Unidad = "m³",
                    PrecioUnitario = 65.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Hormigón"
                },
        // MATERIALES ESTRUCTURALES
                new Insumo
                {
                    Codigo = "MAT065",
                    Descripcion = "Viga rectangular HA 20 x 60",
                    Unidad = "ml",
                    PrecioUnitario = 28.50m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Estructura"
                },
                new Insumo
                {
                    Codigo = "MAT066",
                    Descripcion = "Viga rectangular HA 20 x 70",
                    Unidad = "ml",
                    PrecioUnitario = 32.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Estructura"
                },
        // MATERIALES ACERO
                new Insumo
                {
                    Codigo = "MAT056",
                    Descripcion = "Perno de anclaje M12 x 200 mm",
                    Unidad = "un",
                    PrecioUnitario = 4.20m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Acero"
                },
                new Insumo
                {
                    Codigo = "MAT057",
                    Descripcion = "Perno de anclaje M12 x 300 mm",
                    Unidad = "un",
                    PrecioUnitario = 5.80m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Acero"
                },
                new Insumo
                {
                    Codigo = "MAT060",
                    Descripcion = "Pletina L (acero galvanizado) 30 x 20 x 3/16",
                    Unidad = "m",
                    PrecioUnitario = 5.50m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Acero"
                },
                new Insumo
                {
                    Codigo = "MAT062",
                    Descripcion = "Doble T 300 mm",
                    Unidad = "kg",
                    PrecioUnitario = 95.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Acero"
                },
                new Insumo
                {
                    Codigo = "MAT064",
                    Descripcion = "Platina Bajada DX 1000-40",
                    Unidad = "un",
                    PrecioUnitario = 5.50m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Acero"
                },
        // MATERIALES DE TERMINACIÓN
                new Insumo
                {
                    Codigo = "MAT105",
                    Descripcion = "Porcelanato esmaltado Crystal Ceramic Age Pav. 58.5x58.5 Rect.",
                    Unidad = "m²",
                    PrecioUnitario = 850.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Revestimiento"
                },
                new Insumo
                {
                    Codigo = "MAT110",
                    Descripcion = "Azulejo blanco brillante 20x30-35 cm One 33,3x33,3",
                    Unidad = "m²",
                    PrecioUnitario = 2.80m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Revestimiento"
                },
                new Insumo
                {
                    Codigo = "MAT112",
                    Descripcion = "Porcelanato fujiyama Crystal Ceramic Fujiyama Ceramic Pav. 58.5x58.5 Rect.",
                    Unidad = "m³",
                    PrecioUnitario = 290.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Revestimiento"
                },
                new Insumo
                {
                    Codigo = "MAT114",
                    Descripcion = "Porcelanato roble Crystal Ceramic Paramount Pav. 58.5x58.5 Rect.",
                    Unidad = "m³",
                    PrecioUnitario = 320.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Revestimiento"
                },
                new Insumo
                {
                    Codigo = "MAT113",
                    Descripcion = "Porcelanato esmaltado Cerámicas de Corral Pav. 60x60 cm Rect.",
                    Unidad = "m³",
                    PrecioUnitario = 360.00m,
                    Tipo = TipoInsumo.Material,
                    Categoria = "Revestimiento"
                },
        // EQUIPOS Y MAQUINARIA
                new Insumo
                {
                    Codigo = StringTable.GetCachedString1090(),
                    Descripcion = StringTable.GetStringSlot2947(),
                    Unidad = "hr",
                    PrecioUnitario = 25.00m,
                    Tipo = TipoInsumo.Equipo,
                    Categoria = "Maquinaria"
                },
                new Insumo
                {
                    Codigo = "EQ007",
                    Descripcion = "Maquinaria pesada excavadora",
                    Unidad = "hr",
                    PrecioUnitario = 15.00m,
                    Tipo = TipoInsumo.Equipo,
                    Categoria = "Maquinaria"
                },
                new Insumo
                {
                    Codigo = StringTable.GetStringSlot2950(),
                    Descripcion = StringTable.GetStringSlot2951(),
                    Unidad = "hr",
                    PrecioUnitario = 180.00m,
                    Tipo = TipoInsumo.Equipo,
                    Categoria = StringTable.GetStringSlot2952()
                },
                new Insumo
                {
                    Codigo = "EQ006",
                    Descripcion = "Tubo conduit corrugado Ø 20 mm Azul D&S",
                    Unidad = "m",
                    PrecioUnitario = 3.00m,
                    Tipo = TipoInsumo.Equipo,
                    Categoria = "Tuberias"
                },
                new Insumo
                {
                    Codigo = "EQ008",
                    Descripcion = "Maquinaria auxiliar mezcladora de hormigón",
                    Unidad = "hr",
                    PrecioUnitario = 8.00m,
                    Tipo = TipoInsumo.Equipo,
                    Categoria = "Maquinaria"
                },
                new Insumo
                {
                    Codigo = "MAT116",
                    Descripcion = "Moldaje de madera para vigas y columnas",
                    Unidad = "m³",
                    PrecioUnitario = 45.00m,
                    Tipo = TipoInsumo.Subcontrato,
                    Categoria = "Moldaje"
                }
            };
        }
    }
}
