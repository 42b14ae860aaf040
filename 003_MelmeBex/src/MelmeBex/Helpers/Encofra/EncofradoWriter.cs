/*
 * Creates formwork pieces as DirectShapes, one solid each, and keeps every piece in an in-memory
 * list so it can later be trimmed against the building model, trimmed against other pieces,
 * drilled, split or deleted. Each piece is tagged as element key|piece key|host key. That tag lets
 * a later run find earlier pieces by host with PiezasPrevias, which runs before the transaction
 * starts. SustituirPrevias then replaces them once the new pieces exist. Crear writes the DRAW_*
 * parameters, and every change of shape rewrites the ones that change. The counts, effective
 * dimensions and contact areas kept in the list feed the summaries, the contact area and the
 * timber cut list that Informar shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Annotations;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Models.Encofra;
using MelmeBex.Models.Encofra.Diseno;
using Diagnostics2;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Crea las piezas de un encofrado como DirectShape de la categoría indicada (un sólido por pieza),
    /// marcadas en su ApplicationDataId con su <see cref="ElementoEncofrado"/>/<see cref="PiezaEncofrado"/> y
    /// el anfitrión, y les escribe los parámetros compartidos <c>DRAW_*</c> con las dimensiones efectivas con
    /// las que se dibujaron, de modo que se puedan cuantificar sin depender de su bounding box.
    /// </summary>
    public sealed class EncofradoWriter
    {
        private readonly Document _doc;
        private readonly ElementoEncofrado _elemento;
        private readonly ElementId _categoryId;
        private readonly ElementId _materialId;
        /// <summary>
        /// Pieces per type. Crear adds one, Descartar takes one away but never goes below zero, and
        /// Total adds up all the values.
        /// </summary>
        private readonly Dictionary<PiezaEncofrado, int> _contadores = new Dictionary<PiezaEncofrado, int>();

        /// <summary>
        /// Builds up over every RecortarContraModelo call made on this writer; it is never reset,
        /// so the logged figure is a running total.
        /// </summary>
        private int _recortadasContraAnfitrion;
        /// <summary>
        /// Makes sure the warning about unbound DRAW_* parameters is logged at most once per
        /// writer, however many pieces are created.
        /// </summary>
        private bool _avisoParametrosEmitido;
        /// <summary>
        /// Id of the material used for the wood grain. ConVeta looks it up on first use and again
        /// while it is still invalid.
        /// </summary>
        private ElementId _madera;

        /// <summary>
        /// Si está desactivado, el recorte contra el modelo no recoge obstáculos del documento; sólo se
        /// recorta contra los anfitriones.
        /// </summary>
        public bool RespetarModelo { get; set; } = true;

        /// <summary>
        /// Every live piece in creation order. Trimming replaces its Solid and Bbox, Descartar
        /// removes it, and Desdoblar appends new ones through Crear.
        /// </summary>
        private readonly List<PiezaCreada> _creadas = new List<PiezaCreada>();
        /// <summary>
        /// Ids of every DirectShape made by Crear. Blindar hands this set to the transaction's
        /// failure handling.
        /// </summary>
        private readonly HashSet<long> _propios = new HashSet<long>();

        /// <summary>
        /// Warnings shown in both summaries. If any exist, the final dialog is raised to warning
        /// level.
        /// </summary>
        private readonly List<string> _advertencias = new List<string>();

        /// <summary>Memoria que acompaña al resumen.</summary>
        private string _memoria;

        /// <summary>
        /// Anotaciones sobre por qué faltan partes o el dibujo no ha quedado entero. Se acumulan y se
        /// muestran con el resumen.
        /// </summary>
        public IReadOnlyList<string> Advertencias => _advertencias;

        /// <summary>
        /// Blank text and exact duplicates are dropped, so a warning raised once per host or per
        /// piece still appears only once.
        /// </summary>
        public void Advertir(string mensaje)
        {
            if (!string.IsNullOrWhiteSpace(mensaje) && !_advertencias.Contains(mensaje))
                _advertencias.Add(mensaje);
        }

        /// <summary>
        /// Blank text leaves any earlier memoria in place. A later non-blank text replaces it.
        /// </summary>
        public void AdjuntarMemoria(string memoria)
        {
            if (!string.IsNullOrWhiteSpace(memoria)) _memoria = memoria;
        }
        /// <summary>
        /// Host key written into the tag of each new piece. It stays "0" until ParaAnfitrion is
        /// called.
        /// </summary>
        private string _anfitrion = "0";

        /// <summary>
        /// Written to DRAW_ANFITRION and DRAW_EJE. Both stay empty when the host was given only by
        /// key.
        /// </summary>
        private string _marcaAnfitrion = string.Empty;
        private string _ejeAnfitrion = string.Empty;

        /// <summary>
        /// A null materialId becomes InvalidElementId, which AsignarMaterial takes to mean no
        /// material is set.
        /// </summary>
        public EncofradoWriter(Document doc, ElementoEncofrado elemento, ElementId categoryId, ElementId materialId = null)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _elemento = elemento;
            _categoryId = categoryId;
            _materialId = materialId ?? ElementId.InvalidElementId;
        }

        // Con qué anfitrión se están dibujando las piezas ahora.
        public string AnfitrionActual => _anfitrion;

        /// <summary>
        /// Empieza a dibujar para otro anfitrión: las piezas que se creen a partir de aquí llevan su clave,
        /// su marca y su eje.
        /// </summary>
        public void ParaAnfitrion(LinkedElementContext ctx)
        {
            // Only pieces created after this call take the new host. Pieces already created keep
            // their own copies of key, mark and axis in PiezaCreada.
            _anfitrion = ctx.ClaveAnfitrion;
            _marcaAnfitrion = EncofradoUbicacion.MarcaDe(ctx?.Element);
            _ejeAnfitrion = EncofradoUbicacion.EjeDe(_doc, ctx?.Element);
        }

        /// <summary>
        /// Sólo la clave, cuando no hay elemento del que leer una marca o un eje. Borra la marca y el eje del
        /// anfitrión anterior.
        /// </summary>
        public void ParaAnfitrion(string claveAnfitrion)
        {
            _anfitrion = claveAnfitrion ?? "0";
            _marcaAnfitrion = string.Empty;
            _ejeAnfitrion = string.Empty;
        }

        /// <summary>
        /// For example, element key W, piece key P and host key H give "W|P|H". AnfitrionDe and
        /// ElementoDe split the tag back apart on '|'.
        /// </summary>
        private string Marca(PiezaEncofrado pieza) =>
            EncofradoSchema.Key(_elemento) + "|" + EncofradoSchema.Key(pieza) + "|" + _anfitrion;

        private static readonly char[] SEP = { '|' };

        /// <summary>Clave del anfitrión de un ApplicationDataId de tres tramos; null si no la lleva.</summary>
        private static string AnfitrionDe(string applicationDataId)
        {
            // A missing tag means the shape belongs to no host.
            if (string.IsNullOrEmpty(applicationDataId)) return null;
            string[] t = applicationDataId.Split(SEP);
            // Only tags with exactly three segments carry a host. A host key that itself contains
            // '|' would give more segments and come back as null.
            return t.Length == 3 ? t[2] : null;
        }

        private static string ElementoDe(string applicationDataId)
        {
            if (string.IsNullOrEmpty(applicationDataId)) return null;
            // The element key is the first segment, whatever the number of segments; a tag without
            // '|' is returned whole.
            return applicationDataId.Split(SEP)[0];
        }

        /// <summary>Número de piezas de un tipo dado tras crearlas.</summary>
        public int Cuenta(PiezaEncofrado pieza)
        {
            // Types that were never created, or were created and then all discarded, return 0.
            return _contadores != null && _contadores.TryGetValue(pieza, out int n) ? n : 0;
        }

        /// <summary>Total de piezas creadas.</summary>
        public int Total => _contadores != null ? _contadores.Values.Sum() : 0;

        /// <summary>Resumen multilínea "Pieza → cantidad", ordenado por cantidad descendente.</summary>
        public string Resumen()
        {
            if (_contadores == null || _contadores.Count == 0) return string.Empty;

            var sb = new StringBuilder();
            // Each line has the localized name padded on the right to 18 characters, followed by
            // the count. Types with the most pieces come first.
            foreach (var kv in _contadores.OrderByDescending(k => k.Value))
                sb.AppendLine($"{NombrePiezaLocalizado(kv.Key),-18} {kv.Value}");
            // Removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// El resumen como se muestra tras colocar: elementos procesados, piezas, advertencias, memoria, área
        /// de contacto y despiece.
        /// </summary>
        public string ResumenCompleto(int procesados, int totalElementos, int reemplazadas)
        {
            // The sections go in this order: processed elements, replaced pieces, per-type lines,
            // total, warnings, memoria, contact area, then cut list.
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(Localization.Lang.Get("Encofra_ElementsProcessed"), procesados, totalElementos));
            // The replaced-pieces line appears only when this run deleted earlier pieces.
            if (reemplazadas > 0)
                sb.AppendLine(string.Format(Localization.Lang.Get("Encofra_PiecesReplaced"), reemplazadas));
            sb.AppendLine();
            sb.AppendLine(Resumen());
            sb.AppendLine();
            sb.AppendLine(string.Format(Localization.Lang.Get("Encofra_TotalPieces"), Total));
            if (_advertencias.Count > 0)
            {
                sb.AppendLine();
                foreach (string a in _advertencias) sb.AppendLine(a ?? "");
            }
            if (!string.IsNullOrEmpty(_memoria))
            {
                sb.AppendLine();
                sb.AppendLine("────────────────────────────────────────");
                sb.AppendLine(_memoria);
            }
            // The contact-area and cut-list sections catch their own errors, so the summary text
            // is still returned if either one fails.
            AppendAreaContacto(sb);
            AppendDespiece(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Añade el área de contacto en m². Se omite cuando no queda ninguna superficie de contacto.
        /// </summary>
        private void AppendAreaContacto(StringBuilder sb)
        {
            try
            {
                double m2 = AreaContactoM2();
                // Values up to 0.0001 m² count as no contact surface, and the section is left out.
                if (m2 <= 0.0001) return;
                sb.AppendLine();
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.Lang.Get("Encofra_ContactAreaFmt"), m2));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "EncofradoWriter.AppendAreaContacto", ex);
            }
        }

        /// <summary>
        /// Despiece de las piezas de madera al pie del resumen: perfil, barras y aprovechamiento por tipo, y
        /// los totales. Si no queda ninguna línea no añade nada.
        /// </summary>
        private void AppendDespiece(StringBuilder sb)
        {
            try
            {
                // The cut list is rebuilt from the current wood pieces against the default
                // catalogue each time it is needed. ResumenBreve builds it again in the same way.
                ReporteDespiece r = DespieceEncofrado.Generar(PiezasMadera(),
                    CatalogoEncofrado.PorDefecto(), 0.003);
                // With no cut lines, the header, the totals and the extra counts are all left out.
                if (r.Lineas.Count == 0) return;

                sb.AppendLine();
                sb.AppendLine(Localization.Lang.Get("Encofra_CutListHeader"));
                foreach (LineaDespiece l in r.Lineas)
                    sb.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Localization.Lang.Get("Encofra_CutListLineFmt"),
                        l.Perfil, l.BarrasCompradas, l.PiezasCortadas, l.Aprovechamiento * 100.0));
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.Lang.Get("Encofra_CutListTotalFmt"),
                    r.TotalBarras, r.MermaTotalM, r.CostoTotal));
                // The counts of long pieces and of pieces without a profile are added only when
                // they are positive.
                if (r.PiezasLargas > 0) sb.AppendLine(string.Format(Localization.Lang.Get("Encofra_CutListLongFmt"), r.PiezasLargas) ?? "");
                if (r.PiezasSinPerfil > 0) sb.AppendLine(string.Format(Localization.Lang.Get("Encofra_CutListNoProfileFmt"), r.PiezasSinPerfil) ?? "");
            }
            catch (Exception ex)
            {
                // A failure logs only the message as a warning, and the rest of the summary
                // carries on.
                EncofradoUtils.Log("EncofradoWriter", $"Despiece omitido: {ex.Message}",
                    EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Las piezas de madera creadas, con sus dimensiones efectivas, para el despiece.
        /// </summary>
        private IEnumerable<PiezaParaDespiece> PiezasMadera()
        {
            // Lazy sequence: it reads _creadas again on each enumeration, so it always reflects
            // the latest trims and deletions.
            foreach (PiezaCreada pc in _creadas)
            {
                // Emptied pieces and pieces that are not wood are left out of the cut list.
                if (pc.Solid == null || !EncofradoSchema.EsMadera(pc.Pieza)) continue;
                // Thickness and height in feet are multiplied by 12 to give inches, so 0.125 ft
                // gives 1.5 in. Length is converted to metres, so 10 ft gives 3.048 m.
                DimensionesPieza dims = DimsEfectivas(pc);
                yield return new PiezaParaDespiece
                {
                    Tipo = EncofradoSchema.Key(pc.Pieza),
                    EspesorIn = dims.Espesor * 12.0,
                    AlturaIn = dims.Altura * 12.0,
                    LongitudM = EncofradoUtils.FeetToMeters(dims.Longitud),
                };
            }
        }

        /// <summary>
        /// Deja el resumen en el registro, línea a línea, para poder copiarlo.
        /// </summary>
        public static void RegistrarResumen(string prefijo, string resumen)
        {
            // A blank summary logs nothing.
            if (string.IsNullOrWhiteSpace(resumen)) return;
            // Carriage returns are removed before splitting on '\n', so both CRLF and LF text give
            // the same lines. Empty lines are skipped.
            foreach (string line in resumen.Replace("\r", string.Empty).Split('\n'))
                if (!string.IsNullOrWhiteSpace(line))
                    EncofradoUtils.Log(prefijo, line, EncofradoUtils.LogLevel.Info);
        }

        private static string NombrePiezaLocalizado(PiezaEncofrado pieza)
        {
            // Looks up a resource named after the piece key.
            string l = Localization.Lang.Get("Encofra_Piece_" + EncofradoSchema.Key(pieza));
            // A result starting with "[" is taken as untranslated, and the schema's plural name is
            // used instead.
            return l.StartsWith("[", StringComparison.Ordinal) ? EncofradoSchema.NombrePlural(pieza) : l;
        }

        /// <summary>
        /// Coloca un sólido como DirectShape, marcándolo con su tipo, subtipo y dimensiones efectivas.
        /// </summary>
        /// <param name="solid">Forma de la pieza en coordenadas de mundo.</param>
        /// <param name="dims">Dimensiones efectivas del emisor; si no se pasan se derivan de la bounding box del sólido en mundo.</param>
        /// <param name="materialOverride">Material a usar en lugar del por defecto.</param>
        /// <param name="areaContacto">Superficie de contacto de esta pieza, ya recortada; si no se pasa se calcula por el tipo.</param>
        public DirectShape Crear(Solid solid, PiezaEncofrado pieza, string subtipo = null, DimensionesPieza? dims = null,
            ElementId materialOverride = null, double? areaContacto = null)
        {
            // Null or practically empty solids are not created. Null is returned and nothing is
            // counted.
            if (solid == null || solid.Volume <= 1e-9) return null;

            DirectShape ds = null;
            try
            {
                // Creating the element, its shape, its name and its tag share one try. If any of
                // them throws, the element already created is deleted, null is returned and the
                // piece is neither counted nor recorded.
                ds = DirectShape.CreateElement(_doc, _categoryId);
                // Orienta la veta de la madera en la forma.
                ds.SetShape(new GeometryObject[] { ConVeta(solid) });
                // The element name is the subtype when one is given, otherwise the plural name of
                // the piece type.
                ds.SetName(subtipo ?? EncofradoSchema.NombrePlural(pieza));
                // PiezasExistentes recognises pieces later by this fixed ApplicationId and by the
                // tag written on the next line.
                ds.ApplicationId = "EVVILIN_ENCOFRADO";
                ds.ApplicationDataId = Marca(pieza);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log("EncofradoWriter", $"No se pudo crear {EncofradoSchema.Key(pieza)} de {EncofradoSchema.Key(_elemento)}: {ex.Message}",
                    EncofradoUtils.LogLevel.Warning);
                try { if (ds != null && ds.IsValidObject) _doc.Delete(ds.Id); }
                catch (Exception ex2) { ErrorLogger.LogException("Encofra", "EncofradoWriter.Crear", ex2); }
                return null;
            }
            // Parameters and material go on after the element exists. Each swallows its own
            // errors, so the piece is still counted and recorded if they fail.
            EscribirParametros(ds, solid, pieza, subtipo, dims, areaContacto);
            AsignarMaterial(ds, materialOverride ?? _materialId);

            // Cuenta returns 0 for a type that is not yet in the dictionary, so the first piece of
            // a type stores 1.
            _contadores[pieza] = Cuenta(pieza) + 1;
            _propios.Add(ModelExtensions.ElementIdToLong(ds.Id));
            // The host state is copied at this moment. Orden is the list position at creation and
            // is passed to EncofradoSchema.Recorta. VolumenOriginal is the base for later volume
            // scaling.
            _creadas.Add(new PiezaCreada { Orden = _creadas.Count, Ds = ds, Solid = solid, Pieza = pieza, DimsExplicitas = dims,
                VolumenOriginal = solid.Volume, AreaExplicita = areaContacto,
                Anfitrion = _anfitrion, MarcaAnfitrion = _marcaAnfitrion, EjeAnfitrion = _ejeAnfitrion, Subtipo = subtipo });
            return ds;
        }

        /// <summary>
        /// Aplica a la transacción el tratamiento de fallos para las piezas creadas por este writer.
        /// </summary>
        public void Blindar(Transaction tx) => _fallos = EncofraFallos.Aplicar(tx, _propios);
        /// <summary>
        /// Set by Blindar. If Blindar was not called it stays null, and Confirmar then shows only
        /// the generic rollback message.
        /// </summary>
        private EncofraFallos _fallos;

        /// <summary>
        /// Cierra la transacción; si no se ha podido confirmar, avisa del motivo.
        /// </summary>
        public bool Confirmar(Transaction tx)
        {
            // Cerrar gets a label built from the element key. On failure, the conflict message
            // with a reason is used only when the failure handler reported an error not caused by
            // these pieces and gave a non-blank reason.
            if (EncofraTransaccion.Cerrar(tx, $"EncofradoWriter.{EncofradoSchema.Key(_elemento)}"))
                return true;

            // Se dice qué cerró la transacción cuando se conoce el motivo.
            string motivo = _fallos != null && _fallos.ErrorAjeno && !string.IsNullOrWhiteSpace(_fallos.Motivo)
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                      Localization.Lang.Get("Encofra_RolledBackConflict"), _fallos.Motivo)
                : Localization.Lang.Get("Encofra_RolledBack");
            // The rollback is always reported in an error dialog, and false lets the caller stop.
            Dialogs.Show(Localization.Lang.Get("Btn_Encofrado"), motivo, Dialogs.MessageIcon.Error);
            return false;
        }

        /// <summary>
        /// Piezas ya colocadas de este elemento para los anfitriones dados, agrupadas por la clave de anfitrión
        /// de su <see cref="DirectShape.ApplicationDataId"/>. Se llama antes de <c>transaction.Start()</c>.
        /// </summary>
        /// <param name="anfitriones">
        /// Los anfitriones de la pasada. La clave que compara es la de
        /// <see cref="LinkedElementContext.ClaveAnfitrion"/>, la misma que escribe cada pieza.
        /// </param>
        public static Dictionary<string, List<ElementId>> PiezasPrevias(Document doc, ElementoEncofrado elemento,
            IEnumerable<LinkedElementContext> anfitriones)
        {
            // Host keys are compared exactly, with ordinal comparison, in the same way the tag was
            // written.
            var previas = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
            // With no document or no hosts, an empty dictionary is returned and nothing is
            // queried.
            if (doc == null || anfitriones == null) return previas;

            // Contexts without an element are ignored, so they can never match earlier pieces.
            var claves = new HashSet<string>(anfitriones
                .Where(a => a?.Element != null)
                .Select(a => a.ClaveAnfitrion), StringComparer.Ordinal);
            // Returns before the document query when no usable host remains.
            if (claves.Count == 0) return previas;

            // Only shapes of this element are read. Shapes whose tag has no three-segment host, or
            // whose host is not in this pass, are skipped.
            foreach (var ds in PiezasExistentes(doc, elemento))
            {
                string anfitrion = AnfitrionDe(ds.ApplicationDataId);
                if (anfitrion == null || !claves.Contains(anfitrion)) continue;

                // Each host's list is created the first time one of its pieces is found.
                if (!previas.TryGetValue(anfitrion, out var lista))
                {
                    lista = new List<ElementId>();
                    previas[anfitrion] = lista;
                }
                lista.Add(ds.Id);
            }

            return previas;
        }

        /// <summary>
        /// Borra las piezas previas de cada anfitrión para el que esta pasada ha creado piezas nuevas. Las de
        /// anfitriones sin piezas nuevas se conservan y se avisa de ello. Devuelve el número de piezas
        /// eliminadas.
        /// </summary>
        public int SustituirPrevias(Dictionary<string, List<ElementId>> previas)
        {
            // Must run after the new pieces are created, because it checks _creadas. For example,
            // if earlier pieces exist for hosts A and B but this pass created pieces only for A,
            // A's list is deleted and B is kept with one warning.
            if (previas == null || previas.Count == 0) return 0;

            int borradas = 0;
            int conservadas = 0;
            foreach (var kv in previas)
            {
                // Si esta pasada no ha generado nada para el anfitrión, su encofrado anterior se queda.
                bool vueltaACrear = _creadas.Any(p => p.Solid != null &&
                    string.Equals(p.Anfitrion, kv.Key, StringComparison.Ordinal));
                if (!vueltaACrear) { conservadas++; continue; }

                try
                {
                    // The whole list of one host is deleted in one call. If the call throws, none
                    // of that host's pieces are counted as deleted.
                    _doc.Delete(kv.Value);
                    borradas += kv.Value.Count;
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log("EncofradoWriter",
                        $"No se pudo borrar el encofrado previo de {kv.Key}: {ex.Message}",
                        EncofradoUtils.LogLevel.Warning);
                    Advertir(Localization.Lang.Get("Encofra_PreviousNotDeleted"));
                }
            }
            // A single warning gives how many hosts kept their earlier formwork.
            if (conservadas > 0)
                Advertir(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.Lang.Get("Encofra_PreviousKept"), conservadas));
            return borradas;
        }

        /// <summary>
        /// Comunicación al terminar la colocación: el texto de <see cref="ResumenCompleto"/> al registro y el
        /// resumen breve en un diálogo.
        /// </summary>
        public void Informar(string prefijo, int procesados, int totalElementos, int reemplazadas)
        {
            // The full text goes to the log line by line, and the dialog shows only the short
            // version.
            RegistrarResumen(prefijo, ResumenCompleto(procesados, totalElementos, reemplazadas));

            // No element processed gives an error. Some elements missing, or any warning, gives a
            // warning. Anything else is information.
            Dialogs.MessageIcon nivel = procesados == 0 ? Dialogs.MessageIcon.Error
                : (procesados < totalElementos || _advertencias.Count > 0) ? Dialogs.MessageIcon.Warning
                : Dialogs.MessageIcon.Information;

            Dialogs.Show(Localization.Lang.Get("Btn_Encofrado"),
                ResumenBreve(procesados, totalElementos, reemplazadas), nivel);
        }

        // Lo que cabe en el diálogo. El resumen entero va al registro.
        private string ResumenBreve(int procesados, int totalElementos, int reemplazadas)
        {
            // Leaves out the per-type lines and the memoria, and turns the cut list into one line
            // with bars and waste.
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(Localization.Lang.Get("Encofra_ElementsProcessed"), procesados, totalElementos));
            sb.AppendLine(string.Format(Localization.Lang.Get("Encofra_TotalPieces"), Total));
            if (reemplazadas > 0)
                sb.AppendLine(string.Format(Localization.Lang.Get("Encofra_PiecesReplaced"), reemplazadas));
            // Any positive area is shown here, while the full summary hides values up to 0.0001
            // m².
            double areaContacto = AreaContactoM2();
            if (areaContacto > 0)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.Lang.Get("Encofra_ContactAreaFmt"), areaContacto));
            try
            {
                ReporteDespiece r = DespieceEncofrado.Generar(PiezasMadera(),
                    CatalogoEncofrado.PorDefecto(), 0.003);
                if (r.Lineas.Count > 0)
                    sb.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Localization.Lang.Get("Encofra_CutListFmt"), r.TotalBarras, r.MermaTotalM));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "EncofradoWriter.ResumenBreve", ex);
            }
            // The warnings go last, after the figures.
            foreach (string a in _advertencias) sb.AppendLine(a ?? "");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Dimensiones con las que cuenta la pieza: las explícitas, con la longitud escalada por el volumen que
        /// le queda tras recortar, o las de la caja del sólido en mundo.
        /// </summary>
        private DimensionesPieza DimsEfectivas(PiezaCreada pc)
        {
            // Explicit dimensions keep thickness and height, and scale the length by remaining
            // volume over the reference volume. For example, 10 ft with 1.5 of 2 ft³ left gives
            // 7.5 ft.
            if (pc.DimsExplicitas.HasValue)
            {
                DimensionesPieza d = pc.DimsExplicitas.Value;
                // The factor is capped at 1, so a piece never grows longer. A reference volume of
                // 0.0001 ft³ or less leaves the factor at 1.
                double factor = pc.Solid != null && pc.VolumenOriginal > 0.0001
                    ? Math.Min(1.0, pc.Solid.Volume / pc.VolumenOriginal)
                    : 1.0;
                return DimensionesPieza.De(d.Espesor, d.Altura, d.Longitud * factor);
            }
            // Without explicit dimensions the current solid's world box is measured. An emptied
            // piece gives zeros.
            return pc.Solid != null ? DimensionesDesdeMundo(pc.Solid) : DimensionesPieza.De(0.0, 0.0, 0.0);
        }

        /// <summary>Área de contacto total de las piezas de piel, en m².</summary>
        private double AreaContactoM2()
        {
            // Only pieces with a solid whose type is a contact skin are added up.
            double pies2 = 0.0;
            foreach (PiezaCreada pc in _creadas)
                if (pc.Solid != null && EncofradoSchema.EsPielDeContacto(pc.Pieza))
                    pies2 += AreaDe(pc);
            // Square feet become square metres, so 100 ft² gives about 9.29 m².
            return pies2 * 0.3048 * 0.3048;
        }

        /// <summary>
        /// Área de contacto de una pieza: la explícita, escalada por el volumen que le queda, o la que da el tipo.
        /// </summary>
        private double AreaDe(PiezaCreada pc)
        {
            // An explicit area is scaled by the same volume factor as the length. For example, 20
            // ft² with 75% of the volume left gives 15 ft².
            if (pc.AreaExplicita.HasValue)
            {
                double factor = pc.Solid != null && pc.VolumenOriginal > 0.0001
                    ? Math.Min(1.0, pc.Solid.Volume / pc.VolumenOriginal)
                    : 1.0;
                // Types that are not contact skins give 0 even when an explicit area was passed.
                return EncofradoSchema.EsPielDeContacto(pc.Pieza) ? pc.AreaExplicita.Value * factor : 0.0;
            }
            // Otherwise the schema computes the area from the type and the effective dimensions.
            return EncofradoSchema.AreaContacto(pc.Pieza, DimsEfectivas(pc));
        }

        /// <summary>
        /// Crea una pieza a partir de un tipo y un nombre antiguos; si no se reconocen se usa <paramref name="fallback"/>.
        /// </summary>
        public DirectShape CrearLegacy(Solid solid, string tipo, string nombre, DimensionesPieza? dims = null,
            PiezaEncofrado fallback = PiezaEncofrado.Tablon)
        {
            // The element found by the legacy lookup is discarded; only the piece type is used.
            PiezaEncofrado pieza = EncofradoSchema.DesdeLegacy(tipo, nombre, out ElementoEncofrado _, out PiezaEncofrado reconocida)
                ? reconocida
                : fallback;
            // The legacy name becomes the subtype, and so the element name.
            return Crear(solid, pieza, nombre, dims);
        }

        /// <summary>Escribe los parámetros <c>DRAW_*</c> de una pieza recién creada.</summary>
        private void EscribirParametros(DirectShape ds, Solid solid, PiezaEncofrado pieza, string subtipo,
            DimensionesPieza? dims, double? areaContacto)
        {
            try
            {
                // Without given dimensions, the world box of the solid is used, as in
                // DimensionesDesdeMundo.
                DimensionesPieza d = dims ?? DimensionesDesdeMundo(solid);
                EncofradoUtils.AsignarParametro(ds, "DRAW_ELEMENTO", EncofradoSchema.Key(_elemento));
                // Mark and axis are empty when the host was set by key alone.
                EncofradoUtils.AsignarParametro(ds, "DRAW_ANFITRION", _marcaAnfitrion);
                EncofradoUtils.AsignarParametro(ds, "DRAW_EJE", _ejeAnfitrion);
                EncofradoUtils.AsignarParametro(ds, "DRAW_TIPO", EncofradoSchema.Key(pieza));
                EncofradoUtils.AsignarParametro(ds, "DRAW_SUBTIPO", subtipo ?? string.Empty);
                EncofradoUtils.AsignarParametro(ds, "DRAW_SECCION", d.Seccion);
                EncofradoUtils.AsignarParametro(ds, "DRAW_ESPESOR", d.Espesor);
                EncofradoUtils.AsignarParametro(ds, "DRAW_ALTURA", d.Altura);
                EncofradoUtils.AsignarParametro(ds, "DRAW_LONGITUD", d.Longitud);
                // The volume written is the solid's actual volume at creation, not a scaled value.
                EncofradoUtils.AsignarParametro(ds, "DRAW_VOLUMEN", solid.Volume);

                // Same rule as AreaDe with a factor of 1: a given area counts only for contact
                // skins, otherwise the type computes it.
                double area = areaContacto.HasValue
                    ? (EncofradoSchema.EsPielDeContacto(pieza) ? areaContacto.Value : 0.0)
                    : EncofradoSchema.AreaContacto(pieza, d);
                EncofradoUtils.AsignarParametro(ds, "DRAW_AREA_CONTACTO", area);

                // The check runs after the writes. If DRAW_TIPO cannot be looked up on the
                // element, the shared parameters are not bound, and the warning is logged only the
                // first time.
                if (!_avisoParametrosEmitido && ds.LookupParameter("DRAW_TIPO") == null)
                {
                    _avisoParametrosEmitido = true;
                    EncofradoUtils.Log("EncofradoWriter",
                        "Los shared parameters DRAW_* no están vinculados: el encofrado de " + EncofradoSchema.Key(_elemento) +
                        " se creará sin metadata cuantificable. Llama a EncofradoParameters.Asegurar() antes de abrir la transacción.",
                        EncofradoUtils.LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any failure while writing leaves the piece in place with whatever parameters
                // were already set.
                EncofradoUtils.Log("EncofradoWriter", $"Parámetros de {EncofradoSchema.Key(pieza)}: {ex.Message}",
                    EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>Vuelve a escribir los <c>DRAW_*</c> que cambian al recortar o partir una pieza.</summary>
        private void ActualizarParametrosTrasMutacion(PiezaCreada pc)
        {
            // Emptied pieces have nothing to measure and keep their old values.
            if (pc.Solid == null) return;
            try
            {
                // The volume always follows the current solid.
                EncofradoUtils.AsignarParametro(pc.Ds, "DRAW_VOLUMEN", pc.Solid.Volume);
                DimensionesPieza d = DimsEfectivas(pc);
                // With explicit dimensions, section, thickness and height were fixed when the
                // piece was created and stay as they are. Only length and contact area follow the
                // remaining volume.
                if (!pc.DimsExplicitas.HasValue)
                {
                    EncofradoUtils.AsignarParametro(pc.Ds, "DRAW_SECCION", d.Seccion);
                    EncofradoUtils.AsignarParametro(pc.Ds, "DRAW_ESPESOR", d.Espesor);
                    EncofradoUtils.AsignarParametro(pc.Ds, "DRAW_ALTURA", d.Altura);
                }
                EncofradoUtils.AsignarParametro(pc.Ds, "DRAW_LONGITUD", d.Longitud);
                // The area is written through AreaDe, so explicit areas are scaled and other
                // pieces are recomputed by type.
                EncofradoUtils.AsignarParametro(pc.Ds, "DRAW_AREA_CONTACTO", AreaDe(pc));
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log("EncofradoWriter",
                    $"No se pudieron actualizar los DRAW_* de {EncofradoSchema.Key(pc.Pieza)} tras el recorte: {ex.Message}",
                    EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Extents of the world-axis box go X to Espesor, Y to Altura and Z to Longitud. A piece
        /// that is not aligned with world axes gets the sides of its enclosing box, not its own
        /// sides.
        /// </summary>
        private static DimensionesPieza DimensionesDesdeMundo(Solid solid)
        {
            BoundingBoxXYZ bb = EncofradoUtils.SolidBBoxWorld(solid);
            if (bb == null) return DimensionesPieza.De(0.0, 0.0, 0.0);
            return DimensionesPieza.De(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z);
        }

        private Solid ConVeta(Solid solido)
        {
            // The lookup is repeated until a valid id is found, then reused for every later shape.
            if (_madera == null || _madera == ElementId.InvalidElementId)
                _madera = VetaEncofrado.IdMadera(_doc);
            // Every shape written to a DirectShape, whether new, trimmed, drilled or split, goes
            // through this so the grain is applied each time.
            return VetaEncofrado.Orientar(solido, _madera);
        }

        private static void AsignarMaterial(DirectShape ds, ElementId materialId)
        {
            // An invalid id means no material is wanted, and the parameter is left untouched.
            if (materialId == ElementId.InvalidElementId) return;
            try
            {
                Parameter p = ds.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                // The material is set only when the built-in material parameter exists and is
                // writable. A failure is logged and the piece keeps its default.
                if (p != null && !p.IsReadOnly) p.Set(materialId);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "EncofradoWriter.AsignarMaterial", ex);
            }
        }

        /// <summary>
        /// Resta una broca a las piezas de un tipo (y subtipo, si se da) que atraviesa. Devuelve cuántas se perforaron.
        /// </summary>
        public int Perforar(Solid broca, PiezaEncofrado tipo, string subtipo = null)
        {
            // A null or practically empty drill, or one without a box, drills nothing and returns
            // 0.
            if (broca == null || broca.Volume <= 0.0001) return 0;
            BoundingBoxXYZ bbBroca = EncofradoUtils.SolidBBoxWorld(broca);
            if (bbBroca == null) return 0;

            int perforadas = 0;
            foreach (PiezaCreada pc in _creadas)
            {
                // Only pieces of the given type that still have a solid. A null subtipo matches
                // every subtype.
                if (pc.Pieza != tipo || pc.Solid == null) continue;
                if (subtipo != null && !string.Equals(pc.Subtipo, subtipo, StringComparison.Ordinal)) continue;
                // The box is computed once and reused until the shape changes.
                if (pc.Bbox == null) pc.Bbox = EncofradoUtils.SolidBBoxWorld(pc.Solid);
                if (!AabbSolapan(pc.Bbox, bbBroca)) continue;

                try
                {
                    // Checking the intersection first means a drill that only grazes the box,
                    // without touching the solid, leaves the piece unchanged.
                    Solid inter = BooleanOperationsUtils.ExecuteBooleanOperation(pc.Solid, broca, BooleanOperationsType.Intersect);
                    if (inter == null || inter.Volume <= 0.0001) continue;
                    Solid diff = BooleanOperationsUtils.ExecuteBooleanOperation(pc.Solid, broca, BooleanOperationsType.Difference);
                    // If the hole would leave 0.0001 ft³ or less, the piece is left as it was
                    // rather than emptied.
                    if (diff == null || diff.Volume <= 0.0001) continue;

                    pc.Solid = diff;
                    pc.Bbox = EncofradoUtils.SolidBBoxWorld(diff);
                    // The DirectShape takes the drilled shape with grain, and only DRAW_VOLUMEN is
                    // rewritten.
                    pc.Ds.SetShape(new GeometryObject[] { ConVeta(diff) });
                    EncofradoUtils.AsignarParametro(pc.Ds, "DRAW_VOLUMEN", diff.Volume);
                    // The reference volume is reset to the drilled volume, so the volume factor
                    // stays at 1. Explicit length and area are not reduced by the hole, and later
                    // trims scale from the drilled volume.
                    pc.VolumenOriginal = diff.Volume;
                    perforadas++;
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log("EncofradoWriter", $"No se pudo perforar {EncofradoSchema.Key(pc.Pieza)}: {ex.Message}",
                        EncofradoUtils.LogLevel.Warning);
                }
            }
            return perforadas;
        }

        /// <summary>
        /// Los DirectShape de encofrado del documento, opcionalmente sólo los de un elemento.
        /// </summary>
        public static IEnumerable<DirectShape> PiezasExistentes(Document doc, ElementoEncofrado? elemento = null)
        {
            // With no element given, every formwork shape in the document is returned.
            string clave = elemento.HasValue ? EncofradoSchema.Key(elemento.Value) : null;
            // Deferred query: the document is scanned when the result is enumerated, not when this
            // method returns.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(ds => ds.ApplicationId == "EVVILIN_ENCOFRADO")
                .Where(ds => clave == null || ElementoDe(ds.ApplicationDataId) == clave);
        }

        // ───────────── recorte contra el modelo del edificio ─────────────

        private const double VOL_MIN_CONSERVAR = 0.02;
        /// <summary>
        /// Overlaps smaller than this fraction of the piece's volume are ignored. For a 10 ft³
        /// piece that is 0.05 ft³.
        /// </summary>
        private const double FRAC_INTER_MIN = 0.005;
        /// <summary>
        /// Above this number of pieces, collision trimming is skipped as a whole.
        /// </summary>
        private const int MAX_PIEZAS_RESOLVER = 20000;

        /// <summary>
        /// Recorta las piezas creadas contra los obstáculos del modelo y de sus anfitriones. Las piezas que
        /// quedan dentro se eliminan y los trozos sueltos pasan a ser piezas propias. Devuelve la suma de
        /// piezas ajustadas, eliminadas y trozos nuevos.
        /// </summary>
        public int RecortarContraModelo(IEnumerable<LinkedElementContext> anfitriones)
        {
            // With nothing created there is nothing to trim.
            if (_creadas.Count == 0) return 0;

            // Un mismo anfitrión puede llegar varias veces; se queda el primer contexto de cada clave.
            var contextos = (anfitriones ?? Enumerable.Empty<LinkedElementContext>())
                .Where(a => a?.Element != null)
                .GroupBy(a => a.ClaveAnfitrion, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // Ids of the hosts that live in this document, not in a link. They are passed to
            // Recolectar for every group.
            var propios = new HashSet<long>(contextos.Values
                .Where(a => !a.IsLinked).Select(a => ModelExtensions.ElementIdToLong(a.Element.Id)));

            // Obstacles of every host are collected once and added to every group's list, so a
            // piece can also be trimmed against a neighbouring host.
            var obstaculosAnfitriones = new List<EncofradoObstaculos.Obstaculo>();
            foreach (var a in contextos.Values)
                obstaculosAnfitriones.AddRange(EncofradoObstaculos.DeAnfitrion(a));

            // Boxes are filled in only where missing. Pieces whose box cannot be computed are left
            // out of the grouping below.
            foreach (var pc in _creadas)
                if (pc.Bbox == null) pc.Bbox = EncofradoUtils.SolidBBoxWorld(pc.Solid);

            int recortadas = 0;
            bool limitado = false;
            int omitidos = 0;

            // Deletions and split-off pieces are collected here and applied after both loops. New
            // pieces from Desdoblar are therefore not trimmed again in this pass.
            var eliminar = new List<PiezaCreada>();
            var trozos = new List<(PiezaCreada pieza, Solid trozo)>();

            // Pieces are grouped by their own host key, so each host's obstacles are searched
            // once.
            var porAnfitrion = _creadas
                .Where(p => p.Solid != null && p.Bbox != null)
                .GroupBy(p => p.Anfitrion, StringComparer.Ordinal)
                .ToList();

            foreach (var grupo in porAnfitrion)
            {
                var candidatas = grupo.ToList();
                // The search region for model obstacles is the box around all of this host's
                // pieces.
                BoundingBoxXYZ bbUnion = UnionBbox(candidatas);
                if (bbUnion == null) continue;

                EncofradoObstaculos recolectados;
                try
                {
                    // With RespetarModelo off, no document obstacles are collected, and only the
                    // host obstacles added below are used.
                    recolectados = RespetarModelo
                        ? EncofradoObstaculos.Recolectar(_doc, bbUnion, propios)
                        : EncofradoObstaculos.Ninguno;
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log("EncofradoWriter", $"No se pudieron recolectar obstáculos de {grupo.Key}: {ex.Message}",
                        EncofradoUtils.LogLevel.Warning);
                    // A failed collection counts as one omitted item and skips the whole group,
                    // including its host obstacles.
                    omitidos++;
                    continue;
                }
                // A truncated collection anywhere marks the whole result as partial.
                limitado |= recolectados.Truncado;
                omitidos += recolectados.Omitidos;

                // Los obstáculos recogidos de los propios anfitriones se sustituyen por los de sus contextos.
                var obstaculos = recolectados.Solidos
                    .Where(o => o.Clave == null || !contextos.ContainsKey(o.Clave))
                    .Concat(obstaculosAnfitriones)
                    .ToList();
                // A group with no obstacles at all is left untouched.
                if (obstaculos.Count == 0) continue;

                foreach (var pc in candidatas)
                {
                    // Checked again because a piece can lose its solid or box earlier in the pass.
                    if (pc.Solid == null || pc.Bbox == null) continue;

                    // Cada pieza declara si se puede recortar.
                    if (!EncofradoSchema.EsRecortablePorColision(pc.Pieza)) continue;

                    // Las piezas embebidas no se recortan contra su propio anfitrión.
                    bool embebida = EncofradoSchema.VaEmbebidaEnAnfitrion(pc.Pieza);

                    // Only obstacles whose box overlaps the piece's box go to the boolean step.
                    var aplicables = new List<EncofradoObstaculos.Obstaculo>();
                    foreach (var o in obstaculos)
                    {
                        // For an embedded piece, the obstacle matching its own host key is
                        // skipped.
                        if (embebida && string.Equals(o.Clave, pc.Anfitrion, StringComparison.Ordinal)) continue;
                        if (AabbSolapan(pc.Bbox, o.Bbox)) aplicables.Add(o);
                    }
                    if (aplicables.Count == 0) continue;

                    // The volume before trimming sets the threshold for keeping pieces in Trozos.
                    double volOriginal = pc.Solid.Volume;
                    var solid = RestarObstaculos(pc.Solid, aplicables, pc.Anfitrion, out bool tocoAnfitrion, out bool sobreAnfitrion);
                    // A piece left mostly inside an obstacle that could not be subtracted is
                    // emptied and deleted afterwards.
                    if (sobreAnfitrion) { pc.Solid = null; eliminar.Add(pc); continue; }
                    // Null here means nothing was subtracted, and the piece stays as it was.
                    if (solid == null) continue;
                    if (tocoAnfitrion) _recortadasContraAnfitrion++;

                    // Los trozos que quedan tras el recorte se reparten en piezas.
                    var partes = Trozos(solid, volOriginal);
                    // If every resulting piece is below the keep threshold, the whole piece is
                    // deleted.
                    if (partes.Count == 0) { pc.Solid = null; eliminar.Add(pc); continue; }

                    // The largest piece keeps the original DirectShape. Every smaller one becomes
                    // a new piece after the loops.
                    if (AplicarForma(pc, partes[0])) recortadas++;
                    for (int i = 1; i < partes.Count; i++) trozos.Add((pc, partes[i]));
                }
            }

            // The truncation warning is logged and added to the warnings once, however many groups
            // were cut short.
            if (limitado)
            {
                EncofradoUtils.Log("EncofradoWriter",
                    "Modelo denso: se alcanzó el tope de obstáculos; el recorte contra el modelo será parcial.",
                    EncofradoUtils.LogLevel.Warning);
                Advertir(Localization.Lang.Get("Encofra_ObstaclesTruncated"));
            }
            // Omitted obstacles from all groups, plus failed collections, are reported as one
            // total.
            if (omitidos > 0)
                Advertir(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.Lang.Get("Encofra_ObstaclesOmitted"), omitidos));

            // This count is the running total for the writer, not just this call.
            if (_recortadasContraAnfitrion > 0)
                EncofradoUtils.Log("EncofradoWriter",
                    $"{_recortadasContraAnfitrion} pieza(s) entraban en el elemento encofrado y se recortaron.",
                    EncofradoUtils.LogLevel.Info);

            // Deletions run before splits, and each split piece takes its host, type and material
            // from its source piece.
            foreach (var pc in eliminar) Descartar(pc);
            foreach (var (origen, trozo) in trozos) Desdoblar(origen, trozo);

            // For example, 3 reshaped, 1 deleted and 2 new pieces return 6.
            int total = recortadas + eliminar.Count + trozos.Count;
            if (total > 0)
                EncofradoUtils.Log("EncofradoWriter",
                    $"Recorte contra el modelo: {recortadas} ajustada(s), {eliminar.Count} eliminada(s), {trozos.Count} trozo(s) nuevos.",
                    EncofradoUtils.LogLevel.Info);
            return total;
        }

        /// <summary>
        /// Los sólidos conexos de un recorte, del de más volumen al de menos. Descarta los que no llegan a
        /// <see cref="VOL_MIN_CONSERVAR"/> del volumen original.
        /// </summary>
        private static List<Solid> Trozos(Solid recorte, double volOriginal)
        {
            // For example, with 10 ft³ originally the minimum is 0.2 ft³. Pieces of 6, 3.85 and
            // 0.15 ft³ keep the first two, largest first.
            var lista = new List<Solid>();
            double min = volOriginal * VOL_MIN_CONSERVAR;
            IList<Solid> partes;
            // If splitting throws, the trimmed solid is kept as one piece.
            try { partes = SolidUtils.SplitVolumes(recorte); }
            catch (Exception) { partes = new List<Solid> { recorte }; }
            foreach (var p in partes.OrderByDescending(s => s.Volume))
                if (p != null && p.Volume >= min && p.Volume > 1e-9) lista.Add(p);
            return lista;
        }

        /// <summary>
        /// Pone la nueva forma y la nueva BBox a la pieza y después la propaga al DirectShape y a sus parámetros.
        /// </summary>
        private bool AplicarForma(PiezaCreada pc, Solid forma)
        {
            // Solid and box are updated before the DirectShape. If setting the shape fails, the
            // list already holds the new geometry but false is returned and nothing is counted.
            pc.Solid = forma;
            pc.Bbox = EncofradoUtils.SolidBBoxWorld(forma);
            try
            {
                pc.Ds.SetShape(new GeometryObject[] { ConVeta(forma) });
                ActualizarParametrosTrasMutacion(pc);
                return true;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log("EncofradoWriter",
                    $"No se pudo actualizar {EncofradoSchema.Key(pc.Pieza)} tras recortar: {ex.Message}",
                    EncofradoUtils.LogLevel.Warning);
                return false;
            }
        }

        /// <summary>Borra la pieza del documento y la saca de las cuentas y de la lista.</summary>
        private void Descartar(PiezaCreada pc)
        {
            // The piece leaves the list and the count even if deleting it from the document
            // throws.
            try { _doc.Delete(pc.Ds.Id); }
            catch (Exception ex) { ErrorLogger.LogException("Encofra", "EncofradoWriter.Descartar", ex); }
            _creadas.Remove(pc);
            // The count never goes below zero.
            if (_contadores.TryGetValue(pc.Pieza, out int c)) _contadores[pc.Pieza] = Math.Max(0, c - 1);
        }

        /// <summary>
        /// Una pieza nueva con un trozo que se ha desprendido al recortar, con el anfitrión, tipo, subtipo y
        /// material de la pieza de origen.
        /// </summary>
        private void Desdoblar(PiezaCreada origen, Solid trozo)
        {
            // Se toma el anfitrión del origen y no el actual; al acabar se restaura.
            string anfOriginal = _anfitrion;
            // The current host state is saved so the finally block can restore it once the piece
            // is created.
            string marcaOriginal = _marcaAnfitrion;
            string ejeOriginal = _ejeAnfitrion;
            try
            {
                // Crear tags and records the new piece with the current host fields, so they are
                // set to the source piece's values for the duration of the call.
                _anfitrion = origen.Anfitrion;
                _marcaAnfitrion = origen.MarcaAnfitrion;
                _ejeAnfitrion = origen.EjeAnfitrion;
                // The source piece's material is read back. If that fails or gives null, Crear
                // falls back to the writer's default material.
                ElementId mat = null;
                try { mat = origen.Ds.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId(); }
                catch (Exception ex) { ErrorLogger.LogException("Encofra", "EncofradoWriter.Desdoblar", ex); }

                // If Crear refuses the piece or fails, nothing more happens, and the host state is
                // still restored by the finally block.
                if (Crear(trozo, origen.Pieza, origen.Subtipo, origen.DimsExplicitas, mat) == null) return;

                // Crear appends each piece it records at the end of the list, so the last entry is
                // the new one.
                var nuevo = _creadas[_creadas.Count - 1];
                // Taking the source piece's reference volume makes the factor equal to this
                // piece's share. With a 2 ft³ reference and a 0.5 ft³ piece, the explicit length
                // and area are multiplied by 0.25.
                nuevo.VolumenOriginal = origen.VolumenOriginal;
                nuevo.AreaExplicita = origen.AreaExplicita;
                nuevo.Bbox = EncofradoUtils.SolidBBoxWorld(trozo);
                // Rewrites length, area and volume so the new piece does not keep the unscaled
                // values Crear wrote.
                ActualizarParametrosTrasMutacion(nuevo);
            }
            finally { _anfitrion = anfOriginal; _marcaAnfitrion = marcaOriginal; _ejeAnfitrion = ejeOriginal; }
        }

        /// <summary>Caja que envuelve las de todas las piezas; null si ninguna tiene.</summary>
        private static BoundingBoxXYZ UnionBbox(IEnumerable<PiezaCreada> piezas)
        {
            // Starts from extreme values so the first box found sets every bound.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool algo = false;
            foreach (var p in piezas)
            {
                if (p.Bbox == null) continue;
                algo = true;
                minX = Math.Min(minX, p.Bbox.Min.X); minY = Math.Min(minY, p.Bbox.Min.Y); minZ = Math.Min(minZ, p.Bbox.Min.Z);
                maxX = Math.Max(maxX, p.Bbox.Max.X); maxY = Math.Max(maxY, p.Bbox.Max.Y); maxZ = Math.Max(maxZ, p.Bbox.Max.Z);
            }
            // Returns null when no piece had a box, which makes the caller skip the group.
            if (!algo) return null;
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
        }

        // ───────────── recorte por sólido ─────────────

        /// <summary>Resta en cadena; si una operación falla con una geometría, la repite con el obstáculo
        /// desplazado unas décimas.</summary>
        // Devuelve null cuando no se ha restado nada o cuando la pieza queda mayormente dentro de un obstáculo
        // que no se ha podido restar; en ese caso marca <paramref name="descartar"/>.
        /// <param name="tocoAnfitrion">Si alguno de los obstáculos que recortaron la pieza es el propio anfitrión.</param>
        private static Solid RestarObstaculos(Solid pieza, List<EncofradoObstaculos.Obstaculo> obstaculos, string anfitrion,
            out bool tocoAnfitrion, out bool descartar)
        {
            // Obstacles are subtracted one after another from the running result. For example, if
            // the first obstacle removes a corner and the second one misses, the first difference
            // is returned.
            tocoAnfitrion = false;
            descartar = false;
            Solid actual = pieza;
            bool restado = false;
            foreach (var o in obstaculos)
            {
                // Once the remaining volume is 1e-4 ft³ or less, the remaining obstacles are not
                // tried.
                if (actual.Volume <= 1e-4) break;
                // If the boolean operation throws, it is tried once more with the obstacle shifted
                // by a tiny fixed offset.
                if (!Restar(actual, o.Solid, out Solid diff, out bool aplica))
                {
                    Solid corrida = Corrido(o.Solid);
                    if (corrida == null || !Restar(actual, corrida, out diff, out aplica))
                    {
                        // Si no se puede restar y la pieza queda mayormente dentro del obstáculo, se descarta.
                        if (FraccionDentro(actual, o.Solid) < 0.5) continue;
                        // Only the mostly-inside case stops the chain. Any difference already
                        // computed is dropped and null is returned with descartar set.
                        descartar = true;
                        return null;
                    }
                }
                // An overlap too small to matter, or a null difference, leaves the running result
                // unchanged.
                if (!aplica || diff == null) continue;
                actual = diff;
                restado = true;
                // The host counts as touched only when the obstacle that actually cut the piece
                // carries the piece's own host key.
                if (string.Equals(o.Clave, anfitrion, StringComparison.Ordinal)) tocoAnfitrion = true;
            }
            // Null means no obstacle changed the piece, not that the piece was consumed.
            return restado ? actual : null;
        }

        /// <summary>Resta un obstáculo. Devuelve false si la operación booleana falla; <paramref name="aplica"/>
        /// dice si la intersección era apreciable y hay diferencia.</summary>
        private static bool Restar(Solid pieza, Solid obstaculo, out Solid diferencia, out bool aplica)
        {
            // The outputs are cleared first, so callers never see values from an earlier call.
            diferencia = null;
            aplica = false;
            try
            {
                Solid inter = BooleanOperationsUtils.ExecuteBooleanOperation(pieza, obstaculo, BooleanOperationsType.Intersect);
                // A missing or very small intersection still counts as success, with aplica false,
                // so the caller moves on without retrying.
                if (inter == null || inter.Volume < pieza.Volume * FRAC_INTER_MIN) return true;
                diferencia = BooleanOperationsUtils.ExecuteBooleanOperation(pieza, obstaculo, BooleanOperationsType.Difference);
                aplica = diferencia != null;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "EncofradoWriter.Restar", ex);
                // False is returned only when a boolean operation throws, which triggers the
                // shifted retry.
                return false;
            }
        }

        /// <summary>
        /// The copy is moved by a tiny fixed offset along all three axes so a failing
        /// coincident-face case can be tried again. Null is returned if the transform fails.
        /// </summary>
        private static Solid Corrido(Solid solido)
        {
            try
            {
                return SolidUtils.CreateTransformed(solido,
                    Transform.CreateTranslation(new XYZ(0.0003, 0.0002, 0.0001)));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Parte de los puntos de muestra de la pieza —su centroide y el arranque de sus aristas, hasta unos
        /// cuarenta— que caen dentro del obstáculo.
        /// </summary>
        private static double FraccionDentro(Solid pieza, Solid obstaculo)
        {
            // The sample points are the centroid plus the start point of each edge, stopping once
            // there are more than 40, so at most 41 points.
            var puntos = new List<XYZ>();
            try
            {
                puntos.Add(pieza.ComputeCentroid());
                foreach (Edge edge in pieza.Edges)
                {
                    puntos.Add(edge.Evaluate(0.0));
                    // The break happens after the count passes 40, so the centroid and up to 40
                    // edge starts are tested.
                    if (puntos.Count > 40) break;
                }
            }
            catch (Exception) { return 0.0; }

            // Only probes that run without throwing count toward the fraction.
            int dentro = 0, probadas = 0;
            // Asks only for the parts of a curve that lie inside the obstacle.
            var opciones = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            // The centroid went in first, so it is the first point in the list.
            XYZ centroidePieza = puntos[0];
            foreach (var p in puntos)
            {
                // Cada punto se acerca un poco al centroide antes de sondear.
                XYZ hacia = p + (centroidePieza - p) * 0.05;
                try
                {
                    // A short vertical segment through each nudged point is tested. Any inside
                    // segment counts the point as inside, so 25 of 41 points inside gives about
                    // 0.61.
                    SolidCurveIntersection r = obstaculo.IntersectWithCurve(Line.CreateBound(
                        hacia - XYZ.BasisZ * 0.003, hacia + XYZ.BasisZ * 0.003), opciones);
                    probadas++;
                    if (r != null && r.SegmentCount > 0) dentro++;
                }
                catch (Exception)
                {
                }
            }
            // With no successful probe the fraction is 0, which counts as not inside.
            return probadas == 0 ? 0.0 : dentro / (double)probadas;
        }

        // ───────────── recorte por colisión entre piezas ─────────────

        /// <summary>
        /// Resta de cada pieza recortable las de mayor prioridad cuyas cajas se solapan con ella.
        /// <c>EncofradoSchema.Recorta</c> decide qué pares se recortan. Devuelve el número de piezas ajustadas.
        /// </summary>
        public int ResolverColisiones()
        {
            // Fewer than two pieces cannot collide.
            if (_creadas.Count < 2) return 0;
            // Over the limit, nothing is trimmed and the user is warned with the count and the
            // limit.
            if (_creadas.Count > MAX_PIEZAS_RESOLVER)
            {
                EncofradoUtils.Log("EncofradoWriter", $"Recorte por colisión omitido: {_creadas.Count} piezas superan el tope {MAX_PIEZAS_RESOLVER}.", EncofradoUtils.LogLevel.Warning);
                Advertir(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.Lang.Get("Encofra_CollisionSkipped"), _creadas.Count, MAX_PIEZAS_RESOLVER));
                return 0;
            }

            // Every box is recomputed from the current solid, since earlier trims may have changed
            // shapes.
            foreach (var p in _creadas) p.Bbox = EncofradoUtils.SolidBBoxWorld(p.Solid);

            int recortadas = 0;

            // Pieza más prioritaria (menor número) primero: las de mayor prioridad fijan su geometría y las
            // de menor prioridad se restan a ellas; una pieza puede restarse varias veces, una por cada pieza
            // de mayor prioridad que se le solape.
            var piezas = _creadas
                .Where(p => p.Solid != null && p.Bbox != null)
                .OrderBy(p => EncofradoSchema.PrioridadColision(p.Pieza))
                .ToList();

            // The grid is built once from these boxes. Trimming only removes material, so later
            // shapes stay inside their indexed boxes and no real overlap is missed.
            var grid = new HashEspacial(piezas);

            var eliminar = new List<PiezaCreada>();
            var trozos = new List<(PiezaCreada pieza, Solid trozo)>();

            // Pieces are visited in priority order, so a higher-priority piece has already been
            // trimmed by the time it cuts lower-priority ones.
            foreach (var low in piezas)
            {
                // Las piezas que no se recortan siguen contando como obstáculo para las demás.
                if (!EncofradoSchema.EsRecortablePorColision(low.Pieza)) continue;
                if (low.Solid == null) continue;
                double volOriginal = low.Solid.Volume;
                Solid solid = low.Solid;
                bool cambio = false;

                // The grid gives a rough candidate list; EncofradoSchema.Recorta and the box test
                // below narrow it down.
                foreach (var high in grid.Candidatos(low.Bbox))
                {
                    if (ReferenceEquals(high, low)) continue;
                    // Recorta decides whether high cuts low, from the types, the host keys and the
                    // creation order.
                    if (!EncofradoSchema.Recorta(high.Pieza, low.Pieza, high.Anfitrion, low.Anfitrion, high.Orden, low.Orden))
                        continue;
                    // Once the remaining volume is 1e-4 ft³ or less, the other candidates are not
                    // tried.
                    if (solid.Volume <= 1e-4) break;
                    // Exact box test, since the grid cells are coarser than the pieces.
                    if (!AabbSolapan(low.Bbox, high.Bbox)) continue;

                    // The other piece's current solid is used. A piece emptied earlier in this
                    // loop has a null solid, and RestarSiSolapa then returns null, so it cuts
                    // nothing.
                    Solid r = RestarSiSolapa(solid, high.Solid);
                    if (r != null) { solid = r; cambio = true; }
                }

                // Pieces that no candidate cut keep their geometry and parameters.
                if (!cambio) continue;

                // The same keep threshold as model trimming applies, relative to the volume before
                // this loop.
                var partes = Trozos(solid, volOriginal);
                if (partes.Count == 0) { low.Solid = null; eliminar.Add(low); continue; }

                // The explicit area is shared by volume. For example, 10 ft² split into 3 and 1
                // ft³ pieces gives the kept piece 7.5 ft². Desdoblar then scales the 1 ft³ piece
                // by 1/3 of 7.5, giving 2.5 ft².
                if (low.AreaExplicita.HasValue)
                {
                    // El área explícita se reparte por volumen entre los trozos.
                    double orig = AreaDe(low);
                    double sumVol = partes.Sum(s => s.Volume);
                    low.AreaExplicita = sumVol > 0 ? orig * partes[0].Volume / sumVol : orig;
                    low.VolumenOriginal = partes[0].Volume;
                }

                // The largest piece stays in the original DirectShape, and the rest become new
                // pieces after the loop.
                if (AplicarForma(low, partes[0])) recortadas++;
                for (int i = 1; i < partes.Count; i++) trozos.Add((low, partes[i]));
            }

            // Deletions and splits are applied once all trimming is done, so new pieces are not
            // trimmed again in this pass.
            foreach (var pc in eliminar) Descartar(pc);
            foreach (var (origen, trozo) in trozos) Desdoblar(origen, trozo);

            if (recortadas > 0)
                EncofradoUtils.Log("EncofradoWriter", $"Recorte por colisión: {recortadas} pieza(s) ajustadas.",
                    EncofradoUtils.LogLevel.Info);
            return recortadas;
        }

        // ───────────────────────────── utilidades geométricas ─────────────────────────────

        /// <summary>
        /// Solape de cajas con una holgura pequeña, para que las piezas que se tocan a ras entren como candidatas;
        /// <see cref="RestarSiSolapa"/> exige luego que la intersección tenga volumen.
        /// </summary>
        private static bool AabbSolapan(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            // A missing box never overlaps anything.
            if (a == null || b == null) return false;
            const double holgura = 0.0001; // ~0,03 mm: absorbe el arista-con-arista exacto
            // The comparisons are inclusive and widened by the slack on every axis, so boxes that
            // share a face, an edge or a corner still count as overlapping.
            return a.Min.X - holgura <= b.Max.X && a.Max.X + holgura >= b.Min.X
                && a.Min.Y - holgura <= b.Max.Y && a.Max.Y + holgura >= b.Min.Y
                && a.Min.Z - holgura <= b.Max.Z && a.Max.Z + holgura >= b.Min.Z;
        }

        /// <summary>
        /// Lo que queda de la pieza baja tras restarle la alta, o null si no se solapan apreciablemente o la
        /// operación falla.
        /// </summary>
        private static Solid RestarSiSolapa(Solid baja, Solid alta)
        {
            // For example, if a 2 ft³ piece overlaps a higher piece by 0.004 ft³, that is under
            // 0.5% of 2 ft³ (0.01), so null is returned and the piece stays as it was.
            if (baja == null || alta == null) return null;
            try
            {
                Solid inter = BooleanOperationsUtils.ExecuteBooleanOperation(baja, alta, BooleanOperationsType.Intersect);
                if (inter == null || inter.Volume < baja.Volume * FRAC_INTER_MIN) return null;

                Solid diff = BooleanOperationsUtils.ExecuteBooleanOperation(baja, alta, BooleanOperationsType.Difference);
                // A difference of 1e-4 ft³ or less also gives null, so a piece is never replaced
                // by an almost empty solid here.
                return (diff != null && diff.Volume > 1e-4) ? diff : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ───────────────────────────── piezas creadas ─────────────────────────────

        private sealed class PiezaCreada
        {
            /// <summary>
            /// The DirectShape that holds this piece in the document. Every shape change is written
            /// to it.
            /// </summary>
            public DirectShape Ds = null;
            /// <summary>Puede ser null tras vaciarla en un recorte.</summary>
            public Solid Solid;
            public PiezaEncofrado Pieza;
            /// <summary>Caja envolvente del sólido actual en mundo.</summary>
            public BoundingBoxXYZ Bbox;
            /// <summary>
            /// Null means dimensions are always measured from the current solid's box.
            /// </summary>
            public DimensionesPieza? DimsExplicitas;
            /// <summary>Volumen de referencia del sólido, para escalar dimensiones y área de contacto al recortarlo.</summary>
            public double VolumenOriginal;
            /// <summary>Área de contacto explícita; null si va por la ruta del tipo.</summary>
            public double? AreaExplicita;
            public string Subtipo;

            // Se lleva por pieza y no a nivel de la pasada.
            public string Anfitrion = "0";

            /// <summary>
            /// Copied from the writer when the piece is created and written to DRAW_ANFITRION and
            /// DRAW_EJE, also for pieces split from it.
            /// </summary>
            public string MarcaAnfitrion = string.Empty;
            public string EjeAnfitrion = string.Empty;
            /// <summary>
            /// Position in _creadas when the piece was created. Split-off pieces get a new position
            /// from Crear.
            /// </summary>
            public int Orden;
        }

        // Cuadrícula espacial con celdas del tamaño medio de las piezas.
        private sealed class HashEspacial
        {
            /// <summary>
            /// Side length of a cubic grid cell, in the model's length units.
            /// </summary>
            private readonly double _cell;
            /// <summary>
            /// Maps each cell index to the pieces whose boxes touch that cell.
            /// </summary>
            private readonly Dictionary<(int, int, int), List<PiezaCreada>> _celdas = new Dictionary<(int, int, int), List<PiezaCreada>>();

            // Las piezas que ocupan más celdas que este tope van aparte y se devuelven siempre como candidatas.
            private const int MAX_CELDAS_POR_PIEZA = 64;
            /// <summary>
            /// Pieces too large to index cell by cell. Candidatos always returns them first.
            /// </summary>
            private readonly List<PiezaCreada> _grandes = new List<PiezaCreada>();

            public HashEspacial(List<PiezaCreada> piezas)
            {
                double suma = 0.0;
                int n = 0;
                foreach (var p in piezas)
                {
                    if (p.Bbox == null) continue;
                    double lado = Math.Max(p.Bbox.Max.X - p.Bbox.Min.X, Math.Max(p.Bbox.Max.Y - p.Bbox.Min.Y, p.Bbox.Max.Z - p.Bbox.Min.Z));
                    suma += lado;
                    n++;
                }
                // The cell side is the average of each piece's longest side, and never less than
                // 0.05. For example, sides of 2 and 4 give 3; with no boxes it is 1.
                _cell = n > 0 ? Math.Max(suma / n, 0.05) : 1.0;

                foreach (var p in piezas)
                {
                    if (p.Bbox == null) continue;
                    // A piece covering more than 64 cells is kept in the large list instead of the
                    // cells.
                    if (ContarCeldas(p.Bbox) > MAX_CELDAS_POR_PIEZA) { _grandes.Add(p); continue; }
                    foreach (var c in Rango(p.Bbox))
                    {
                        if (!_celdas.TryGetValue(c, out var lista)) { lista = new List<PiezaCreada>(); _celdas[c] = lista; }
                        lista.Add(p);
                    }
                }
            }

            /// <summary>Piezas candidatas a solaparse con la bb dada; las de las celdas, sin duplicados.</summary>
            public IEnumerable<PiezaCreada> Candidatos(BoundingBoxXYZ bb)
            {
                // Large pieces are never in a cell, so returning them here cannot duplicate a cell
                // result.
                foreach (var g in _grandes) yield return g;
                if (bb == null) yield break;
                var vistos = new HashSet<PiezaCreada>();
                // If the query box itself covers more than 64 cells, every indexed piece is
                // returned instead of walking the cells.
                if (ContarCeldas(bb) > MAX_CELDAS_POR_PIEZA)
                {
                    foreach (var lista in _celdas.Values)
                        foreach (var p in lista) if (vistos.Add(p)) yield return p;
                    yield break;
                }
                foreach (var c in Rango(bb))
                {
                    if (!_celdas.TryGetValue(c, out var lista)) continue;
                    foreach (var p in lista) if (vistos.Add(p)) yield return p;
                }
            }

            /// <summary>
            /// Floor sends negative coordinates to the lower cell. With a cell of 3, x = -0.5 falls
            /// in cell -1 and x = 7 falls in cell 2.
            /// </summary>
            private (int, int, int) Indice(double x, double y, double z) =>
                ((int)Math.Floor(x / _cell), (int)Math.Floor(y / _cell), (int)Math.Floor(z / _cell));

            private long ContarCeldas(BoundingBoxXYZ bb)
            {
                var (ix0, iy0, iz0) = Indice(bb.Min.X, bb.Min.Y, bb.Min.Z);
                var (ix1, iy1, iz1) = Indice(bb.Max.X, bb.Max.Y, bb.Max.Z);
                // Casting the first factor to long makes the whole product long, so a huge box
                // cannot overflow int. For example, 4×4×5 gives 80 cells, which is over the limit.
                return (long)(ix1 - ix0 + 1) * (iy1 - iy0 + 1) * (iz1 - iz0 + 1);
            }

            private IEnumerable<(int, int, int)> Rango(BoundingBoxXYZ bb)
            {
                var (ix0, iy0, iz0) = Indice(bb.Min.X, bb.Min.Y, bb.Min.Z);
                var (ix1, iy1, iz1) = Indice(bb.Max.X, bb.Max.Y, bb.Max.Z);
                // Walks every cell from the minimum corner's index to the maximum's, both
                // included.
                for (int ix = ix0; ix <= ix1; ix++)
                    for (int iy = iy0; iy <= iy1; iy++)
                        for (int iz = iz0; iz <= iz1; iz++)
                            yield return (ix, iy, iz);
            }
        }
    }
}
