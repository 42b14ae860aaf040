/*
 * Carries out batches of view-annotation edits on the active Revit view, with each batch item
 * given as a JSON element. For each kind of edit, a batch class loops over the JSON array and
 * builds one single-item class per entry. That item class reads its fields and makes the Revit
 * call. It then writes back into the batch's shared lists through its Owner reference. Each item
 * is passed to UnoDelLote with a 1-based label such as "región 3" and the batch's errores list.
 * The batch's result lists, like creadas or hechos, then hold only items that reached their last
 * line. Lengths come in as metres and are converted to Revit's internal feet; reported values are
 * converted back with 0.3048.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using App.BrickEdges;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider : IToolProvider
    {
        /// <summary>
        /// Edits the label of one viewport from a single JSON item and records the result in the
        /// owning ViewportLabelUpdater's hechos list.
        /// </summary>
        private sealed class ViewportLabelEditor
        {
            public JsonElement item;
            public ViewportLabelUpdater Owner;

            internal void SetViewportLabel()
            {
                // Both the id check and the element-type check throw rather than skip, so a bad
                // item produces a message instead of a silent no-op.
                long? idLeido = Args.Largo(item, "viewport_id");
                if (!idLeido.HasValue) throw new InvalidOperationException("falta viewport_id");
                long id = idLeido.Value;
                Viewport ventana = ElementoPorId(Owner.doc, id) as Viewport
                    ?? throw new InvalidOperationException("el id " + id + " no es una ventana gráfica");
                double[] offset = PuntoOpcional(item, "offset");
                // offset is optional; when absent, the label keeps its current position.
                if (offset != null) ventana.LabelOffset = Pies(offset, 0d);
                double largo = Numero(item, "line_length_m", double.NaN);
                // NaN is the "not given" marker, so a missing line_length_m leaves the leader
                // length untouched. Values are clamped to at least 0.001 m before conversion, so 0
                // or -2 both become 0.001 m.
                if (!double.IsNaN(largo)) ventana.LabelLineLength = Math.Max(0.001, largo) * PiesPorMetro;
                // The reported values are read back from the viewport after any changes, so they
                // show what Revit stored, not what was asked. For example, a stored X offset of 1
                // ft is reported as 0.3048 m, and lengths are rounded to 4 decimals.
                Owner.hechos.Add((id,
                    new[] { Math.Round(ventana.LabelOffset.X * 0.3048, 4), Math.Round(ventana.LabelOffset.Y * 0.3048, 4) },
                    Math.Round(ventana.LabelLineLength * 0.3048, 4)));
            }
        }

        /// <summary>
        /// Holds the shared state for one batch of spot elevations: the view, the optional
        /// SpotDimensionType applied to each result, the error list, and the ids created so far.
        /// </summary>
        private sealed class LevelSpotDimJob
        {
            public string tipoTexto;
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public View ActiveView;
            public SpotDimensionType tipo;
            public List<long> creadas;

            /// <summary>
            /// Compares the type name with tipoTexto ignoring case; MatchesTypeContains below is
            /// the looser substring version of the same test.
            /// </summary>
            internal bool MatchesTypeExact(SpotDimensionType t)
            {
                return string.Equals(t.Name, tipoTexto, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesTypeContains(SpotDimensionType t)
            {
                return t.Name.IndexOf(tipoTexto, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// numero is incremented before the call, so the first item is labelled "cota de nivel
            /// 1".
            /// </summary>
            internal void CreateSpotElevations()
            {
                int numero = 0;
                foreach (JsonElement item in lista.EnumerateArray())
                {
                    numero++;
                    var creador = new SingleSpotElevationCreator { item = item, Owner = this };
                    UnoDelLote(doc, "cota de nivel " + numero, errores, new Action(creador.CreateSpotElevation));
                }
            }

            /// <summary>
            /// Writes one string per created id, in creation order, so position i in "values"
            /// matches creadas[i]. An id that no longer resolves to a Dimension yields an empty
            /// string, which keeps the positions aligned.
            /// </summary>
            internal void WriteCreatedValues(Utf8JsonWriter w)
            {
                w.WriteStartArray("values");
                foreach (long id in creadas)
                {
                    Dimension cota = doc.GetElement(ElementIdConverter.ToElementId(id)) as Dimension;
                    w.WriteStringValue(cota?.ValueString ?? string.Empty);
                }
                w.WriteEndArray();
            }
        }

        private sealed class SingleSpotElevationCreator
        {
            public JsonElement item;
            public LevelSpotDimJob Owner;

            /// <summary>
            /// Places one spot elevation on the top or bottom horizontal face of an element, at a
            /// plan point taken from the item.
            /// </summary>
            internal void CreateSpotElevation()
            {
                long? idLeido = Args.Largo(item, "element_id");
                if (!idLeido.HasValue) throw new InvalidOperationException("falta element_id");
                long id = idLeido.Value;
                Element elemento = ElementoPorId(Owner.doc, id);
                // Only the exact word "bottom" (any case) selects the lower face; a missing or any
                // other face value means the top face.
                bool superior = !string.Equals(Args.Texto(item, "face"), "bottom", StringComparison.OrdinalIgnoreCase);
                double cotaZ;
                // CaraHorizontal returns both the face reference and, through cotaZ, the face's
                // height. The origin uses that height so it lies on the face rather than at the
                // projected point's Z.
                Reference cara = CaraHorizontal(Owner.doc, Owner.ActiveView, elemento, superior, out cotaZ);
                XYZ enVista = PuntoVista(Owner.ActiveView, PuntoXY(item, "point"));
                XYZ origen = new XYZ(enVista.X, enVista.Y, cotaZ);
                bool conDirectriz = Booleano(item, "leader").GetValueOrDefault();
                double[] fin = PuntoOpcional(item, "end");
                // Without an end point the end coincides with the origin, which gives a spot with
                // no visible leader length.
                XYZ extremo = fin != null ? PuntoVista(Owner.ActiveView, fin) : origen;
                // In views that are not vertical, the end is pinned to the face height so origin,
                // bend and end share one Z. In vertical views the projected Z of the end is kept.
                if (!EsVistaVertical(Owner.ActiveView)) extremo = new XYZ(extremo.X, extremo.Y, cotaZ);
                // With a leader, the bend sits at the midpoint between origin and end; for
                // example, origin (0,0,3) and end (4,2,3) give a bend at (2,1,3). Without one, the
                // bend collapses onto the origin.
                XYZ codo = conDirectriz
                    ? new XYZ((origen.X + extremo.X) / 2d, (origen.Y + extremo.Y) / 2d, (origen.Z + extremo.Z) / 2d)
                    : origen;
                // The origin is also passed as the reference point. A null return is turned into
                // an exception whose message points at the usual causes.
                SpotDimension cota = Owner.doc.Create.NewSpotElevation(Owner.ActiveView, cara, origen, codo, extremo, origen, conDirectriz)
                    ?? throw new InvalidOperationException("Revit no creó la cota de elevación (¿el punto está sobre la cara y es visible en la vista?)");
                // The type is changed after creation, so without a requested tipo the document's
                // default spot type stays in place.
                if (Owner.tipo != null) cota.ChangeTypeId(Owner.tipo.Id);
                Owner.creadas.Add(Id(cota));
            }
        }

        /// <summary>
        /// Runs one "familia N" UnoDelLote call per JSON entry and collects the ids of placed
        /// view-specific family instances in creadas.
        /// </summary>
        private sealed class FamilyInstancePlacer
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public View ActiveView;
            public List<long> creadas;

            internal void CreateFamilyInstances()
            {
                int numero = 0;
                foreach (JsonElement item in lista.EnumerateArray())
                {
                    numero++;
                    var colocador = new SingleFamilyInstancePlacer { item = item, Owner = this };
                    UnoDelLote(doc, "familia " + numero, errores, new Action(colocador.CreateFamilyInstance));
                }
            }
        }

        private sealed class SingleFamilyInstancePlacer
        {
            public JsonElement item;
            public FamilyInstancePlacer Owner;

            /// <summary>
            /// The symbol is found by the type text, activated if needed, placed at the
            /// view-projected point, then optionally rotated.
            /// </summary>
            internal void CreateFamilyInstance()
            {
                FamilySymbol simbolo = BuscarSimbolo(Owner.doc, Args.Texto(item, "type") ?? throw new InvalidOperationException("falta type"));
                // Revit requires an active symbol before placement. The regenerate after Activate
                // makes the activation take effect before NewFamilyInstance runs.
                if (!simbolo.IsActive)
                {
                    simbolo.Activate();
                    Owner.doc.Regenerate();
                }
                XYZ punto = PuntoVista(Owner.ActiveView, PuntoXY(item, "point"));
                // This overload takes a view, so it places the instance in that view only. A null
                // result is reported as a likely non-2D family.
                FamilyInstance instancia = Owner.doc.Create.NewFamilyInstance(punto, simbolo, Owner.ActiveView)
                    ?? throw new InvalidOperationException("Revit no colocó la familia (¿es una familia 2D de vista?)");
                // Degrees become radians; for example, 90 gives about 1.5708. Angles within 1e-9
                // of zero skip the rotation call entirely.
                double giro = Numero(item, "rotation_deg", 0d) * Math.PI / 180d;
                if (Math.Abs(giro) > 1e-09)
                    ElementTransformUtils.RotateElement(Owner.doc, instancia.Id, Line.CreateBound(punto, punto + Owner.ActiveView.ViewDirection), giro);
                Owner.creadas.Add(Id(instancia));
            }
        }

        /// <summary>
        /// Applies visibility, halftone and line-colour overrides per category in the active view,
        /// then reports the outcome as one JSON object.
        /// </summary>
        private sealed class CategoryStyler
        {
            public JsonElement items;
            public Document doc;
            public List<string> errores;
            public View ActiveView;
            public List<string> hechos;
            public string plantilla;
            public List<string> ocultas;
            public List<string> avisos;

            internal void ApplyCategoryOverrides()
            {
                int numero = 0;
                foreach (JsonElement item in items.EnumerateArray())
                {
                    numero++;
                    var estilista = new SingleCategoryStyler { item = item, Owner = this };
                    UnoDelLote(doc, "categoría " + numero, errores, new Action(estilista.ApplyCategoryOverride));
                }
            }

            /// <summary>
            /// ok is true only when no item failed. template is written as an empty string when
            /// plantilla is null, and hidden_categories is always present and sorted. changed,
            /// errors and warnings appear only when they have entries.
            /// </summary>
            internal void WriteStyleResult(Utf8JsonWriter w)
            {
                w.WriteStartObject();
                w.WriteBoolean("ok", errores.Count == 0);
                w.WriteString("view", ActiveView.Name);
                w.WriteString("template", plantilla ?? string.Empty);
                if (hechos.Count > 0) ListaDeTextos(w, "changed", hechos);
                ListaDeTextos(w, "hidden_categories", ocultas.OrderBy(x => x));
                if (errores.Count > 0) ListaDeTextos(w, "errors", errores);
                if (avisos.Count > 0) ListaDeTextos(w, "warnings", avisos);
                w.WriteEndObject();
            }
        }

        private sealed class SingleCategoryStyler
        {
            public JsonElement item;
            public CategoryStyler Owner;

            /// <summary>
            /// Any of visible, halftone or colour may be missing; each missing one leaves that
            /// aspect of the category as it was.
            /// </summary>
            internal void ApplyCategoryOverride()
            {
                Category categoria = CategoriaPorTexto(Owner.doc, Args.Texto(item, "category") ?? throw new InvalidOperationException("falta category"));
                string sub = Args.Texto(item, "subcategory");
                // Subcategories are matched first by exact name, then by substring, both ignoring
                // case. The first match in SubCategories order wins, and from here on categoria
                // means the subcategory.
                if (!string.IsNullOrWhiteSpace(sub))
                {
                    List<Category> subcategorias = categoria.SubCategories.Cast<Category>().ToList();
                    categoria = subcategorias.FirstOrDefault(c => string.Equals(c.Name, sub, StringComparison.OrdinalIgnoreCase))
                        ?? subcategorias.FirstOrDefault(c => c.Name.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0)
                        ?? throw new InvalidOperationException("no existe la subcategoría \"" + sub + "\" en " + categoria.Name);
                }
                bool? visible = Booleano(item, "visible");
                if (visible.HasValue)
                {
                    // The check comes first so that a category the view cannot toggle, for example
                    // one governed by a template, fails with a clear message instead of a Revit
                    // error.
                    if (!Owner.ActiveView.CanCategoryBeHidden(categoria.Id))
                        throw new InvalidOperationException("la categoría " + categoria.Name + " no se puede ocultar ni mostrar en esta vista (¿la plantilla la controla?)");
                    // The JSON flag says visible, while SetCategoryHidden takes hidden, so the
                    // value is inverted.
                    Owner.ActiveView.SetCategoryHidden(categoria.Id, !visible.Value);
                }
                bool? semitono = Booleano(item, "halftone");
                Color color = ColorOpcional(item);
                if (semitono.HasValue || color != null)
                {
                    // The current overrides are read and changed in place, so settings this item
                    // does not mention, like fill patterns or weights, are kept when written back.
                    OverrideGraphicSettings ajustes = Owner.ActiveView.GetCategoryOverrides(categoria.Id);
                    if (semitono.HasValue) ajustes.SetHalftone(semitono.Value);
                    if (color != null)
                    {
                        // The same colour is applied to both projection and cut lines so the
                        // category looks the same whether it is seen or cut.
                        ajustes.SetProjectionLineColor(color);
                        ajustes.SetCutLineColor(color);
                    }
                    Owner.ActiveView.SetCategoryOverrides(categoria.Id, ajustes);
                }
                // The name is recorded even when the item set no property, so "changed" lists
                // every category that resolved without error.
                Owner.hechos.Add(categoria.Name);
            }
        }

        private sealed class FilledRegionBatch
        {
            public List<FilledRegionType> tipos;
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public View ActiveView;
            public string general;
            public List<long> creadas;

            /// <summary>
            /// A blank name returns the first type, so tipos must hold at least one entry.
            /// Otherwise an exact match, ignoring case, beats a substring match. On failure, the
            /// message lists up to 40 available names.
            /// </summary>
            internal FilledRegionType FindRegionType(string texto)
            {
                if (string.IsNullOrWhiteSpace(texto)) return tipos[0];
                FilledRegionType tipo = tipos.FirstOrDefault(t => string.Equals(t.Name, texto, StringComparison.OrdinalIgnoreCase))
                    ?? tipos.FirstOrDefault(t => t.Name.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);
                if (tipo == null)
                    throw new InvalidOperationException("No existe el tipo de región \"" + texto + "\". Disponibles: "
                        + string.Join(", ", tipos.Take(40).Select(t => t.Name)));
                return tipo;
            }

            internal void CreateFilledRegions()
            {
                int numero = 0;
                foreach (JsonElement r in lista.EnumerateArray())
                {
                    numero++;
                    var creador = new SingleFilledRegionCreator { r = r, Owner = this };
                    UnoDelLote(doc, "región " + numero, errores, new Action(creador.CreateFilledRegion));
                }
            }
        }

        private sealed class SingleFilledRegionCreator
        {
            public JsonElement r;
            public FilledRegionBatch Owner;

            /// <summary>
            /// Builds one closed polygon from the boundary points and creates a filled region of
            /// the chosen type in the active view.
            /// </summary>
            internal void CreateFilledRegion()
            {
                JsonElement contorno;
                // The check accepts only an array with at least 3 entries; a missing boundary or a
                // non-array value fails with the same message.
                if (!(r.TryGetProperty("boundary", out contorno) && contorno.ValueKind == JsonValueKind.Array) || contorno.GetArrayLength() < 3)
                    throw new InvalidOperationException("boundary necesita al menos 3 puntos");
                var puntos = new List<XYZ>();
                int indice = 0;
                foreach (JsonElement vertice in contorno.EnumerateArray())
                    puntos.Add(PuntoVista(Owner.ActiveView, PuntoXY(vertice, "boundary", ++indice)));
                // A closing point that repeats the first (within 1e-6 ft) is dropped so the
                // wrap-around below does not create a zero-length edge. For example, a square
                // given as 5 points becomes 4 points and 4 edges.
                if (puntos[0].DistanceTo(puntos[puntos.Count - 1]) < 1e-06) puntos.RemoveAt(puntos.Count - 1);
                var curvas = new List<Curve>();
                for (int k = 0; k < puntos.Count; k++)
                    curvas.Add(Line.CreateBound(puntos[k], puntos[(k + 1) % puntos.Count]));
                FilledRegion region = FilledRegion.Create(Owner.doc,
                    Owner.FindRegionType(Args.Texto(r, "region_type") ?? Owner.general).Id,
                    Owner.ActiveView.Id,
                    new List<CurveLoop> { CurveLoop.Create(curvas) });
                Owner.creadas.Add(Id(region));
            }
        }

        private sealed class DatumBubbleSetter
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public View ActiveView;
            public List<long> hechos;

            /// <summary>
            /// Runs one "eje N" UnoDelLote call per entry and records each datum id that was fully
            /// processed in hechos.
            /// </summary>
            internal void CreateDatumBubbles()
            {
                int numero = 0;
                foreach (JsonElement item in lista.EnumerateArray())
                {
                    var ajustador = new SingleDatumBubbleSetter { Owner = this, item = item };
                    numero++;
                    UnoDelLote(doc, "eje " + numero, errores, new Action(ajustador.ApplyDatumBubbles));
                }
            }
        }

        private sealed class SingleDatumBubbleSetter
        {
            public JsonElement item;
            public DatumBubbleSetter Owner;

            /// <summary>
            /// Handles grids and levels alike, since both are DatumPlane. The start flag drives
            /// End0 and the end flag drives End1.
            /// </summary>
            internal void ApplyDatumBubbles()
            {
                long? idLeido = Args.Largo(item, "id");
                if (!idLeido.HasValue) throw new InvalidOperationException("falta id");
                long id = idLeido.Value;
                var dato = new DatumPlaneHolder();
                dato.Plane = ElementoPorId(Owner.doc, id) as DatumPlane
                    ?? throw new InvalidOperationException("el id " + id + " no es un eje ni un nivel");
                SetBubbleVisibility("start", DatumEnds.End0, ref dato);
                SetBubbleVisibility("end", DatumEnds.End1, ref dato);
                // The id is added only after both ends are handled, so a failure on either end
                // keeps it out of hechos.
                Owner.hechos.Add(id);
            }

            /// <summary>
            /// A missing flag returns early and leaves that bubble as it is in the view; true shows
            /// it and false hides it.
            /// </summary>
            internal void SetBubbleVisibility(string campo, DatumEnds extremo, ref DatumPlaneHolder dato)
            {
                bool? mostrar = Booleano(item, campo);
                if (!mostrar.HasValue) return;
                if (mostrar.Value) dato.Plane.ShowBubbleInView(extremo, Owner.ActiveView);
                else dato.Plane.HideBubbleInView(extremo, Owner.ActiveView);
            }
        }

        private sealed class RoomTagBatch
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public View ActiveView;
            public FamilySymbol tipo;
            public List<long> creadas;

            /// <summary>
            /// Tags rooms in the active view, one "habitación N" UnoDelLote call per entry, and
            /// applies the batch's tag type to each new tag when one is set.
            /// </summary>
            internal void CreateRoomTags()
            {
                int numero = 0;
                foreach (JsonElement item in lista.EnumerateArray())
                {
                    numero++;
                    UnoDelLote(doc, "habitación " + numero, errores, () =>
                    {
                        long? idLeido = Args.Largo(item, "room_id");
                        if (!idLeido.HasValue) throw new InvalidOperationException("falta room_id");
                        long id = idLeido.Value;
                        Room habitacion = ElementoPorId(doc, id) as Room
                            ?? throw new InvalidOperationException("el id " + id + " no es una habitación");
                        double[] punto = PuntoOpcional(item, "point");
                        UV anclaje;
                        if (punto != null)
                        {
                            // An explicit point is in metres and becomes a plan UV in feet; for
                            // example, (2, 3) m becomes about (6.56, 9.84) ft when PiesPorMetro is
                            // the metre-to-foot factor.
                            anclaje = new UV(punto[0] * PiesPorMetro, punto[1] * PiesPorMetro);
                        }
                        else
                        {
                            // Without a point, the tag is anchored at the room's location point,
                            // using X and Y only. A room with no LocationPoint counts as not
                            // placed and fails.
                            LocationPoint ubicacion = habitacion.Location as LocationPoint;
                            if (ubicacion == null) throw new InvalidOperationException("la habitación " + id + " no está colocada");
                            anclaje = new UV(ubicacion.Point.X, ubicacion.Point.Y);
                        }
                        // The room is wrapped in a LinkElementId built from its own id, so the
                        // room belongs to this document and not a link.
                        RoomTag etiqueta = doc.Create.NewRoomTag(new LinkElementId(habitacion.Id), anclaje, ActiveView.Id)
                            ?? throw new InvalidOperationException("Revit no creó la etiqueta");
                        if (tipo != null) etiqueta.ChangeTypeId(tipo.Id);
                        creadas.Add(Id(etiqueta));
                    });
                }
            }
        }

        private sealed partial class RoomTagCreator
        {
            /// <summary>
            /// Pairs one JSON item with its RoomTagBatch, the same item/owner layout the other
            /// single-item classes use.
            /// </summary>
            public JsonElement item;
            public RoomTagBatch Context;
        }
    }
}
