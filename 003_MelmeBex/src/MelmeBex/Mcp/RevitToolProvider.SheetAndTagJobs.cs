/*
 * Moves sheet viewports, creates dimensions, tags and text notes, edits existing tags and changes
 * element types in a Revit document, driven by arrays of JSON items. Each operation has a state
 * class holding the shared document, the item list, the error list and the ids it produced, plus a
 * small per-item class whose method does the real work. The state's loop builds one per-item
 * object for every array element, points it back at the state through Batch, and hands its method
 * to UnoDelLote with a numbered label. Writer methods then turn the collected ids into output
 * arrays that line up one to one with those ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using App.BrickEdges;
using Autodesk.Revit.DB;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider : IToolProvider
    {
        /// <summary>
        /// Shared state for moving viewports. Each ViewportPlacement reads doc through its Batch
        /// link and adds the id it moved to hechos.
        /// </summary>
        private sealed class MoveViewportsState
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public List<long> hechos;

            /// <summary>
            /// The counter is incremented before the label is built, so the first item is labelled
            /// "ventana 1". EnumerateArray throws if lista is not a JSON array, and that happens
            /// before any item reaches UnoDelLote.
            /// </summary>
            internal void PlaceViewports()
            {
                int n = 0;
                foreach (JsonElement elemento in lista.EnumerateArray())
                {
                    ViewportPlacement colocacion = new ViewportPlacement();
                    colocacion.Batch = this;
                    colocacion.item = elemento;
                    n++;
                    RevitToolProvider.UnoDelLote(doc, "ventana " + n, errores, new Action(colocacion.PlaceViewport));
                }
            }
        }

        private sealed class ViewportPlacement
        {
            public JsonElement item;
            public MoveViewportsState Batch;

            /// <summary>
            /// Both Viewport and ScheduleSheetInstance are accepted; any other element type raises
            /// an exception. The id is added to hechos only after the move has run without
            /// throwing.
            /// </summary>
            internal void PlaceViewport()
            {
                long id = Args.Largo(item, "viewport_id") ?? throw new InvalidOperationException("falta viewport_id");
                double[] centro = RevitToolProvider.PuntoXY(item, "center");
                Element elemento = RevitToolProvider.ElementoPorId(Batch.doc, id);
                if (elemento is Viewport ventana)
                    ventana.SetBoxCenter(RevitToolProvider.Pies(centro, 0d));
                else if (elemento is ScheduleSheetInstance tabla)
                    tabla.Point = RevitToolProvider.Pies(centro, 0d);
                else
                    throw new InvalidOperationException("no es una ventana gráfica");
                Batch.hechos.Add(id);
            }
        }

        /// <summary>
        /// Shared state for dimension creation. tipoGeneral is the fallback type used when an
        /// item's dimension_type does not resolve through TipoDeCota.
        /// </summary>
        private sealed class DimensionBatch
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public View View;
            public DimensionType tipoGeneral;
            public List<long> creadas;

            internal void CreateDimensions()
            {
                int n = 0;
                foreach (JsonElement elemento in lista.EnumerateArray())
                {
                    DimensionCreation creacion = new DimensionCreation();
                    creacion.Batch = this;
                    creacion.Spec = elemento;
                    n++;
                    RevitToolProvider.UnoDelLote(doc, "cota " + n, errores, new Action(creacion.CreateDimension));
                }
            }

            /// <summary>
            /// Writes one string per id in creadas, in the same order. An id that no longer
            /// resolves to a Dimension writes an empty string, which keeps the array aligned with
            /// the created ids.
            /// </summary>
            internal void WriteDimensionValues(Utf8JsonWriter w)
            {
                w.WriteStartArray("values");
                foreach (long id in creadas)
                {
                    Dimension cota = doc.GetElement(ElementIdConverter.ToElementId(id)) as Dimension;
                    w.WriteStringValue(cota != null ? RevitToolProvider.ValorDeCota(cota) : string.Empty);
                }
                w.WriteEndArray();
            }
        }

        private sealed class DimensionCreation
        {
            public JsonElement Spec;
            public DimensionBatch Batch;

            /// <summary>
            /// The check short-circuits: if references is missing or is not an array,
            /// GetArrayLength is never called, because it would throw on a non-array. Fewer than
            /// two entries is rejected.
            /// </summary>
            internal void CreateDimension()
            {
                JsonElement referenciasJson;
                if (!(Spec.TryGetProperty("references", out referenciasJson) && referenciasJson.ValueKind == JsonValueKind.Array) || referenciasJson.GetArrayLength() < 2)
                    throw new InvalidOperationException("necesita al menos 2 referencias");
                ReferenceArray referencias = new ReferenceArray();
                int n = 0;
                foreach (JsonElement r in referenciasJson.EnumerateArray())
                    referencias.Append(RevitToolProvider.ReferenciaPara(Batch.doc, Batch.View, r, ++n));
                JsonElement linea;
                if (!Spec.TryGetProperty("line", out linea))
                    throw new InvalidOperationException("falta line");
                XYZ inicio = RevitToolProvider.PuntoVista(Batch.View, RevitToolProvider.PuntoXY(linea, "start"));
                XYZ fin = RevitToolProvider.PuntoVista(Batch.View, RevitToolProvider.PuntoXY(linea, "end"));
                // Start and end points closer than 0.01 apart are rejected here, so a degenerate
                // line never reaches Line.CreateBound.
                if (inicio.DistanceTo(fin) < 0.01)
                    throw new InvalidOperationException("la línea de cota es demasiado corta");
                // The type is chosen in this order: the named type, then the batch default, then
                // the overload with no type, which leaves the choice to Revit.
                DimensionType tipo = RevitToolProvider.TipoDeCota(Batch.doc, Args.Texto(Spec, "dimension_type")) ?? Batch.tipoGeneral;
                Line recta = Line.CreateBound(inicio, fin);
                Dimension cota = tipo != null
                    ? Batch.doc.Create.NewDimension(Batch.View, recta, referencias, tipo)
                    : Batch.doc.Create.NewDimension(Batch.View, recta, referencias);
                // NewDimension can return null instead of throwing. Treating null as an error
                // keeps creadas free of failed attempts.
                if (cota == null)
                    throw new InvalidOperationException("Revit no creó la cota (¿las referencias son paralelas y visibles en la vista?)");
                Batch.creadas.Add(RevitToolProvider.Id(cota));
            }
        }

        /// <summary>
        /// Shared state for creating tags. vertical and PlaneZ decide the Z of the tag position
        /// when an item gives no point.
        /// </summary>
        private sealed class TagBatch
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public View View;
            public bool vertical;
            public double PlaneZ;
            public List<long> creadas;

            internal void CreateTags()
            {
                int n = 0;
                foreach (JsonElement elemento in lista.EnumerateArray())
                {
                    TagCreation creacion = new TagCreation();
                    creacion.Batch = this;
                    creacion.item = elemento;
                    n++;
                    RevitToolProvider.UnoDelLote(doc, "etiqueta " + n, errores, new Action(creacion.CreateTag));
                }
            }

            internal void WriteTagTexts(Utf8JsonWriter w)
            {
                w.WriteStartArray("texts");
                foreach (long id in creadas)
                {
                    IndependentTag etiqueta = doc.GetElement(ElementIdConverter.ToElementId(id)) as IndependentTag;
                    w.WriteStringValue(etiqueta != null ? RevitToolProvider.TextoDeEtiqueta(etiqueta) : string.Empty);
                }
                w.WriteEndArray();
            }
        }

        private sealed class TagCreation
        {
            public JsonElement item;
            public TagBatch Batch;

            /// <summary>
            /// The position is either the given point mapped through PuntoVista, or the centre of
            /// the element's bounding box. The view's box is tried first, then the model box. For
            /// example, a box from (0,0,0) to (4,2,10) gives (2,1,5) when vertical is true, and
            /// (2,1,PlaneZ) when it is false.
            /// </summary>
            internal void CreateTag()
            {
                long id = Args.Largo(item, "element_id") ?? throw new InvalidOperationException("falta element_id");
                Element elemento = RevitToolProvider.ElementoPorId(Batch.doc, id);
                FamilySymbol simbolo = RevitToolProvider.SimboloOpcional(Batch.doc, Args.Texto(item, "tag_type"));
                bool lider = RevitToolProvider.Booleano(item, "leader").GetValueOrDefault();
                TagOrientation orientacion = RevitToolProvider.Orientacion(Args.Texto(item, "orientation"));
                double[] punto = RevitToolProvider.PuntoOpcional(item, "point");
                XYZ posicion;
                if (punto != null)
                {
                    posicion = RevitToolProvider.PuntoVista(Batch.View, punto);
                }
                else
                {
                    BoundingBoxXYZ caja = elemento.get_BoundingBox(Batch.View) ?? elemento.get_BoundingBox(null)
                        ?? throw new InvalidOperationException("el elemento " + id + " no tiene geometría en la vista");
                    posicion = new XYZ(
                        (caja.Min.X + caja.Max.X) / 2d,
                        (caja.Min.Y + caja.Max.Y) / 2d,
                        Batch.vertical ? (caja.Min.Z + caja.Max.Z) / 2d : Batch.PlaneZ);
                }
                // An inactive family symbol is activated, and the document is regenerated before
                // the tag is created with it.
                if (simbolo != null && !simbolo.IsActive)
                {
                    simbolo.Activate();
                    Batch.doc.Regenerate();
                }
                // With an explicit tag type, that symbol is used. Without one, TM_ADDBY_CATEGORY
                // lets Revit pick the tag loaded for the element's category.
                IndependentTag etiqueta = simbolo != null
                    ? IndependentTag.Create(Batch.doc, simbolo.Id, Batch.View.Id, new Reference(elemento), lider, orientacion, posicion)
                    : IndependentTag.Create(Batch.doc, Batch.View.Id, new Reference(elemento), lider, TagMode.TM_ADDBY_CATEGORY, orientacion, posicion);
                if (etiqueta == null)
                    throw new InvalidOperationException("Revit no creó la etiqueta (¿hay una etiqueta cargada para esa categoría?)");
                // When a point was given, the head position is assigned again after creation, so
                // the head sits at the requested point.
                if (punto != null)
                    etiqueta.TagHeadPosition = posicion;
                Batch.creadas.Add(RevitToolProvider.Id(etiqueta));
            }
        }

        /// <summary>
        /// Shared state for editing existing tags. hechos collects the ids of tags whose changes
        /// all went through.
        /// </summary>
        private sealed class TagChangeState
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public List<long> hechos;

            internal void UpdateTags()
            {
                int n = 0;
                foreach (JsonElement elemento in lista.EnumerateArray())
                {
                    TagUpdate cambio = new TagUpdate();
                    cambio.Batch = this;
                    cambio.item = elemento;
                    n++;
                    RevitToolProvider.UnoDelLote(doc, "etiqueta " + n, errores, new Action(cambio.UpdateTag));
                }
            }

            /// <summary>
            /// Reads each tag's text after the edits have run, so the output reflects any new type.
            /// Ids that no longer resolve to a tag write an empty string.
            /// </summary>
            internal void WriteUpdatedTagTexts(Utf8JsonWriter w)
            {
                w.WriteStartArray("texts");
                foreach (long id in hechos)
                {
                    IndependentTag etiqueta = doc.GetElement(ElementIdConverter.ToElementId(id)) as IndependentTag;
                    w.WriteStringValue(etiqueta != null ? RevitToolProvider.TextoDeEtiqueta(etiqueta) : string.Empty);
                }
                w.WriteEndArray();
            }
        }

        private sealed class TagUpdate
        {
            public JsonElement item;
            public TagChangeState Batch;

            /// <summary>
            /// Only the properties present in the item are changed. A blank orientation and a
            /// missing leader value leave the current settings alone. The type is changed before
            /// orientation, leader and head position.
            /// </summary>
            internal void UpdateTag()
            {
                long id = Args.Largo(item, "tag_id") ?? throw new InvalidOperationException("falta tag_id");
                IndependentTag etiqueta = RevitToolProvider.ElementoPorId(Batch.doc, id) as IndependentTag
                    ?? throw new InvalidOperationException("el id " + id + " no es una etiqueta");
                FamilySymbol simbolo = RevitToolProvider.SimboloOpcional(Batch.doc, Args.Texto(item, "tag_type"));
                if (simbolo != null)
                    etiqueta.ChangeTypeId(simbolo.Id);
                string orientacion = Args.Texto(item, "orientation");
                if (!string.IsNullOrWhiteSpace(orientacion))
                    etiqueta.TagOrientation = RevitToolProvider.Orientacion(orientacion);
                bool? lider = RevitToolProvider.Booleano(item, "leader");
                if (lider.HasValue)
                    etiqueta.HasLeader = lider.Value;
                double[] punto = RevitToolProvider.PuntoOpcional(item, "point");
                if (punto != null)
                {
                    // In a section view the point is mapped through PuntoVista for that section.
                    // Otherwise the tag keeps its current head Z and only X and Y come from the
                    // point.
                    ViewSection seccion = Batch.doc.GetElement(etiqueta.OwnerViewId) as ViewSection;
                    etiqueta.TagHeadPosition = seccion != null
                        ? RevitToolProvider.PuntoVista(seccion, punto)
                        : RevitToolProvider.Pies(punto, etiqueta.TagHeadPosition.Z);
                }
                Batch.hechos.Add(id);
            }
        }

        /// <summary>
        /// Shared state for text notes. tipoGeneral is the text type used when an item has no
        /// text_type, and View is where every note is placed.
        /// </summary>
        private sealed class TextCreationState
        {
            public JsonElement lista;
            public Document doc;
            public List<string> errores;
            public ElementId tipoGeneral;
            public List<long> creadas;
            public View View;

            internal void CreateTextNotes()
            {
                int n = 0;
                foreach (JsonElement elemento in lista.EnumerateArray())
                {
                    TextNoteCreation creacion = new TextNoteCreation();
                    creacion.Batch = this;
                    creacion.item = elemento;
                    n++;
                    RevitToolProvider.UnoDelLote(doc, "texto " + n, errores, new Action(creacion.CreateTextNote));
                }
            }
        }

        private sealed class TextNoteCreation
        {
            public JsonElement item;
            public TextCreationState Batch;

            /// <summary>
            /// When text_type is given, the TipoDeTexto lookup is used; when it is absent, the
            /// batch default is used. rotation_deg is converted to radians, so 90 becomes about
            /// 1.5708, and a missing value gives 0.
            /// </summary>
            internal void CreateTextNote()
            {
                string texto = Args.Texto(item, "text") ?? throw new InvalidOperationException("falta text");
                double[] punto = RevitToolProvider.PuntoXY(item, "point");
                string nombreTipo = Args.Texto(item, "text_type");
                ElementId tipo = nombreTipo != null ? RevitToolProvider.TipoDeTexto(Batch.doc, nombreTipo) : Batch.tipoGeneral;
                TextNoteOptions opciones = new TextNoteOptions(tipo);
                opciones.Rotation = RevitToolProvider.Numero(item, "rotation_deg", 0d) * Math.PI / 180d;
                // Alignment is matched without regard to case. Any value other than center or
                // right, including none, gives left alignment.
                switch ((Args.Texto(item, "align") ?? "left").ToLowerInvariant())
                {
                    case "center":
                        opciones.HorizontalAlignment = HorizontalTextAlignment.Center;
                        break;
                    case "right":
                        opciones.HorizontalAlignment = HorizontalTextAlignment.Right;
                        break;
                    default:
                        opciones.HorizontalAlignment = HorizontalTextAlignment.Left;
                        break;
                }
                TextNote nota = TextNote.Create(
                    Batch.doc,
                    Batch.View.Id,
                    RevitToolProvider.PuntoVista(Batch.View, punto),
                    texto.Replace("\r\n", "\r").Replace("\n", "\r"),
                    opciones);
                Batch.creadas.Add(RevitToolProvider.Id(nota));
            }
        }

        /// <summary>
        /// Shared state for changing element types. The three delegates are created on first use
        /// and then reused for every element. They read the texto field at call time, so they all
        /// match the same requested type.
        /// </summary>
        private sealed class TypeChangeBatch
        {
            public List<ElementId> ids;
            public Document doc;
            public List<string> errores;
            public string texto;
            public List<long> hechos;
            public Func<ElementId, Element> ElementByIdGetter;
            public Func<ElementType, bool> TypeNameMatcher;
            public Func<ElementType, bool> ElementNameMatcher;

            internal void ChangeElementTypes()
            {
                foreach (ElementId eid in ids)
                {
                    // The label uses the element's id instead of a counter, so errors can be
                    // traced to a specific element.
                    RevitToolProvider.UnoDelLote(doc, "elemento " + RevitToolProvider.ToLongId(eid), errores, new Action(() =>
                    {
                        Element elemento = doc.GetElement(eid);
                        ICollection<ElementId> validosIds = elemento.GetValidTypes();
                        if (ElementByIdGetter == null)
                            ElementByIdGetter = t => doc.GetElement(t);
                        // Only types that GetValidTypes allows for this element are candidates.
                        // Ids that do not resolve to an ElementType are dropped.
                        List<ElementType> validos = validosIds.Select(ElementByIdGetter).OfType<ElementType>().ToList();
                        long tid;
                        // Resolution order: texto is first parsed as a numeric type id, then
                        // compared with the display name, then with Name, both without regard to
                        // case. For example, "12345" selects the valid type with id 12345; if none
                        // has that id, the name matches are tried.
                        ElementType tipo = long.TryParse(texto, out tid)
                            ? validos.FirstOrDefault(t => RevitToolProvider.Id(t) == tid)
                            : null;
                        if (tipo == null)
                        {
                            if (TypeNameMatcher == null)
                                TypeNameMatcher = t => string.Equals(RevitToolProvider.GetTypeDisplayName(t), texto, StringComparison.OrdinalIgnoreCase);
                            tipo = validos.FirstOrDefault(TypeNameMatcher);
                            if (tipo == null)
                            {
                                if (ElementNameMatcher == null)
                                    ElementNameMatcher = t => string.Equals(t.Name, texto, StringComparison.OrdinalIgnoreCase);
                                // If nothing matches, the error message lists at most 30 valid
                                // display names.
                                tipo = validos.FirstOrDefault(ElementNameMatcher)
                                    ?? throw new InvalidOperationException("\"" + texto + "\" no es un tipo válido. Válidos: "
                                        + string.Join(", ", validos.Take(30).Select(t => RevitToolProvider.GetTypeDisplayName(t))));
                            }
                        }
                        // The id goes into hechos only after ChangeTypeId has returned.
                        elemento.ChangeTypeId(tipo.Id);
                        hechos.Add(RevitToolProvider.ToLongId(eid));
                    }));
                }
            }
        }

        /// <summary>
        /// A holder with no behaviour of its own: a view, the tags, dimensions and text notes, the
        /// document, a list of Caja entries, an int limit and a flag named solapes.
        /// </summary>
        private sealed class LayoutState
        {
            public View View;
            public List<IndependentTag> etiquetas;
            public int limite;
            public List<Caja> cajas;
            public Document doc;
            public List<Dimension> cotas;
            public List<TextNote> textos;
            public bool solapes;
        }
    }
}
