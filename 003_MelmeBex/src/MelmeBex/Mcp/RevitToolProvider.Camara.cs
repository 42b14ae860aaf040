/*
 * Builds, frames and exports 3D views of the model. VistaInterior looks up a room with
 * BuscarAmbiente and creates a perspective view whose section box is fitted to that room. It then
 * casts rays from several standing spots to choose one, and aims the camera with Camara.
 * CajaVisible estimates the extent of the model elements a view shows, using Percentil to ignore
 * outliers, while Cortada and AplicarCaja clip a box at a level and apply it as a section box.
 * TangentesDeCamara and OjoQueEncuadra together move the eye back until a box fits the crop's
 * field of view, and ExportarRender and NombreDeArchivo handle image output and safe file names.
 */
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider : IToolProvider
    {
        private static View VistaInterior(Document doc, string texto, DisplayStyle estilo, string fondo)
        {
            Room room = BuscarAmbiente(doc, texto);
            // A bounding box requested with no view gives the room's model extent; a room without
            // one cannot be framed, so the method throws.
            BoundingBoxXYZ boundingBoxXYZ = ((Element)room).get_BoundingBox((View)null) ?? throw new InvalidOperationException("El ambiente \"" + texto + "\" no tiene forma.");
            double piso = boundingBoxXYZ.Min.Z;
            // The ceiling is forced to at least 7.874 above the floor so a flat room box still
            // gives a usable height; floor 0 with a box top of 3 gives a ceiling of 7.874.
            double techo = Math.Max(boundingBoxXYZ.Max.Z, piso + 7.874015748031495);
            double margen = 1.6404199475065615;
            View3D vista = View3D.CreatePerspective(doc, TipoDeVista3D(doc).Id);
            PrepararVista(vista, estilo, fondo);
            SinPlanoLejano(vista);
            vista.IsSectionBoxActive = true;
            // The section box grows by margen on each horizontal side and by 0.984 below the floor
            // and above the ceiling, so the enclosing walls, floor and ceiling stay inside the
            // cut.
            vista.SetSectionBox(new BoundingBoxXYZ
            {
                Min = new XYZ(boundingBoxXYZ.Min.X - margen, boundingBoxXYZ.Min.Y - margen, piso - 0.9842519685039369),
                Max = new XYZ(boundingBoxXYZ.Max.X + margen, boundingBoxXYZ.Max.Y + margen, techo + 0.9842519685039369)
            });
            // Hides the section box outline so it does not appear in the image; this is skipped
            // when the category is missing or cannot be hidden.
            Autodesk.Revit.DB.Category cat = global::Autodesk.Revit.DB.Category.GetCategory(doc, BuiltInCategory.OST_SectionBox);
            if (cat != null && vista.CanCategoryBeHidden(cat.Id))
            {
                vista.SetCategoryHidden(cat.Id, true);
            }
            // per is the eye height above the floor, and ray insets every standing spot from the
            // room box edges.
            double per = piso + 4.921259842519685;
            double ray = 1.4763779527559056;
            // The target is the room's location point when it is a LocationPoint, otherwise the
            // box centre, with its height reset to piso + 3.937, so the eye at piso + 4.921 looks
            // slightly downward.
            XYZ centroArea = (room.Location as LocationPoint)?.Point ?? ((boundingBoxXYZ.Min + boundingBoxXYZ.Max) / 2.0);
            XYZ mira = new XYZ(centroArea.X, centroArea.Y, piso + 3.9370078740157477);
            double midX = (boundingBoxXYZ.Min.X + boundingBoxXYZ.Max.X) / 2.0;
            double midY = (boundingBoxXYZ.Min.Y + boundingBoxXYZ.Max.Y) / 2.0;
            // Regenerating first makes the new section box and view settings current before the
            // ray caster is built on this view.
            doc.Regenerate();
            global::Autodesk.Revit.DB.ReferenceIntersector referenceIntersector = new global::Autodesk.Revit.DB.ReferenceIntersector(vista)
            {
                FindReferencesInRevitLinks = false
            };
            // Eight candidates are tried: the four inset corners and the four inset edge
            // midpoints. Only those whose plan position, tested at piso + PiesPorMetro, lies
            // inside the room are kept, which drops corners of the box that fall outside an
            // irregular room.
            XYZ lugarDePie = new XYZ[8] {
                    new XYZ(boundingBoxXYZ.Min.X + ray, boundingBoxXYZ.Min.Y + ray, per),
                    new XYZ(boundingBoxXYZ.Max.X - ray, boundingBoxXYZ.Max.Y - ray, per),
                    new XYZ(boundingBoxXYZ.Max.X - ray, boundingBoxXYZ.Min.Y + ray, per),
                    new XYZ(boundingBoxXYZ.Min.X + ray, boundingBoxXYZ.Max.Y - ray, per),
                    new XYZ(midX, boundingBoxXYZ.Min.Y + ray, per),
                    new XYZ(midX, boundingBoxXYZ.Max.Y - ray, per),
                    new XYZ(boundingBoxXYZ.Min.X + ray, midY, per),
                    new XYZ(boundingBoxXYZ.Max.X - ray, midY, per)
                }
                .Where((XYZ p) => room.IsPointInRoom(new XYZ(p.X, p.Y, piso + PiesPorMetro)))
                .OrderByDescending(delegate (XYZ p)
                {
                    // Each candidate casts five horizontal rays spread across ±35° around the
                    // direction to the target. Its score is the shortest hit distance, or 50 when
                    // a ray hits nothing, and the candidate with the highest score (the most open
                    // space ahead) wins.
                    XYZ haciaMira = (mira - p).Normalize();
                    double despejeMinimo = double.MaxValue;
                    foreach (double grados in new double[5]
                    {
                        -35.0,
                        -17.0,
                        0.0,
                        17.0,
                        35.0
                    })
                    {
                        double angulo = grados * Math.PI / 180.0;
                        double coseno = Math.Cos(angulo);
                        double seno = Math.Sin(angulo);
                        // Rotates the direction about the vertical axis and keeps its Z; at 17°
                        // the direction (1, 0, z) becomes (cos 17°, sin 17°, z).
                        XYZ direccionRayo = new XYZ(haciaMira.X * coseno - haciaMira.Y * seno, haciaMira.X * seno + haciaMira.Y * coseno, haciaMira.Z);
                        ReferenceWithContext referenceWithContext = referenceIntersector.FindNearest(p, direccionRayo);
                        despejeMinimo = Math.Min(despejeMinimo, referenceWithContext?.Proximity ?? 50.0);
                    }
                    // Capping the score by the distance to the target means a spot never scores
                    // more than it lies from the target.
                    return Math.Min(despejeMinimo, p.DistanceTo(mira));
                })
                .FirstOrDefault();
            // When no candidate is inside the room, the eye stands inset from the Min X side at
            // the centre's Y if the room is wider in X, otherwise inset from the Min Y side at the
            // centre's X.
            if (lugarDePie == null)
            {
                lugarDePie = (boundingBoxXYZ.Max.X - boundingBoxXYZ.Min.X >= boundingBoxXYZ.Max.Y - boundingBoxXYZ.Min.Y) ? new XYZ(boundingBoxXYZ.Min.X + ray, centroArea.Y, per) : new XYZ(centroArea.X, boundingBoxXYZ.Min.Y + ray, per);
            }
            vista.SetOrientation(Camara(mira - lugarDePie, lugarDePie));
            BoundingBoxXYZ cropBox = vista.CropBox;
            // Scales the crop's X and Y extents by AperturaInterior to widen or narrow the field
            // of view, leaving the Z range unchanged.
            cropBox.Min = new XYZ(cropBox.Min.X * AperturaInterior, cropBox.Min.Y * AperturaInterior, cropBox.Min.Z);
            cropBox.Max = new XYZ(cropBox.Max.X * AperturaInterior, cropBox.Max.Y * AperturaInterior, cropBox.Max.Z);
            vista.CropBox = cropBox;
            return vista;
        }

        // Ambiente por número exacto, luego por nombre exacto, luego por coincidencia parcial.
        private static Room BuscarAmbiente(Document doc, string texto)
        {
            // Rooms with zero area are excluded, so they can never be matched or listed.
            List<Room> list = (from r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>()
                               where r.Area > 0.0
                               select r).ToList();
            // Within each search the first room in collector order wins when several match. The
            // error message lists at most 40 room names with their numbers.
            return list.FirstOrDefault((Room r) => string.Equals(r.Number, texto, StringComparison.OrdinalIgnoreCase))
                ?? list.FirstOrDefault((Room r) => string.Equals(GetRoomName(r), texto, StringComparison.OrdinalIgnoreCase))
                ?? list.FirstOrDefault((Room r) => (GetRoomName(r) + " " + r.Number).IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new InvalidOperationException("No existe el ambiente \"" + texto + "\". Disponibles: " + string.Join(", ", list.Take(40).Select((Room r) => (GetRoomName(r) + " " + r.Number).Trim())) + ".");
        }

        private static BoundingBoxXYZ Cortada(BoundingBoxXYZ caja, Level nivel)
        {
            // The cut sits 3.937 above the level's elevation and is an error when at or below the
            // box bottom; Math.Min only ever lowers the top, never raises it.
            double tope = nivel.Elevation + 3.9370078740157477;
            if (tope <= caja.Min.Z)
            {
                throw new InvalidOperationException("El nivel " + ((Element)nivel).Name + " está por debajo del modelo.");
            }
            return new BoundingBoxXYZ
            {
                Min = caja.Min,
                Max = new XYZ(caja.Max.X, caja.Max.Y, Math.Min(caja.Max.Z, tope))
            };
        }

        private static void AplicarCaja(Document doc, View3D v, BoundingBoxXYZ caja, bool cortada)
        {
            // Dividing by 0.3048 turns the 0.5 or 2.0 margin into feet. The bottom always drops by
            // 1.64, and a cut box gets no top margin so the cut stays at the level.
            double margen = (cortada ? 0.5 : 2.0) / 0.3048;
            v.IsSectionBoxActive = true;
            v.SetSectionBox(new BoundingBoxXYZ
            {
                Min = caja.Min - new XYZ(margen, margen, 1.6404199475065615),
                Max = caja.Max + new XYZ(margen, margen, cortada ? 0.0 : margen)
            });
            Autodesk.Revit.DB.Category cat = global::Autodesk.Revit.DB.Category.GetCategory(doc, BuiltInCategory.OST_SectionBox);
            if (cat != null && v.CanCategoryBeHidden(cat.Id))
            {
                v.SetCategoryHidden(cat.Id, true);
            }
        }

        private static BoundingBoxXYZ CajaVisible(Document doc, View vista)
        {
            List<BoundingBoxXYZ> cajas = new List<BoundingBoxXYZ>();
            // A collector given the view id yields only elements shown in that view. Model,
            // non-view-specific, non-import elements count only if their built-in category name is
            // absent from FueraDelEncuadre.
            foreach (global::Autodesk.Revit.DB.Element item in new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType())
            {
                global::Autodesk.Revit.DB.Category category = item.Category;
                if (category != null && category.CategoryType == CategoryType.Model && !item.ViewSpecific && !(item is ImportInstance))
                {
                    if (!FueraDelEncuadre.Contains(CategoryExtensions.GetBuiltInCategory(category).ToString()))
                    {
                        BoundingBoxXYZ boundingBoxXYZ = item.get_BoundingBox((View)null);
                        if (boundingBoxXYZ != null)
                        {
                            cajas.Add(boundingBoxXYZ);
                        }
                    }
                }
            }
            if (cajas.Count == 0)
            {
                // A view with no qualifying element yields null, which callers must handle.
                return null;
            }
            // With 50 or more boxes the 2nd and 98th percentiles replace the true extremes, so a
            // few stray elements cannot stretch the bounds; fewer boxes use the plain minimum and
            // maximum.
            double percentil = ((cajas.Count >= 50) ? 0.02 : 0.0);
            XYZ minimo = new XYZ(Percentil(from b in cajas
                                        select b.Min.X, percentil), Percentil(from b in cajas
                                                                        select b.Min.Y, percentil), Percentil(from b in cajas
                                                                                                        select b.Min.Z, percentil));
            XYZ maximo = new XYZ(Percentil(from b in cajas
                                         select b.Max.X, 1.0 - percentil), Percentil(from b in cajas
                                                                               select b.Max.Y, 1.0 - percentil), Percentil(from b in cajas
                                                                                                                      select b.Max.Z, 1.0 - percentil));
            // The tolerance is 15% of the percentile diagonal, at least 10, so a diagonal of 200
            // allows 30. Only boxes lying wholly inside this enlarged box contribute to the exact
            // union below.
            double tolerancia = Math.Max(10.0, 0.15 * minimo.DistanceTo(maximo));
            XYZ limiteMin = minimo - new XYZ(tolerancia, tolerancia, tolerancia);
            XYZ limiteMax = maximo + new XYZ(tolerancia, tolerancia, tolerancia);
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            foreach (BoundingBoxXYZ caja in cajas)
            {
                if (!(caja.Min.X < limiteMin.X) && !(caja.Min.Y < limiteMin.Y) && !(caja.Min.Z < limiteMin.Z) && !(caja.Max.X > limiteMax.X) && !(caja.Max.Y > limiteMax.Y) && !(caja.Max.Z > limiteMax.Z))
                {
                    minX = Math.Min(minX, caja.Min.X);
                    minY = Math.Min(minY, caja.Min.Y);
                    minZ = Math.Min(minZ, caja.Min.Z);
                    maxX = Math.Max(maxX, caja.Max.X);
                    maxY = Math.Max(maxY, caja.Max.Y);
                    maxZ = Math.Max(maxZ, caja.Max.Z);
                }
            }
            // minX <= maxX holds only when at least one box passed the filter; otherwise the
            // percentile box is returned.
            if (minX <= maxX)
            {
                BoundingBoxXYZ boundingBoxXYZ = new BoundingBoxXYZ();
                boundingBoxXYZ.Min = new XYZ(minX, minY, minZ);
                boundingBoxXYZ.Max = new XYZ(maxX, maxY, maxZ);
                return boundingBoxXYZ;
            }
            BoundingBoxXYZ cajaPercentil = new BoundingBoxXYZ();
            cajaPercentil.Min = minimo;
            cajaPercentil.Max = maximo;
            return cajaPercentil;
        }

        private static double Percentil(IEnumerable<double> valores, double p)
        {
            List<double> list = (from x in valores
                                 orderby x
                                 select x).ToList();
            // The index truncates p × (n − 1) and is clamped to the list. With 100 values and p
            // 0.02, 1.98 truncates to index 1.
            return list[Math.Min(list.Count - 1, Math.Max(0, (int)(p * (list.Count - 1))))];
        }

        private static ViewOrientation3D Camara(XYZ adelante, XYZ ojo)
        {
            adelante = adelante.Normalize();
            // When looking almost straight up or down, the cross product with Z degenerates, so
            // BasisY is used as the up direction.
            if (Math.Abs(adelante.Z) > 0.999)
            {
                return new ViewOrientation3D(ojo, XYZ.BasisY, adelante);
            }
            // Right is forward × Z, and up is right × forward, which makes up perpendicular to the
            // forward direction with a non-negative Z.
            XYZ right = adelante.CrossProduct(XYZ.BasisZ).Normalize();
            return new ViewOrientation3D(ojo, right.CrossProduct(adelante).Normalize(), adelante);
        }

        // Tangentes horizontal y vertical del recorte vistas desde el ojo de la cámara; si no se pueden medir, valores por defecto.
        private static double[] TangentesDeCamara(View3D v)
        {
            ViewOrientation3D orientacion = v.GetOrientation();
            XYZ derecha = orientacion.ForwardDirection.CrossProduct(orientacion.UpDirection);
            double tanH = 0.0;
            double tanV = 0.0;
            foreach (CurveLoop contorno in v.GetCropRegionShapeManager().GetCropShape())
            {
                foreach (Curve curva in contorno)
                {
                    // Each crop-loop start point is measured relative to the eye; its sideways and
                    // vertical offsets, divided by its depth, give the tangents of the
                    // half-angles.
                    XYZ relativo = curva.GetEndPoint(0) - orientacion.EyePosition;
                    double profundidad = relativo.DotProduct(orientacion.ForwardDirection);
                    // Points at or behind the eye are skipped, which avoids dividing by zero or by
                    // a negative depth.
                    if (profundidad <= 1e-09)
                    {
                        continue;
                    }
                    tanH = Math.Max(tanH, Math.Abs(relativo.DotProduct(derecha)) / profundidad);
                    tanV = Math.Max(tanV, Math.Abs(relativo.DotProduct(orientacion.UpDirection)) / profundidad);
                }
            }
            // The defaults 0.47 and 0.35 are used unless both tangents came out positive.
            return (tanH > 0.0 && tanV > 0.0) ? new double[2] { tanH, tanV } : new double[2] { 0.47, 0.35 };
        }

        private static XYZ OjoQueEncuadra(BoundingBoxXYZ caja, XYZ adelante, double tanH, double tanV)
        {
            // Builds right and up axes the same way Camara does, so the fit matches the
            // orientation that view will get.
            XYZ derecha = adelante.CrossProduct(XYZ.BasisZ).Normalize();
            XYZ arriba = derecha.CrossProduct(adelante).Normalize();
            XYZ centro = (caja.Min + caja.Max) / 2.0;
            double retroceso = 0.0;
            foreach (double x in new double[2]
            {
                caja.Min.X,
                caja.Max.X
            })
            {
                foreach (double y in new double[2]
                {
                    caja.Min.Y,
                    caja.Max.Y
                })
                {
                    foreach (double z in new double[2]
                    {
                        caja.Min.Z,
                        caja.Max.Z
                    })
                    {
                        XYZ p = new XYZ(x, y, z) - centro;
                        double profundidad = p.DotProduct(adelante);
                        // For each of the eight corners, the eye must sit back from the centre by
                        // its lateral offset divided by the tangent, minus how far that corner
                        // lies ahead. A corner 10 to the right with depth 0 and tanH 0.5 needs 20.
                        retroceso = Math.Max(retroceso, Math.Abs(p.DotProduct(derecha)) / tanH - profundidad);
                        retroceso = Math.Max(retroceso, Math.Abs(p.DotProduct(arriba)) / tanV - profundidad);
                    }
                }
            }
            // The eye moves back along the forward direction by the largest requirement plus 2%
            // extra.
            return centro - adelante * (retroceso * 1.02);
        }

        private static string ExportarRender(Document doc, View vista, string carpeta, int pixeles)
        {
            // The view id makes the file prefix; the output is located afterwards by matching that
            // prefix, because the export can append to the name.
            string arg = "render_" + Id(vista).ToString();
            ImageExportOptions imageExportOptions = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = Path.Combine(carpeta, arg),
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = pixeles,
                FitDirection = FitDirectionType.Horizontal,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_300
            };
            imageExportOptions.SetViewsAndSheets(new List<ElementId>
            {
                vista.Id
            });
            doc.ExportImage(imageExportOptions);
            // The most recently written file matching the prefix is returned as the result of this
            // export.
            string text = (from f in new DirectoryInfo(carpeta).GetFiles(arg + "*")
                           orderby f.LastWriteTimeUtc descending
                           select f).FirstOrDefault()?.FullName;
            if (text == null)
            {
                throw new InvalidOperationException("Revit no generó la imagen de " + ((Element)vista).Name + ".");
            }
            return text;
        }

        private static string NombreDeArchivo(string texto)
        {
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            // Every character not allowed in file names becomes an underscore; the result is
            // trimmed and cut to 120 characters.
            string text = new string((from c in texto
                                      select (Array.IndexOf(invalidFileNameChars, c) < 0) ? c : '_').ToArray()).Trim();
            return (text.Length <= 120) ? text : text.Substring(0, 120);
        }
    }
}
