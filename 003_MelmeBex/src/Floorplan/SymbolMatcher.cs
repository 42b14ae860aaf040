/*
 * Finds a loaded furniture type that can stand in for a FurnitureItem. Candidates must share its
 * category, be one-level-based, lack a fixed family-name prefix, carry one of the shape's name
 * keys and none of the excluded words. MedirBoundingBox measures each survivor; footprints outside
 * a size window are rejected and the closest one is kept. The result pairs the symbol with its
 * bounding-box centre, which FurniturePlacer uses to offset the insertion point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Syneno.Motor;
using App.Resources;
using Diagnostics2;

namespace Floorplan
{
    /// <summary>
    /// Busca, entre las familias de un solo nivel cargadas, el mobiliario de plantilla:
    /// el nombre de la familia y el tamaño de su bounding box son los criterios, y gana la
    /// cuya huella más se parece al modelo.
    /// </summary>
    public static class SymbolMatcher
    {
        /// <summary>
        /// Feet to metres, so measured sides compare with the model's metric Ancho and Fondo.
        /// </summary>
        private const double M = 0.3048;

        /// <summary>Pistas de nombre de familia por forma.</summary>
        private static readonly Dictionary<Forma, string[]> Claves = new Dictionary<Forma, string[]>
        {
            [Forma.Cama] = new[] { StringTable.LookupString6603(), StringTable.LookupString6604() },
            [Forma.Velador] = new[] { StringTable.LookupString6605(), StringTable.LookupString6606(), StringTable.LookupString6607(), StringTable.LookupString6608(), StringTable.LookupString6609() },
            [Forma.Ropero] = new[] { StringTable.LookupString6610(), StringTable.LookupString6611(), StringTable.LookupString6612(), StringTable.LookupString6613(), StringTable.LookupString6614() },
            [Forma.Comoda] = new[] { StringTable.LookupString6615(), StringTable.LookupString6616(), StringTable.LookupString6617() },
            [Forma.Escritorio] = new[] { StringTable.LookupString6618(), StringTable.LookupString6619() },
            [Forma.SillaOficina] = new[] { StringTable.LookupString6620(), StringTable.LookupString6621(), StringTable.LookupString6622(), StringTable.LookupString6623(), StringTable.LookupString6624(), StringTable.LookupString6625() },
            [Forma.Sillon] = new[] { StringTable.LookupString6626(), StringTable.LookupString6627(), StringTable.LookupString6628() },
            [Forma.Sofa] = new[] { StringTable.LookupString6629(), StringTable.LookupString6630() },
            [Forma.MesaCentro] = new[] { StringTable.LookupString6631(), StringTable.LookupString6632() },
            [Forma.MesaLateral] = new[] { StringTable.LookupString6633(), StringTable.LookupString6634(), StringTable.LookupString6635() },
            [Forma.MuebleTv] = new[] { StringTable.LookupString6636(), StringTable.LookupString6637(), StringTable.LookupString6638(), StringTable.LookupString6639(), StringTable.LookupString6640() },
            [Forma.Estante] = new[] { StringTable.LookupString6641(), StringTable.LookupString6642(), StringTable.LookupString6643(), StringTable.LookupString6644() },
            [Forma.Planta] = new[] { StringTable.LookupString6645(), StringTable.LookupString6646(), StringTable.LookupString6647() },
            [Forma.MesaComedor] = new[] { StringTable.LookupString6648(), StringTable.LookupString6649(), StringTable.LookupString6650() },
            [Forma.Silla] = new[] { StringTable.LookupString6651(), StringTable.LookupString6652(), StringTable.LookupString6653() },
            [Forma.Aparador] = new[] { StringTable.LookupString6654(), StringTable.LookupString6655(), StringTable.LookupString6656(), StringTable.LookupString6657() },
            [Forma.Refrigerador] = new[] { StringTable.LookupString6658(), StringTable.LookupString6659(), StringTable.LookupString6660(), StringTable.LookupString6661() },
            [Forma.Inodoro] = new[] { StringTable.LookupString6662(), StringTable.LookupString6663(), StringTable.LookupString6664() },
            [Forma.Lavatorio] = new[] { StringTable.LookupString6665(), StringTable.LookupString6666(), StringTable.LookupString6667(), StringTable.LookupString6668(), StringTable.LookupString6669() },
            [Forma.Ducha] = new[] { StringTable.LookupString6670(), StringTable.LookupString6671() },
            [Forma.Tina] = new[] { StringTable.LookupString6672(), StringTable.LookupString6673(), StringTable.LookupString6674() },
            [Forma.Lavadora] = new[] { StringTable.LookupString6675(), StringTable.LookupString6676(), StringTable.LookupString6677() },
        };

        /// <summary>
        /// Words that veto a candidate even when a shape key matches; they are tested as whole
        /// delimited words, like the keys.
        /// </summary>
        private static readonly string[] Excluir =
        {
            StringTable.LookupString6678(), StringTable.LookupString6679(), StringTable.LookupString6680(), StringTable.GetString1322(), StringTable.LookupString6681(), StringTable.LookupString6682(), StringTable.LookupString6683(),
        };

        /// <summary>El símbolo de la plantilla ya casado con el modelo.</summary>
        public static (FamilySymbol Tipo, XYZ Dimensiones)? FindSymbol(Document doc, FurnitureItem modelo)
        {
            // Shapes without keys never match, so their models always go to the family builder.
            if (!Claves.TryGetValue(modelo.Forma, out var claves)) return null;
            var idCategoria = new ElementId(FurnitureFamilyBuilder.ParseBuiltInCategory(modelo.Categoria));
            (FamilySymbol Tipo, XYZ Dimensiones, double Error)? mejor = null;
            foreach (FamilySymbol sym in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
            {
                // Category is checked first, so the costly geometry step only runs on likely
                // candidates.
                if (sym.Category == null || sym.Category.Id != idCategoria) continue;
                // Family names starting with this prefix are never candidates.
                if (sym.FamilyName.StartsWith(StringTable.LookupString6594(), StringComparison.Ordinal)) continue;
                if (sym.Family.FamilyPlacementType != FamilyPlacementType.OneLevelBased) continue;
                // Family and type names are normalised together and wrapped in the separator at
                // both ends, so a key matches only as a whole separator-bounded word, even at the
                // start or end of the name.
                string texto = StringTable.DecodedString199() + RoomClassifier.NormalizeText(sym.FamilyName + StringTable.DecodedString199() + sym.Name) + StringTable.DecodedString199();
                if (!claves.Any(k => texto.Contains(StringTable.DecodedString199() + k + StringTable.DecodedString199()))) continue;
                if (Excluir.Any(k => texto.Contains(StringTable.DecodedString199() + k + StringTable.DecodedString199()))) continue;
                // Measuring may activate the symbol in a separate transaction, so no other
                // transaction may be open here.
                var medido = MedirBoundingBox(doc, sym);
                if (medido is null) continue;
                (double Ancho, double Fondo, XYZ Centro) = medido.Value;
                // Huella acotada respecto al modelo
                if (Ancho > modelo.Ancho + 0.03 || Fondo > modelo.Fondo + 0.03) continue;
                // Each side may exceed the model by at most 0.03 and must reach 75% of it; for a
                // 1.40 × 2.00 model, widths from 1.05 to 1.43 and depths from 1.50 to 2.03 pass.
                if (Ancho < modelo.Ancho * 0.75 || Fondo < modelo.Fondo * 0.75) continue;
                // Error is the sum of both side differences; only a strictly smaller error
                // replaces the best, so on a tie the symbol collected first is kept.
                double error = Math.Abs(Ancho - modelo.Ancho) + Math.Abs(Fondo - modelo.Fondo);
                if (mejor is null || error < mejor.Value.Error) mejor = (sym, Centro, error);
            }
            // The Dimensiones slot carries the box centre in feet, not a size.
            return mejor is null ? ((FamilySymbol, XYZ)?)null : (mejor.Value.Tipo, mejor.Value.Dimensiones);
        }

        /// <summary>
        /// Ancho y fondo en metros de la caja del tipo. Las familias casi nunca vienen
        /// centradas en el origen: el resultado lleva además el centro de la caja, para
        /// que el tipo se coloque de forma que tras el giro caiga sobre la pieza.
        /// </summary>
        private static (double Ancho, double Fondo, XYZ Centro)? MedirBoundingBox(Document doc, FamilySymbol sym)
        {
            try
            {
                // An inactive symbol may have no geometry, so it is activated and the document
                // regenerated first; that committed transaction stays in the model even if the
                // symbol is then rejected.
                if (!sym.IsActive)
                {
                    using (var tx = new Transaction(doc, StringTable.LookupString6601()))
                    { tx.Start(); sym.Activate(); doc.Regenerate(); tx.Commit(); }
                }
                // Coarse detail is enough for a box; a symbol without geometry yields null.
                var bb = sym.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Coarse })?.GetBoundingBox();
                // Boxes with no extent in x or y are rejected, so a flat or empty family is never
                // chosen.
                if (bb is null || bb.Max.X <= bb.Min.X || bb.Max.Y <= bb.Min.Y) return null;
                // The centre stays in feet with z set to zero, because the placer subtracts it
                // from a point in feet and sets height separately.
                var centro = new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, 0);
                return ((bb.Max.X - bb.Min.X) * M, (bb.Max.Y - bb.Min.Y) * M, centro);
            }
            catch (Exception ex)
            {
                // Any failure, activation included, is logged and the symbol is skipped instead of
                // ending the search.
                ErrorLogger.LogException(StringTable.LookupString6596(), StringTable.LookupString6602(), ex);
                return null;
            }
        }
    }
}
