/*
 * Carries a wall pattern preview onto the real wall. BuildPatternOnWall buckets the preview cells
 * by depth through WallPatternBuilder2.BuildExtrusionGroups, extrudes each cell outline along the
 * face normal and stores the solids in DirectShapes tagged with an application id and the wall's
 * id, the same way WallFinBuilder tags fins, so RemoveWallPatternFamily and HasWallPatternFamily
 * find them again. Voids would need cutting the wall, which a DirectShape cannot do: that mode
 * answers NoCut.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.PatronMuro;
using Diagnostics2;

namespace ViewTemplateDefaults
{
    /// <summary>Lleva el patrón calculado en memoria a la cara real del muro.</summary>
    public static class WallPatternBuilder
    {
        public const string AppId = "CJ_PatronMuro";
        /// <summary>
        /// Revit stores lengths in feet while the config and preview work in metres, so every depth
        /// and offset is multiplied by this factor; for example, 0.02 m becomes about 0.0656 ft.
        /// </summary>
        private const double PiesPorMetro = 3.280839895013123;

        public static ExtrusionResult BuildPatternOnWall(UIApplication uiApp, Wall wall, PatronMuroConfig config, WallFace cara, PatronMuroPreview preview, ElementId materialId)
        {
            var res = new ExtrusionResult();
            // A null argument or an empty preview both answer NoCells, and this is checked before
            // the mode, so the document is never touched.
            if (wall is null || config is null || cara is null || preview is null || preview.Celdas.Count == 0)
            {
                res.Mensaje = "NoCells";
                return res;
            }
            // The Vacios mode stops here with NoCut, before any geometry is built or any
            // transaction is opened.
            if (config.Modo == ModoPatron.Vacios)
            {
                res.Mensaje = "NoCut";
                return res;
            }

            Document doc = wall.Document;
            res.Celdas = preview.Celdas.Count;
            var solidos = new List<GeometryObject>();
            // Each group spans a depth range from InicioM to FinM in metres measured into the
            // face, and carries one or more closed UV outlines.
            foreach (GrupoExtrusion grupo in WallPatternBuilder2.BuildExtrusionGroups(config, preview, cara.EspesorM, true))
            {
                // For example, InicioM 0.01 and FinM 0.03 give (0.03 - 0.01) × 3.2808 ≈ 0.0656 ft
                // of extrusion.
                double profundidad = (grupo.FinM - grupo.InicioM) * PiesPorMetro;
                foreach (IReadOnlyList<PuntoUV> lazo in grupo.Lazos)
                {
                    try
                    {
                        // Each UV point is placed on the face at the group's starting depth,
                        // converted to feet, so the extrusion begins at InicioM rather than at the
                        // face itself.
                        var puntos = lazo.Select(p => cara.PointAt(p.U, p.V, grupo.InicioM * PiesPorMetro)).ToList();
                        var curvas = new CurveLoop();
                        for (int i = 0; i < puntos.Count; i++)
                            curvas.Append(Line.CreateBound(puntos[i], puntos[(i + 1) % puntos.Count]));
                        // The extrusion direction is taken from the normal at the outline's first
                        // U only.
                        XYZ normal = cara.NormalAt(lazo[0].U);
                        // When a material id is given, it is set on the solid; otherwise the solid
                        // is created with no material options.
                        Solid solido = materialId != null
                            ? GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { curvas }, normal, profundidad, new SolidOptions(materialId, ElementId.InvalidElementId))
                            : GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { curvas }, normal, profundidad);
                        solidos.Add(solido);
                    }
                    catch (Exception ex)
                    {
                        // A degenerate outline is skipped and counted, not fatal.
                        res.Omitidas++;
                        ErrorLogger.LogException("MelmeBex", "WallPatternBuilder.BuildPatternOnWall", ex);
                    }
                }
            }
            // If every outline failed, no transaction is started, so any pattern already on the
            // wall stays in place.
            if (solidos.Count == 0)
            {
                res.Mensaje = "NoGeometry";
                return res;
            }

            // The mark is the wall's id as invariant-culture text, which ties the shape to this
            // one wall.
            string marca = GetWallMark(wall);
            try
            {
                using (Transaction transaction = new Transaction(doc, "Patrón de muro"))
                {
                    WarningDismisser.ApplyWarningHandling(transaction);
                    transaction.Start();
                    // Any previous pattern is deleted inside the same transaction, so a rerun
                    // replaces the old shapes instead of adding to them.
                    DeletePattern(doc, marca);
                    // All solids go into a single DirectShape in the Generic Model category.
                    DirectShape forma = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    forma.SetShape(solidos);
                    forma.ApplicationId = AppId;
                    forma.ApplicationDataId = marca;
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "WallPatternBuilder.BuildPatternOnWall", ex);
                // Celdas keeps the count that was already set, and Detalle carries the exception
                // text.
                res.Mensaje = "RevitFail";
                res.Detalle = ex.Message;
                return res;
            }

            // Extrusiones counts the solids that were built, while Omitidas counts the outlines
            // that were skipped.
            res.Ok = true;
            res.Extrusiones = solidos.Count;
            return res;
        }

        /// <summary>Borra el patrón creado para el muro y devuelve cuántos elementos se eliminaron.</summary>
        public static int RemoveWallPatternFamily(Document doc, Wall wall)
        {
            // Null arguments answer 0 without opening a transaction.
            if (doc is null || wall is null) return 0;
            using (Transaction transaction = new Transaction(doc, "Retirar patrón de muro"))
            {
                WarningDismisser.ApplyWarningHandling(transaction);
                transaction.Start();
                int borrados = DeletePattern(doc, GetWallMark(wall));
                transaction.Commit();
                return borrados;
            }
        }

        /// <summary>Indica si el muro tiene un patrón creado.</summary>
        public static bool HasWallPatternFamily(Document doc, Wall wall)
        {
            if (doc is null || wall is null) return false;
            // This only reads the model, so it needs no transaction.
            return FindPattern(doc, GetWallMark(wall)).Count > 0;
        }

        private static string GetWallMark(Wall wall)
            => ModelExtensions.ElementIdToLong(wall.Id).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Both AppId and the wall mark must match, so DirectShapes from other tools or from other
        /// walls are ignored.
        /// </summary>
        private static List<ElementId> FindPattern(Document doc, string marca)
            => new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(forma => forma.ApplicationId == AppId && forma.ApplicationDataId == marca)
                .Select(forma => forma.Id)
                .ToList();

        private static int DeletePattern(Document doc, string marca)
        {
            List<ElementId> ids = FindPattern(doc, marca);
            // Delete is called only when there is something to remove, and the count returned is
            // the number of ids that were found.
            if (ids.Count > 0) doc.Delete(ids);
            return ids.Count;
        }
    }
}
