/*
 * Holds the inputs and results of wind load assignment. WindParams carries the basic speed, the
 * windward and leeward coefficients and the plan widths, and combines the coefficients into CTotal
 * as the sum of their absolute values. With the defaults that gives 0.8 + 0.6 = 1.4, so a negative
 * leeward coefficient still adds to the total. WindStory keeps each storey's height, speed,
 * pressure, forces and per-node values. WindResult gathers the totals, the storeys and the
 * warnings. None of these types performs a calculation other than CTotal.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>Parámetros de la asignación de viento (Art. 28 / Art. 25 E.020).
    /// Valores por omisión: V = 85 km/h, C = 0.8/0.6.</summary>
    public sealed class WindParams
    {
        /// <summary>Velocidad básica V10 (km/h) — Art. 28.b.</summary>
        public double V10 { get; set; } = 85;

        /// <summary>Coeficiente de arrastre a barlovento — Art. 25 y Tabla 23.</summary>
        public double CBarlovento { get; set; } = 0.8;

        /// <summary>Coeficiente de arrastre a sotavento — Art. 25 y Tabla 23.</summary>
        public double CSotavento { get; set; } = 0.6;

        /// <summary>Ancho en planta en X (m).</summary>
        public double AnchoXm { get; set; }

        /// <summary>Ancho en planta en Y (m).</summary>
        public double AnchoYm { get; set; }

        /// <summary>C total del prisma (|c₁| + |c₂|).</summary>
        public double CTotal => Math.Abs(CBarlovento) + Math.Abs(CSotavento);
    }

    /// <summary>Viento aplicado a un piso.</summary>
    public sealed class WindStory
    {
        /// <summary>
        /// Worked with the documented formulas: V10 = 85 km/h at h = 10 m gives V_h = 85. With C =
        /// 1.4, p_h = 0.005·1.4·85² ≈ 50.6 kN/m².
        /// </summary>
        public int Index { get; set; }
        /// <summary>Cota del piso (mm).</summary>
        public double Zmm { get; set; }
        /// <summary>Altura del piso sobre la base (m).</summary>
        public double AlturaM { get; set; }
        /// <summary>Altura tributaria del piso (m).</summary>
        public double AlturaTributariaM { get; set; }
        /// <summary>V_h = V10·(h/10)^(1/7) (km/h). Art. 28.d.</summary>
        public double VhKmh { get; set; }
        /// <summary>p_h = 0.005·C·V_h² (kN/m²). Art. 28.d.</summary>
        public double PhKNm2 { get; set; }
        /// <summary>Fuerza horizontal en X sobre el piso (kN).</summary>
        public double FuerzaXkN { get; set; }
        /// <summary>Fuerza horizontal en Y sobre el piso (kN).</summary>
        public double FuerzaYkN { get; set; }
        /// <summary>Valor por nodo (kN), indexado por Id de nodo.</summary>
        public Dictionary<int, double> PesoPorNodo { get; } = new();
    }

    /// <summary>Resultado de la asignación de viento al modelo.</summary>
    public sealed class WindResult
    {
        /// <summary>
        /// The speed, total coefficient and plan widths are stored here alongside the totals, so a
        /// result can be reported without its WindParams.
        /// </summary>
        public double V10 { get; set; }
        public double CTotal { get; set; }
        public double AnchoXm { get; set; }
        public double AnchoYm { get; set; }
        /// <summary>Fuerza total acumulada sobre los nodos en X (kN).</summary>
        public double VxTotalkN { get; set; }
        /// <summary>Fuerza total acumulada sobre los nodos en Y (kN).</summary>
        public double VyTotalkN { get; set; }
        /// <summary>
        /// One WindStory per storey that received wind; the list reference is fixed and starts
        /// empty.
        /// </summary>
        public List<WindStory> Stories { get; } = new();
        /// <summary>
        /// Starts empty and cannot be replaced; messages are added to the existing list.
        /// </summary>
        public List<string> Warnings { get; } = new();
        /// <summary>
        /// Defaults to an empty string rather than null, so it can be displayed without a null
        /// check.
        /// </summary>
        public string Summary { get; set; } = "";
    }
}
