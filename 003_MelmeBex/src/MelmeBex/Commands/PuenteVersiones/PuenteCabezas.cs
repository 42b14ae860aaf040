/*
 * Copies the head symbols of level and grid types from one model into another. Leer walks every
 * level and grid type, follows its head-tag parameter to a family symbol, opens that family for
 * editing, and LeerUna turns its detail curves, filled regions and texts into a CabezaDto. Each
 * CabezaDto is stored in paq.Cabezas under the family name. In the target model, Preparar skips
 * heads whose family is already loaded and picks an editable family of the same category for the
 * rest. Construir clears that family's drawing, redraws the stored pieces, saves it to the cache
 * folder and loads it. Text and region types are found or made under names built from their
 * formatting, so later runs reuse them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Evvilin.Core.Services;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>
    /// Cabezas de referencia de niveles y rejillas.
    ///
    /// Se serializa el dibujo de la familia del símbolo de cabeza (líneas de
    /// detalle, regiones y textos) y en el proyecto de destino se redibuja sobre
    /// una familia de la misma categoría, que se guarda y se carga.
    /// </summary>
    internal static class PuenteCabezas
    {
        // ------------------------------------------------------------ familia

        /// <summary>La familia del símbolo de cabeza usado por un tipo dado.</summary>
        public static string FamiliaDe(Document doc, Element tipo)
        {
            // With no type there is nothing to follow, so the answer is null rather than an
            // exception.
            if (tipo is null) return null;
            // The head-tag parameters are tried in ParamsCabeza order, and the first one that
            // resolves to a FamilySymbol wins; a parameter the type does not have comes back null
            // and is skipped.
            foreach (BuiltInParameter bip in ParamsCabeza)
            {
                Parameter p = tipo.get_Parameter(bip);
                if (p != null
                    && doc.GetElement(p.AsElementId()) is FamilySymbol fs)
                    return fs.FamilyName;
            }
            // Reached when neither parameter points at a family symbol.
            return null;
        }

        /// <summary>
        /// Los símbolos de cabeza usados por los tipos de nivel y de rejilla, leídos
        /// del documento del proyecto.
        /// </summary>
        public static void Leer(Document doc, PaqueteModelo paq)
        {
            // Level types and grid types are merged into one lazy sequence, which is walked once
            // by the loop below.
            var tipos = new FilteredElementCollector(doc)
                .OfClass(typeof(LevelType)).Cast<Element>()
                .Concat(new FilteredElementCollector(doc)
                    .OfClass(typeof(GridType)).Cast<Element>());
            foreach (Element tipo in tipos)
            {
                // fs starts at null for every type, so a symbol found for one type never leaks
                // into the next.
                FamilySymbol fs = null;
                foreach (BuiltInParameter bip in ParamsCabeza)
                {
                    Parameter p = tipo.get_Parameter(bip);
                    if (p != null)
                        fs = doc.GetElement(p.AsElementId()) as FamilySymbol;
                    if (fs != null)
                        break;
                }
                // A head is read once per family name: if two types share one head family, only
                // the first type seen is read. Families that are missing or not editable are
                // skipped without a message.
                if (fs?.Family is null
                    || paq.Cabezas.ContainsKey(fs.FamilyName)
                    || !fs.Family.IsEditable)
                    continue;
                Document fd = null;
                try
                {
                    // EditFamily opens a separate family document, which the finally block must
                    // close.
                    fd = doc.EditFamily(fs.Family);
                    paq.Cabezas[fs.FamilyName] = LeerUna(fd, fs);
                }
                catch (Exception e)
                {
                    // A failed read is logged and leaves no entry in paq.Cabezas, so Preparar
                    // never sees that head; the loop moves on to the next type.
                    ErrorLogger.LogException(
                        "MelmeBex", "PuenteCabezas.Leer",
                        "[Puente] cabeza " + fs.FamilyName + ": " + e.Message, e);
                }
                finally
                {
                    // The family copy is closed without saving, so reading never changes the
                    // source model. A failure to close is logged rather than thrown, so it cannot
                    // hide the original error.
                    try { fd?.Close(false); }
                    catch (Exception e)
                    {
                        ErrorLogger.LogException(
                            "MelmeBex", "PuenteCabezas.Cerrar", e);
                    }
                }
            }
        }

        /// <summary>Una cabeza de referencia, desde su × Símbolo de cabeza.</summary>
        private static CabezaDto LeerUna(Document fd, FamilySymbol simbolo)
        {
            // CategoriaId is 0 when the family has no category. Preparar compares this number with
            // the category ids of the target model's families.
            var c = new CabezaDto
            {
                Familia = simbolo.FamilyName,
                Simbolo = simbolo.Name,
                CategoriaId = fd.OwnerFamily.FamilyCategory != null
                    ? (int)ModelExtensions.ElementIdToLong(fd.OwnerFamily.FamilyCategory.Id) : 0,
            };
            // Del nombre de parámetro MÁS LARGO al más corto: «Cota de arriba» antes
            // que «Longitud», para que un texto no acabe reducido al de otro.
            var parametros = fd.FamilyManager.Parameters.Cast<FamilyParameter>()
                               .OrderByDescending(p => p.Definition.Name.Length)
                               .ToList();

            // Every non-type element in the family is visited; kinds that the switch does not list
            // are ignored.
            foreach (Element e in new FilteredElementCollector(fd)
                .WhereElementIsNotElementType())
            {
                try
                {
                    switch (e)
                    {
                        case CurveElement cc:
                            // Curves with no category, or in the sketch-lines category, are
                            // skipped so that only drawn lines are copied.
                            if (cc.Category is null
                                || ModelExtensions.ElementIdToLong(cc.Category.Id) == (int)BuiltInCategory.OST_SketchLines)
                                break;   // trazos del espacio de trabajo de la edición
                            // The geometry curve goes through Curva, which handles full circles
                            // specially.
                            c.Curvas.Add(Curva(cc.GeometryCurve));
                            break;
                        case FilledRegion rr:
                        {
                            // Each boundary loop is kept as its own list of curves, so a region
                            // with holes keeps its outer and inner loops apart.
                            var rd = new RegionCabezaDto();
                            foreach (CurveLoop b in rr.GetBoundaries())
                                rd.Bucles.Add(b.Select(Curva).ToList());
                            var tr = fd.GetElement(rr.GetTypeId()) as FilledRegionType;
                            // The colour is taken from the region type's foreground pattern. When
                            // that colour is missing or invalid, rd.Color stays null and
                            // TipoRegion later draws the region black.
                            Color color = tr?.ForegroundPatternColor;
                            if (color != null && color.IsValid)
                                rd.Color = new[] { color.Red, color.Green, color.Blue };
                            c.Regiones.Add(rd);
                            break;
                        }
                        case TextElement tx:
                            // Text notes and labels both go through Texto; only labels get a role
                            // there.
                            c.Textos.Add(Texto(fd, tx, parametros));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An element that fails to read is logged and left out, and the other elements
                    // are still collected.
                    ErrorLogger.LogException(
                        "MelmeBex", "PuenteCabezas.Elemento", ex);
                }
            }
            return c;
        }

        /// <summary>
        /// A full circle (an unbound Arc) is stored as kind "C": the centre as the first point and
        /// the radius in the first slot of the second. For example, centre (1,2,0) and radius 0.5
        /// give Points [[1,2,0],[0.5,0,0]]. Curvas reverses this.
        /// </summary>
        private static CurvaDto Curva(Curve c)
        {
            if (c is Arc a && !a.IsBound)
                return new CurvaDto
                {
                    Kind = "C",
                    Points = new List<double[]>
                    {
                        PuenteGeometria.ToArray(a.Center), new[] { a.Radius, 0.0, 0.0 },
                    },
                };
            // Every other curve is serialised by PuenteGeometria.Curva.
            return PuenteGeometria.Curva(c);
        }

        /// <summary>
        /// Un texto de la cabeza, con su formato detallado.
        ///
        /// En las etiquetas, el rol es el parámetro cuyo nombre aparece en el texto;
        /// lo que va delante y detrás de ese nombre queda como prefijo y sufijo.
        /// </summary>
        private static TextoCabezaDto Texto(Document fd, TextElement te,
                                            List<FamilyParameter> parametros)
        {
            // A null Text becomes "", so the IndexOf and Substring calls below never see null.
            var t = new TextoCabezaDto
            {
                Texto = te.Text ?? "",
                Pos = PuenteGeometria.ToArray(te.Coord),
                Ancho = te.Width,
                Alineacion = (int)te.HorizontalAlignment,
            };
            // Los `TextNote` no son textos de parámetro.
            if (!(te is TextNote))
            {
                // "?" marks a label in which no parameter name was found. It is still non-null, so
                // Construir treats it as a label and not as a plain note.
                t.Rol = "?";
                foreach (FamilyParameter p in parametros)
                {
                    // Parameters come longest-name first, and the match ignores case. For example,
                    // label text "Nivel Elevación m" matching parameter "Elevación" gives i = 6,
                    // Prefijo "Nivel " and Sufijo " m".
                    int i = t.Texto.IndexOf(p.Definition.Name, StringComparison.OrdinalIgnoreCase);
                    if (i < 0)
                        continue;
                    // A built-in parameter is recorded by its enum number ("b:" + number) and any
                    // other by its name ("n:" + name). Etiqueta looks up only the "b:" form by
                    // name.
                    t.Rol = p.Definition is InternalDefinition id && id.BuiltInParameter != BuiltInParameter.INVALID
                        ? "b:" + (int)id.BuiltInParameter
                        : "n:" + p.Definition.Name;
                    t.Prefijo = t.Texto.Substring(0, i);
                    t.Sufijo  = t.Texto.Substring(i + p.Definition.Name.Length);
                    break;
                }
            }
            // Formatting is read from the text's type. Missing parameters fall back to 0, except
            // the width factor, which falls back to 1.
            if (fd.GetElement(te.GetTypeId()) is ElementType tipo)
            {
                t.Fuente    = tipo.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString();
                t.Tam       = tipo.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0;
                t.Negrita   = tipo.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.AsInteger() ?? 0;
                t.Cursiva   = tipo.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.AsInteger() ?? 0;
                t.Color     = tipo.get_Parameter(BuiltInParameter.LINE_COLOR)?.AsInteger() ?? 0;
                t.Fondo     = tipo.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.AsInteger() ?? 0;
                t.FactorAncho = tipo.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1;
            }
            return t;
        }

        // ------------------------------------------------------------ la pasada

        /// <summary>
        /// Redibuja en el proyecto las cabezas que aún no están cargadas.
        /// Devuelve un mensaje por cabeza.
        /// </summary>
        public static List<string> Preparar(Document doc, PaqueteModelo paq,
                                            string carpetaCache)
        {
            // Gets one line per head that is built or fails; heads that are already loaded add
            // nothing.
            var resultado = new List<string>();
            foreach (CabezaDto d in paq.Cabezas.Values)
            {
                try
                {
                    // ¿Está ya? Se busca por el nombre de la familia.
                    var cargadas = new FilteredElementCollector(doc)
                        .OfClass(typeof(Family)).Cast<Family>().ToList();
                    // A family with the same name, compared case-insensitively, counts as loaded,
                    // and that head is skipped without a message.
                    if (cargadas.Any(f => string.Equals(f.Name, d.Familia,
                                                        StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // Se parte de una familia editable del proyecto con la MISMA
                    // categoría que el dibujo de origen.
                    Family basePlano = cargadas.FirstOrDefault(f2 =>
                                            f2.IsEditable
                                            && f2.FamilyCategory != null
                                            && ModelExtensions.ElementIdToLong(f2.FamilyCategory.Id) == d.CategoriaId);
                    // With no editable family of the same category to start from, the head is
                    // reported and the model keeps the symbol it already has.
                    if (basePlano is null)
                    {
                        resultado.Add("Símbolo de cabeza «" + d.Familia + "»: este proyecto no "
                            + "tiene ninguna cabeza de esa clase de la que partir; los niveles "
                            + "o rejillas usan el símbolo de la plantilla.");
                        continue;
                    }
                    // A null warning means success. The counts in the message are those stored in
                    // the package, not the pieces actually created.
                    string aviso = Construir(doc, basePlano, d, carpetaCache);
                    resultado.Add(aviso is null
                        ? string.Format("Símbolo de cabeza «{0}»: redibujado en esta versión " +
                            "({1} líneas, {2} regiones, {3} textos).",
                            d.Familia, d.Curvas.Count, d.Regiones.Count, d.Textos.Count)
                        : "Símbolo de cabeza «" + d.Familia + "»: " + aviso);
                }
                catch (Exception e)
                {
                    // An exception costs only this head: its message is reported and the loop
                    // continues with the next head.
                    resultado.Add("Símbolo de cabeza «" + d.Familia + "»: " + e.Message);
                }
            }
            return resultado;
        }

        /// <summary>
        /// Crea UNA cabeza a partir de una familia base del proyecto, la guarda en la
        /// carpeta de caché y la carga. Devuelve un aviso, o null si todo fue bien.
        /// </summary>
        private static string Construir(Document doc, Family base0, CabezaDto d,
                                        string carpetaCache)
        {
            Document fd = null;
            try
            {
                // All drawing happens in an editing copy of the base family; the copy is saved to
                // its own file before anything is loaded.
                fd = doc.EditFamily(base0);

                // La vista de dibujo del × Símbolo de cabeza.
                View vista = new FilteredElementCollector(fd)
                    .OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.DrawingSheet);
                // Without a drawing view there is nowhere to place detail curves or notes. The
                // finally block still closes the copy.
                if (vista is null)
                    return "la cabeza de la plantilla no tiene vista de dibujo.";

                // Counts curves, regions and texts that could not be recreated; the final warning
                // reports the total.
                int fallos = 0;
                using (var tr = new Transaction(fd, "Evvilin: símbolo de cabeza"))
                {
                    // Failures raised while the transaction commits are passed to
                    // SilenciadorFamilia, and they are cleared if the transaction rolls back.
                    FailureHandlingOptions opf = tr.GetFailureHandlingOptions();
                    opf.SetFailuresPreprocessor(new SilenciadorFamilia());
                    opf.SetClearAfterRollback(true);
                    tr.SetFailureHandlingOptions(opf);
                    tr.Start();

                    // Lo que ya había (líneas, regiones y notas de texto) sale fuera:
                    // escribir encima sin borrar duplicaría.
                    foreach (ElementId id in new FilteredElementCollector(fd)
                        .WhereElementIsNotElementType().ToElements()
                        .Where(e => e is FilledRegion || e is TextNote
                            || (e is CurveElement ck && ck.Category != null
                                && ModelExtensions.ElementIdToLong(ck.Category.Id) != (int)BuiltInCategory.OST_SketchLines))
                        .Select(e => e.Id).ToList())
                    {
                        // Each id is looked up again first, because deleting one element may
                        // already have removed others in the list.
                        try { if (fd.GetElement(id) != null) fd.Delete(id); }
                        catch (Exception e)
                        {
                            ErrorLogger.LogException(
                                "MelmeBex", "PuenteCabezas.Borrar", e);
                        }
                    }

                    // One stored curve can expand to several Revit curves through Curvas.
                    foreach (CurvaDto cd in d.Curvas)
                    {
                        foreach (Curve c in Curvas(cd))
                        {
                            // A curve that fails to draw is counted and logged, and drawing
                            // continues with the next curve.
                            try { fd.FamilyCreate.NewDetailCurve(vista, c); }
                            catch (Exception e)
                            {
                                fallos++;
                                ErrorLogger.LogException(
                                    "MelmeBex", "PuenteCabezas.Curva", e);
                            }
                        }
                    }
                    foreach (RegionCabezaDto rd in d.Regiones)
                    {
                        try
                        {
                            // Every loop is rebuilt from its curves; any exception while building
                            // or creating the region counts the whole region as one failure.
                            var bucles = rd.Bucles.Select(b => CurveLoop.Create(
                                    b.SelectMany(Curvas).ToList())).ToList();
                            // A region with no loops is skipped and not counted.
                            if (bucles.Count > 0)
                                FilledRegion.Create(fd, TipoRegion(fd, rd.Color),
                                    vista.Id, bucles);
                        }
                        catch (Exception e)
                        {
                            fallos++;
                            ErrorLogger.LogException(
                                "MelmeBex", "PuenteCabezas.Region", e);
                        }
                    }

                    // Los textos con rol reutilizan las etiquetas de la familia base;
                    // los demás se crean como notas de texto en la vista.
                    var parametros = fd.FamilyManager.Parameters.Cast<FamilyParameter>().ToList();
                    // Labels are collected after the clean-up. Because the clean-up deleted only
                    // text notes, these are the base family's own labels.
                    var etiquetas = new FilteredElementCollector(fd)
                        .OfClass(typeof(TextElement)).Cast<TextElement>()
                        .Where(x => !(x is TextNote)).ToList();
                    // usadas makes sure each base label takes at most one source text.
                    var usadas = new HashSet<ElementId>();
                    foreach (TextoCabezaDto td in d.Textos)
                    {
                        try
                        {
                            // Estimates the prefix width as characters × size × 0.72 × width
                            // factor. For example, a 3-character prefix at size 0.01 and factor 1
                            // gives 3 × 0.01 × 0.72 = 0.0216.
                            double ancho = td.Prefijo.Length * td.Tam * 0.72
                                           * (td.FactorAncho > 0 ? td.FactorAncho : 1);
                            var pos = PuenteGeometria.ToXyz(td.Pos);
                            // A null role means the source text was a text note, so it is
                            // recreated as a note with its full text, at its position and with its
                            // alignment.
                            if (td.Rol is null)
                            {
                                Fijo(fd, vista, td, td.Texto, pos, td.Alineacion);
                                continue;
                            }
                            // Returns null once every label is used; the text is then counted as a
                            // failure.
                            TextElement et = Etiqueta(td.Rol, etiquetas, parametros, usadas);
                            if (et is null)
                            {
                                fallos++;
                                continue;
                            }
                            usadas.Add(et.Id);
                            try   // la fuente, negrita, color y fondo van en el TIPO
                            {
                                // The label is switched to a type that carries the source font and
                                // style, because those settings live on the type and not on the
                                // label.
                                et.ChangeTypeId(TipoTexto(fd,
                                    fd.GetElement(et.GetTypeId()) as ElementType, td));
                            }
                            catch (Exception e)
                            {
                                ErrorLogger.LogException(
                                    "MelmeBex", "PuenteCabezas.TipoEtiqueta", e);
                            }
                            // The stored integer is cast back to the same enum it was read from.
                            try { et.HorizontalAlignment = (HorizontalTextAlignment)td.Alineacion; }
                            catch (Exception e)
                            {
                                ErrorLogger.LogException(
                                    "MelmeBex", "PuenteCabezas.Alineacion", e);
                            }
                            // A width of zero or less is not applied, so the label keeps its own
                            // width.
                            try { if (td.Ancho > 0) et.Width = td.Ancho; }
                            catch (Exception e)
                            {
                                ErrorLogger.LogException(
                                    "MelmeBex", "PuenteCabezas.Ancho", e);
                            }
                            // Regenerating first makes et.Coord reflect the type, alignment and
                            // width changes before the move is worked out.
                            fd.Regenerate();   // el ancho real del texto ya resuelto
                            bool izdo = td.Alineacion == 0;
                            // Only when the alignment is 0 (izdo) and the prefix is not blank does
                            // the label shift right by the estimated prefix width, leaving room
                            // for the prefix. For example, pos (0,0,0) with ancho 0.0216 gives
                            // destino (0.0216,0,0).
                            XYZ destino = izdo && td.Prefijo.Trim().Length > 0
                                ? pos + new XYZ(ancho, 0, 0) : pos;
                            // The move is relative, so it is the gap between the target and the
                            // label's current position; a zero gap skips the move.
                            XYZ mover = destino - et.Coord;
                            if (!mover.IsZeroLength())
                                ElementTransformUtils.MoveElement(fd, et.Id, mover);
                            // el PREFIJO va a la izquierda con el mismo tamaño y la misma fuente
                            if (td.Prefijo.Trim().Length > 0)
                            {
                                // For alignment 0 the prefix starts at pos. Otherwise it moves
                                // left by ancho plus half of td.Ancho when the alignment is 2, or
                                // plus the whole of td.Ancho for any other value.
                                XYZ broche = izdo ? pos
                                    : pos - new XYZ(ancho + (td.Alineacion == 2 ? td.Ancho / 2 : td.Ancho), 0, 0);
                                // The prefix becomes a separate left-aligned note, with trailing
                                // spaces trimmed, in the same formatting as the label.
                                Fijo(fd, vista, td, td.Prefijo.TrimEnd(), broche, 0);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any error on this text counts as one failure, and the remaining
                            // texts are still placed.
                            fallos++;
                            ErrorLogger.LogException(
                                "MelmeBex", "PuenteCabezas.Texto", e);
                        }
                    }
                    // Las etiquetas que no se usaron se borran.
                    foreach (TextElement x in etiquetas.Where(x => !usadas.Contains(x.Id)))
                        try { fd.Delete(x.Id); }
                        catch (Exception e)
                        { ErrorLogger.LogException("MelmeBex", "PuenteCabezas.EtiquetaSobrante", e); }

                    // El tipo de la cabeza lleva el nombre del símbolo de origen; se
                    // renombra SOLO si hace falta.
                    FamilyManager fm = fd.FamilyManager;
                    // With no current type, one is created under the cleaned source symbol name. A
                    // type whose name differs from the source, ignoring case, is renamed; a
                    // matching name is left as it is.
                    try
                    {
                        if (fm.CurrentType is null)
                            fm.NewType(Nombres.Limpio(d.Simbolo));
                        else if (!string.Equals(fm.CurrentType.Name, d.Simbolo,
                                                StringComparison.OrdinalIgnoreCase))
                            fm.RenameCurrentType(Nombres.Limpio(d.Simbolo));
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.LogException(
                            "MelmeBex", "PuenteCabezas.NombreTipo", e);
                    }

                    // If the commit does not end as Committed, nothing is saved, and the warning
                    // explains that the existing symbol stays.
                    if (tr.Commit() != TransactionStatus.Committed)
                        return "Revit no aceptó el dibujo; se usa el símbolo de la plantilla.";
                }

                // Guardada como archivo con el nombre de la familia, sin caracteres
                // no válidos.
                System.IO.Directory.CreateDirectory(carpetaCache);
                // Characters that are invalid in file names become '_'. For example, "A/B" is
                // saved as "A_B.rfa", and a name that is empty after trimming becomes
                // "Cabeza.rfa".
                char[] invalidos = System.IO.Path.GetInvalidFileNameChars();
                string sano = new string(d.Familia
                    .Select(ch => invalidos.Contains(ch) ? '_' : ch).ToArray()).Trim();
                string rfa = System.IO.Path.Combine(carpetaCache,
                    (sano.Length == 0 ? "Cabeza" : sano) + ".rfa");
                // Overwriting lets later runs replace the cached file of the same head.
                fd.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true });
                // fd is set to null after closing so that the finally block does not close it a
                // second time.
                fd.Close(false);
                fd = null;

                // Se carga en el proyecto y, si quedó con otro nombre, se le devuelve
                // el de la familia de origen.
                Family fs = PuenteFamilias.CargarArchivo(doc, rfa);
                // If loading fails, the head is reported and the model keeps the symbol it already
                // has.
                if (fs is null)
                    return "no se pudo cargar en el proyecto; se usa el símbolo de la plantilla.";
                // Loading names the family after its file, so a cleaned name such as "A_B" is
                // renamed back to "A/B". This comparison is exact, unlike the case-insensitive
                // check in Preparar.
                if (!string.Equals(fs.Name, d.Familia, StringComparison.Ordinal))
                {
                    using (var tr = new Transaction(doc, "Evvilin: nombre de cabeza"))
                    {
                        tr.Start();
                        // A failed rename is rolled back and logged. The head still counts as
                        // redrawn, just under the file's name.
                        try { fs.Name = d.Familia; tr.Commit(); }
                        catch (Exception e)
                        { tr.RollBack(); ErrorLogger.LogException(
                            "MelmeBex", "PuenteCabezas.Nombre", e); }
                    }
                }
                // Returns null only when every piece was recreated.
                return fallos > 0
                    ? string.Format("redibujado, pero {0} piezas no se pudieron recrear.", fallos)
                    : null;
            }
            finally
            {
                // Closes the family copy without saving after an early return or an exception.
                try { fd?.Close(false); }
                catch (Exception e)
                {
                    ErrorLogger.LogException(
                        "MelmeBex", "PuenteCabezas.CerrarDestino", e);
                }
            }
        }

        /// <summary>
        /// Kind "C" with two points is rebuilt as a full arc from 0 to 2π in the XY plane, with
        /// radius Points[1][0]. Every other curve goes through PuenteGeometria.Curvas.
        /// </summary>
        private static List<Curve> Curvas(CurvaDto d)
        {
            if (d.Kind == "C" && d.Points.Count == 2)
                return new List<Curve> {
                    Arc.Create(PuenteGeometria.ToXyz(d.Points[0]), d.Points[1][0], 0, 2 * Math.PI,
                               XYZ.BasisX, XYZ.BasisY),
                };
            return PuenteGeometria.Curvas(d);
        }

        /// <summary>
        /// La etiqueta de UN parámetro de la cabeza: la libre que lleva su nombre en
        /// el texto y, a falta de ella, la primera libre.
        /// </summary>
        private static TextElement Etiqueta(string rol, List<TextElement> etiquetas,
                                            List<FamilyParameter> parametros,
                                            HashSet<ElementId> usadas)
        {
            // Only labels not yet used by an earlier text are candidates.
            var libres = etiquetas.Where(e => !usadas.Contains(e.Id)).ToList();
            // For a "b:" role, the number picks the built-in family parameter, and the first free
            // label whose text contains that parameter's name is chosen.
            if (rol.StartsWith("b:", StringComparison.Ordinal)
                && int.TryParse(rol.Substring(2), out int bip))
            {
                FamilyParameter fp = parametros.FirstOrDefault(p =>
                    p.Definition is InternalDefinition id && (int)id.BuiltInParameter == bip);
                TextElement t = fp is null ? null
                    : libres.FirstOrDefault(e => (e.Text ?? "")
                        .IndexOf(fp.Definition.Name, StringComparison.OrdinalIgnoreCase) >= 0);
                if (t != null)
                    return t;
            }
            // Any other role, or a "b:" role with no match, takes the first free label; the result
            // is null when none are left.
            return libres.FirstOrDefault();
        }

        /// <summary>Un TEXTO FIJO libre, con la alineación indicada.</summary>
        private static void Fijo(Document fd, View vista, TextoCabezaDto td,
                                 string texto, XYZ pos, int alineacion)
        {
            // Blank text produces no note, so a whitespace-only prefix or text is skipped.
            if (string.IsNullOrWhiteSpace(texto))
                return;
            // Any text note type in the family serves as the base that TipoTexto duplicates.
            ElementType tipo1 = new FilteredElementCollector(fd)
                .OfClass(typeof(TextNoteType)).Cast<ElementType>().FirstOrDefault();
            if (tipo1 is null)
                return;
            // The note gets the formatted type and the alignment given by the caller, which is not
            // always td.Alineacion.
            var op = new TextNoteOptions(TipoTexto(fd, tipo1, td))
            { HorizontalAlignment = (HorizontalTextAlignment)alineacion };
            TextNote.Create(fd, vista.Id, pos, texto, op);
        }

        /// <summary>
        /// El tipo de TEXTO de la cabeza con la fuente, el tamaño y el estilo del
        /// origen. Reutiliza un tipo nuestro si ya existe.
        /// </summary>
        private static ElementId TipoTexto(Document fd, ElementType base0,
                                           TextoCabezaDto td)
        {
            // With no base type, the invalid id is returned and nothing is duplicated.
            if (base0 is null)
                return ElementId.InvalidElementId;
            // The name encodes the font, the size in millimetres (Revit stores lengths in feet,
            // ×304.8), the bold, italic and background digits, the colour and the width factor. Invariant
            // formatting keeps the decimal point stable, so equal formatting always yields the
            // same name.
            string nombre = FormattableString.Invariant(
                $"Evvilin {td.Fuente} {(td.Tam * 304.8):0.##} {td.Negrita}{td.Cursiva}{td.Fondo} {td.Color} {td.FactorAncho}");
            // The search is limited to the base type's own class, so label types and text note
            // types with the same name are kept apart.
            ElementType existente = new FilteredElementCollector(fd)
                .OfClass(base0.GetType()).Cast<ElementType>()
                .FirstOrDefault(x => x.Name == nombre);
            if (existente != null)
                return existente.Id;
            // A new type is duplicated only when no type of that name exists, so repeated texts
            // with the same style share one type.
            ElementType t = base0.Duplicate(nombre);
            // Missing or read-only parameters are skipped, and each error is logged on its own, so
            // one failing setting does not stop the rest.
            void Poner(BuiltInParameter bip, Action<Parameter> accion)
            {
                try
                {
                    Parameter p = t.get_Parameter(bip);
                    if (p != null && !p.IsReadOnly)
                        accion(p);
                }
                catch (Exception e)
                {
                    ErrorLogger.LogException(
                        "MelmeBex", "PuenteCabezas.ParamTexto", e);
                }
            }
            // An empty font name keeps the font of the duplicated base type.
            if (!string.IsNullOrEmpty(td.Fuente))
                Poner(BuiltInParameter.TEXT_FONT, p => p.Set(td.Fuente));
            // A zero size means no size was read, so the base type's size is kept.
            if (td.Tam > 0)
                Poner(BuiltInParameter.TEXT_SIZE, p => p.Set(td.Tam));
            Poner(BuiltInParameter.TEXT_STYLE_BOLD, p => p.Set(td.Negrita));
            Poner(BuiltInParameter.TEXT_STYLE_ITALIC, p => p.Set(td.Cursiva));
            Poner(BuiltInParameter.LINE_COLOR, p => p.Set(td.Color));
            Poner(BuiltInParameter.TEXT_BACKGROUND, p => p.Set(td.Fondo));
            // A zero or negative width factor keeps the base type's value.
            if (td.FactorAncho > 0)
                Poner(BuiltInParameter.TEXT_WIDTH_SCALE, p => p.Set(td.FactorAncho));
            return t.Id;
        }

        /// <summary>
        /// El tipo de REGIÓN de la cabeza: el del color del origen, con el patrón
        /// sólido si lo hay.
        /// </summary>
        private static ElementId TipoRegion(Document fd, byte[] color)
        {
            // All region types are gathered once: to look up a name and to pick a base to
            // duplicate.
            List<FilledRegionType> tipos = new FilteredElementCollector(fd)
                .OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            // A missing colour, or one without exactly three components, becomes black.
            Color c = color != null && color.Length == 3
                ? new Color(color[0], color[1], color[2]) : new Color(0, 0, 0);
            // The name comes from the RGB values, for example "… 255,0,0" for red, so each colour
            // maps to a single reused type.
            string nombre = FormattableString.Invariant($"Evvilin {c.Red},{c.Green},{c.Blue}");
            FilledRegionType existente = tipos.FirstOrDefault(x => x.Name == nombre);
            if (existente != null)
                return existente.Id;
            // A new colour duplicates the first region type in the family.
            FilledRegionType t = (FilledRegionType)tipos[0].Duplicate(nombre);
            // The solid fill pattern is used if the family has one; otherwise the pattern copied
            // from the base type is kept.
            FillPatternElement solido = new FilteredElementCollector(fd)
                .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(x => x.GetFillPattern().IsSolidFill);
            if (solido != null)
                t.ForegroundPatternId = solido.Id;
            t.ForegroundPatternColor = c;
            return t.Id;
        }

        /// <summary>
        /// The order matters: FamiliaDe and Leer try the level head tag before the grid head tag.
        /// </summary>
        private static readonly BuiltInParameter[] ParamsCabeza = {
            BuiltInParameter.LEVEL_HEAD_TAG,
            BuiltInParameter.GRID_HEAD_TAG,
        };
    }
}
