/*
 * Input records for column placement: host levels and structural footings already read from Revit,
 * with ids held as Int64 ElementId values. A footing keeps its plan outline, centre, long-axis
 * direction, dimensions, top elevation and its original type's size parameters. A local frame
 * aligned to the long axis turns world plan points into footing coordinates and back.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;



namespace RalnoVan.Helpers.ColumnPlacer
{
    #region Datos de entrada

    /// <summary>Nivel host existente, ordenado inferior a superior.</summary>
    public sealed class LevelInfo
    {
        /// <summary>
        /// Valor Int64 canónico del ElementId.
        /// </summary>
        public long IdValue { get; set; }
        public string Name { get; set; } = string.Empty;
        public double ElevationFt { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>Zapata estructural ya leída de Revit.</summary>
    public sealed class FootingData
    {
        /// <summary>
        /// Valor Int64 canónico de ElementId.
        /// </summary>
        public long IdValue { get; set; }
        public string FamilyName { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public string LevelName { get; set; } = string.Empty;
        /// <summary>Huella en planta, en pies.</summary>
        public Poly2 Outline { get; set; } = null!;
        public Pt2 Center { get; set; }
        /// <summary>Dirección del lado largo,
        /// normalizada.</summary>
        public Pt2 DirLong { get; set; } = new Pt2(1, 0);
        public double LengthFt { get; set; }
        public double WidthFt { get; set; }
        public double TopElevationFt { get; set; }
        /// <summary>
        /// Id canónico del tipo y parámetros de tamaño de la zapata original.
        /// </summary>
        public long TypeSymbolIdValue { get; set; }
        public IReadOnlyList<ColumnSizeParameter> SizeParameters { get; set; } = Array.Empty<ColumnSizeParameter>();
        /// <summary>True si la huella es rectangular.</summary>
        public bool IsRectangular { get; set; }
        /// <summary>La base de la columna arranca al nivel de la parte superior de la
        /// zapata.</summary>
        public double ColumnBaseElevationFt => TopElevationFt;
        /// <summary>
        /// Turning the long axis 90° counter-clockwise gives a right-handed local frame in which X
        /// runs along the long side and Y along the short side.
        /// </summary>
        public Pt2 DirShort => DirLong.PerpCcw();

        public Pt2 ToLocal(Pt2 world)
        {
            Pt2 d = world - Center;
            // Example: with Center (10,5) and DirLong (0,1), DirShort is (-1,0); world (10,7)
            // gives d = (0,2) and local (2,0). ToWorld of (2,0) returns (10,7), and the two are
            // inverses while DirLong stays a unit vector.
            return new Pt2(d.Dot(DirLong), d.Dot(DirShort));
        }
        public Pt2 ToWorld(Pt2 local) => Center + DirLong * local.X + DirShort * local.Y;
        public override string ToString() => $"[{IdValue}] {FamilyName} : {TypeName}";
    }

    #endregion
}
