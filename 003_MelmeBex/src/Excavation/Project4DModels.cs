/*
 * Prices schedule activities from per-phase reference prices and looks up supply prices in a
 * catalog, alongside plain holders for budget, crew, unit-price and work-item data. ApplyCosts is
 * the main path: it takes each non-summary activity's phase from the text before the dash in its
 * name, resolves the phase's price through GetPhasePrice and PriceSource, and multiplies it by the
 * summed quantity of the linked elements. Summary activities and the project budget are then
 * rolled up from those priced activities. SupplyPriceLookup loads the supply catalog once when
 * constructed, then maps a supply code through CodigoInsumo to a catalog entry and returns its
 * unit price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Budgeting;
using ContractDocuments;
using MelmeBex.Models.Planning4D;
namespace Excavation;
/// <summary>
/// Nothing in this file fills these values. Numbers start at zero, Currency starts as a StringTable
/// value and CostByCategory starts as an empty dictionary rather than null.
/// </summary>
public class BudgetSummary {
    public string Currency {
        get; set;
    } = StringTable.GetCachedString1052();
    public double TotalBudget {
        get; set;
    }
    public double TotalActualCost {
        get; set;
    }
    public double TotalPlannedCost {
        get; set;
    }
    public double CostVariance {
        get; set;
    }
    public double EarnedValue {
        get; set;
    }
    public double PlannedValue {
        get; set;
    }
    public double CPI {
        get; set;
    }
    public double SPI {
        get; set;
    }
    public double EstimateAtCompletion {
        get; set;
    }
    public double EstimateToComplete {
        get; set;
    }
    public double OverallPlannedProgress {
        get; set;
    }
    public double OverallActualProgress {
        get; set;
    }
    public int DelayedActivities {
        get; set;
    }
    public int OnTimeActivities {
        get; set;
    }
    public int NotStartedActivities {
        get; set;
    }
    public int CompletedActivities {
        get; set;
    }
    public Dictionary<string, double> CostByCategory {
        get; set;
    } = new();
}
/// <summary>
/// Codigo is handed to PriceSource.ResolvePrice together with ReferenciaPeru. Whatever price it
/// settles on, Codigo also starts the source label.
/// </summary>
public sealed class ReferencePrice {
    public string Codigo {
        get; set;
    } = StringTable.DecodedString195();
    public string Unidad {
        get; set;
    } = StringTable.DecodedString195();
    public decimal ReferenciaPeru {
        get; set;
    }
}
public static class CostCalculator {
    public static string Procedencia => PriceSource.ProcedenciaPrecios;
    /// <summary>
    /// A null phase is replaced by a StringTable default before the case-insensitive lookup. An
    /// unknown phase gives price 0 with a StringTable label instead of throwing. Otherwise the
    /// decimal from ResolvePrice is cast to double, and the label joins the reference code, a
    /// separator and the source that ResolvePrice reported.
    /// </summary>
    public static (double, string) GetPhasePrice(string fase) {
        if (!PorFase.TryGetValue(fase ?? StringTable.DecodedString195(), out var referencia)) return (0d, StringTable.GetCachedString1053());
        var (precio, fuente) = PriceSource.ResolvePrice(referencia.Codigo, referencia.ReferenciaPeru);
        return ((double)precio, referencia.Codigo + StringTable.GetString442() + fuente);
    }
    /// <summary>
    /// The two loops must run in this order, because summaries add up the TotalCost values that the
    /// first loop has just set. A null project or null activity list returns without changing
    /// anything.
    /// </summary>
    public static void ApplyCosts(Project4D proyecto) {
        if (proyecto?.Activities == null) return;
        foreach (var actividad in proyecto.Activities.Where(x => x.Type != ActivityType.Summary)) {
            var fase = GetActivityName(actividad);
            var (precio, fuente) = GetPhasePrice(fase);
            // An activity with no linked elements gets quantity 0. For example, linked quantities
            // 1.25 and 2 give 3.25, and at a phase price of 45 the total cost is 146.25.
            actividad.Quantity = Math.Round(actividad.LinkedElements?.Sum(x => x.Quantity) ?? 0d, 3);
            actividad.UnitCost = precio;
            actividad.PriceSource = fuente;
            actividad.TotalCost = Math.Round(precio * actividad.Quantity, 2);
        }
        // A summary adds up only its direct children, meaning activities whose ParentId equals its
        // Id. Its own quantity is reset to 0 because the units of mixed children don't add up.
        // Summaries run from last to first, so a nested summary is rolled up before its parent.
        foreach (var resumen in proyecto.Activities.Where(x => x.Type == ActivityType.Summary).Reverse()) {
            var hijos = proyecto.Activities.Where(x => x.ParentId == resumen.Id).ToList();
            resumen.Quantity = 0d;
            resumen.TotalCost = Math.Round(hijos.Sum(x => x.TotalCost), 2);
        }
        // Summaries are left out of the budget so that their rolled-up costs aren't counted a
        // second time.
        proyecto.TotalBudget = Math.Round(proyecto.Activities.Where(x => x.Type != ActivityType.Summary).Sum(x => x.TotalCost), 2);
    }
    /// <summary>
    /// The phase is the trimmed text before the first em dash, so "Foo — Bar" gives "Foo". A dash
    /// at index 0 or no dash at all keeps the whole trimmed name. A null activity or null name
    /// becomes a StringTable default.
    /// </summary>
    public static string GetActivityName(Activity4D actividad) {
        var nombre = actividad?.Name ?? StringTable.DecodedString195();
        var indice = nombre.IndexOf('—');
        return indice > 0 ? nombre.Substring(0, indice).Trim() : nombre.Trim();
    }
    /// <summary>
    /// Keys are matched case-insensitively. The indexer initializer overwrites an entry when keys
    /// repeat instead of throwing, and separate phases may share the same code and price.
    /// </summary>
    private static readonly Dictionary<string, ReferencePrice> PorFase = new(StringComparer.OrdinalIgnoreCase) {
        [StringTable.GetCachedString852()] = new ReferencePrice { Codigo = StringTable.GetCachedString1054(), Unidad = StringTable.GetCachedString834(), ReferenciaPeru = 2.50m },
        [StringTable.GetCachedString853()] = new ReferencePrice { Codigo = StringTable.GetCachedString1055(), Unidad = StringTable.GetCachedString836(), ReferenciaPeru = 45.00m },
        [StringTable.GetCachedString845()] = new ReferencePrice { Codigo = StringTable.GetCachedString1056(), Unidad = StringTable.GetCachedString834(), ReferenciaPeru = 32.00m },
        [StringTable.GetCachedString846()] = new ReferencePrice { Codigo = StringTable.GetCachedString1057(), Unidad = StringTable.GetCachedString834(), ReferenciaPeru = 42.00m },
        [StringTable.GetCachedString833()] = new ReferencePrice { Codigo = StringTable.GetCachedString1058(), Unidad = StringTable.GetCachedString834(), ReferenciaPeru = 3.50m },
        [StringTable.GetCachedString847()] = new ReferencePrice { Codigo = StringTable.GetCachedString1059(), Unidad = StringTable.GetCachedString836(), ReferenciaPeru = 340m },
        [StringTable.GetCachedString848()] = new ReferencePrice { Codigo = StringTable.GetCachedString1060(), Unidad = StringTable.GetCachedString836(), ReferenciaPeru = 365m },
        [StringTable.GetCachedString850()] = new ReferencePrice { Codigo = StringTable.GetCachedString1061(), Unidad = StringTable.GetCachedString836(), ReferenciaPeru = 380m },
        [StringTable.GetCachedString849()] = new ReferencePrice { Codigo = StringTable.GetCachedString1062(), Unidad = StringTable.GetCachedString836(), ReferenciaPeru = 375m },
        [StringTable.GetCachedString837()] = new ReferencePrice { Codigo = StringTable.GetCachedString1061(), Unidad = StringTable.GetCachedString836(), ReferenciaPeru = 380m },
        [StringTable.GetCachedString867()] = new ReferencePrice { Codigo = StringTable.GetCachedString1063(), Unidad = StringTable.GetCachedString836(), ReferenciaPeru = 360m },
        [StringTable.GetCachedString841()] = new ReferencePrice { Codigo = StringTable.GetCachedString1064(), Unidad = StringTable.GetCachedString836(), ReferenciaPeru = 420m },
        [StringTable.GetCachedString839()] = new ReferencePrice { Codigo = StringTable.GetCachedString1065(), Unidad = StringTable.GetCachedString834(), ReferenciaPeru = 85m },
        [StringTable.GetCachedString842()] = new ReferencePrice { Codigo = StringTable.GetCachedString1066(), Unidad = StringTable.GetCachedString834(), ReferenciaPeru = 120m },
        [StringTable.GetCachedString843()] = new ReferencePrice { Codigo = StringTable.GetCachedString1067(), Unidad = StringTable.GetCachedString844(), ReferenciaPeru = 4.50m }
    };
    /// <summary>
    /// Translates the codes given to GetSupplyPrice into catalog codes. A code missing from this
    /// map never reaches the catalog.
    /// </summary>
    private static readonly Dictionary<string, string> CodigoInsumo = new(StringComparer.OrdinalIgnoreCase) {
        [StringTable.GetCachedString1068()] = StringTable.GetCachedString1069(),
        [StringTable.GetCachedString1070()] = StringTable.GetCachedString1071(),
        [StringTable.GetCachedString1072()] = StringTable.GetCachedString1073(),
        [StringTable.GetCachedString1074()] = StringTable.GetCachedString1075(),
        [StringTable.GetCachedString1076()] = StringTable.GetCachedString1077(),
        [StringTable.GetCachedString1078()] = StringTable.GetCachedString1079(),
        [StringTable.GetCachedString1080()] = StringTable.GetCachedString1081(),
        [StringTable.GetCachedString1082()] = StringTable.GetCachedString1083(),
        [StringTable.GetCachedString1084()] = StringTable.GetCachedString1085(),
        [StringTable.GetCachedString1086()] = StringTable.GetCachedString1087(),
        [StringTable.DecodedString258()] = StringTable.GetCachedString1088(),
        [StringTable.GetCachedString1089()] = StringTable.GetCachedString1090(),
        [StringTable.GetCachedString1091()] = StringTable.GetCachedString1092(),
        [StringTable.GetCachedString1093()] = StringTable.GetCachedString1094()
    };
    /// <summary>
    /// Catalog units listed here have their price divided by the piece count. For example, a
    /// catalog price of 500 with 1000 pieces gives 0.5.
    /// </summary>
    private static readonly Dictionary<string, double> PiezasPorUnidadCatalogo = new(StringComparer.OrdinalIgnoreCase) {
        [StringTable.GetCachedString1095()] = 1000d
    };
    public sealed class SupplyPriceLookup {
        private readonly Dictionary<string, MelmeBex.Models.Costos.Insumo> _porCodigo;
        /// <summary>
        /// This value is captured once at construction, whereas the static
        /// CostCalculator.Procedencia reads PriceSource again on every access.
        /// </summary>
        public string Procedencia {
            get;
        }
        /// <summary>
        /// Entries with blank codes are skipped, and a later entry with the same code replaces the
        /// earlier one. If loading the catalog throws, the error is logged and the lookup keeps
        /// whatever it had loaded, so missing codes then price at 0.
        /// </summary>
        public SupplyPriceLookup() {
            Procedencia = PriceSource.ProcedenciaPrecios;
            _porCodigo = new Dictionary<string, MelmeBex.Models.Costos.Insumo>(StringComparer.OrdinalIgnoreCase);
            try {
                foreach (var insumo in new SupplyCatalog().CloneSupplies())
                    if (!string.IsNullOrWhiteSpace(insumo.Codigo)) _porCodigo[insumo.Codigo] = insumo;
            } catch (Exception ex) {
                Diagnostics2.ErrorLogger.Log(StringTable.GetString815(), StringTable.CachedText8002(), StringTable.CachedText8003() + ex.Message, ex);
            }
        }
        /// <summary>
        /// Any miss, whether in the code map or in the loaded catalog, returns 0 with a StringTable
        /// default instead of throwing. The unit returned is always the catalog entry's unit,
        /// including when the price has been divided per piece.
        /// </summary>
        public (double, string) GetSupplyPrice(string codigo) {
            if (!CodigoInsumo.TryGetValue(codigo ?? StringTable.DecodedString195(), out var codigoCatalogo)) return (0d, StringTable.DecodedString195());
            if (!_porCodigo.TryGetValue(codigoCatalogo, out var insumo)) return (0d, StringTable.DecodedString195());
            double precio = (double)insumo.PrecioUnitario;
            if (PiezasPorUnidadCatalogo.TryGetValue(insumo.Unidad ?? StringTable.DecodedString195(), out var piezas) && piezas > 0d) precio /= piezas;
            return (precio, insumo.Unidad ?? StringTable.DecodedString195());
        }
    }
}
public sealed class CrewComposition {
    public double Operarios {
        get; set;
    }
    public double Oficiales {
        get; set;
    }
    public double Peones {
        get; set;
    }
    public double Capataz {
        get; set;
    }
    /// <summary>
    /// Total adds up the four headcounts. They are doubles, so partial crew members count too.
    /// </summary>
    public double Total => Operarios + Oficiales + Peones + Capataz;
}
public sealed class UnitPriceItem {
    public string Nombre {
        get; set;
    } = StringTable.DecodedString195();
    public string Unidad {
        get; set;
    } = StringTable.DecodedString195();
    public double PorUnidad {
        get; set;
    }
}
public sealed class WorkItem {
    public string Fase {
        get; set;
    } = StringTable.DecodedString195();
    public string Unidad {
        get; set;
    } = StringTable.DecodedString195();
    public double Cantidad {
        get; set;
    }
    public int Dias {
        get; set;
    }
    /// <summary>
    /// The crew, materials and equipment start as empty instances, not null, so they can be used
    /// right away without null checks.
    /// </summary>
    public CrewComposition Cuadrilla {
        get; set;
    } = new();
    public List<(string, string, double)> Materiales {
        get; set;
    } = new();
    public List<(string, double)> Equipos {
        get; set;
    } = new();
}
