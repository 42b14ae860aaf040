/*
 * Holds a resolved contract: country and currency data, project data, settings, and the budget
 * lines. Each line rounds its own subtotal to two decimals. The contract total sums those rounded
 * subtotals and rounds again, so the total matches the sum of the displayed lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Contratos
{
    /// <summary>Una línea del presupuesto del contrato, ya resuelta y nominada.</summary>
    public sealed class LineaContrato
    {
        public string Key { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Nivel { get; set; } = ""; // "" = partida de obra completa
        public double CantidadMetrica { get; set; }
        public string Unidad { get; set; } = "";
        public double PrecioUnitario { get; set; }
        /// <summary>
        /// Stored alongside the price; nothing here reads it.
        /// </summary>
        public bool PrecioManual { get; set; }
        /// <summary>
        /// For 12.5 × 3.333 = 41.6625, Subtotal is 41.66. Math.Round without a mode rounds exact
        /// midpoints to the even digit.
        /// </summary>
        public double Subtotal => Math.Round(CantidadMetrica * PrecioUnitario, 2);
    }

    /// <summary>Configuración guardada antes de generar.</summary>
    public sealed class ContratoConfig
    {
        /// <summary>
        /// Defaults to per-level scope until the user picks another mode.
        /// </summary>
        public ContratoScopeMode Modo { get; set; } = ContratoScopeMode.PorNivel;

        /// <summary>Niveles marcados (vacío = todos, según el modo elegido).</summary>
        public List<string> NivelesSeleccionados { get; set; } = new List<string>();

        /// <summary>Claves de partida elegidas en el modo Personalizado.</summary>
        public List<string> PartidasSeleccionadas { get; set; } = new List<string>();

        /// <summary>
        /// Defaults to Spanish.
        /// </summary>
        public string LanguageCode { get; set; } = "es";

        /// <summary>
        /// No initializer, so it starts as null.
        /// </summary>
        private string outputPath;
        public string OutputPath { get => outputPath; set => outputPath = value; }

        // Condiciones comerciales del formato completo.
        public double AdelantoPct { get; set; } = 50;
        /// <summary>
        /// Defaults for the commercial terms are an advance of 50, eight weeks, and all three
        /// optional clauses included.
        /// </summary>
        public int PlazoSemanas { get; set; } = 8;
        public bool IncluirGarantia { get; set; } = true;
        public bool IncluirResolucion { get; set; } = true;
        public bool IncluirControversias { get; set; } = true;
    }

    /// <summary>
    /// Una única fuente de verdad del contrato resuelto: país, moneda, datos de la obra,
    /// configuración y líneas del presupuesto.
    /// </summary>
    public sealed class ContratoResolved
    {
        /// <summary>
        /// These defaults describe Peru (PEN, "S/", es-PE) until a caller overwrites them.
        /// </summary>
        public string CountryCode { get; set; } = "PE";
        public string CountryName { get; set; } = "Perú";
        public string CurrencyCode { get; set; } = "PEN";
        public string CurrencySymbol { get; set; } = "S/";
        public string CultureName { get; set; } = "es-PE";

        public ContratoProjectData Datos { get; set; } = new ContratoProjectData();
        public ContratoConfig Config { get; set; } = new ContratoConfig();
        public List<LineaContrato> Lineas { get; set; } = new List<LineaContrato>();

        public string ArchivoModelo { get; set; } = "";
        public DateTime FechaExtraccion { get; set; } = DateTime.Now;

        /// <summary>
        /// With no lines, Total is 0. The outer rounding removes floating-point residue left by
        /// summing already-rounded doubles.
        /// </summary>
        public double Total => Math.Round(Lineas.Sum(l => l.Subtotal), 2);
    }
}
