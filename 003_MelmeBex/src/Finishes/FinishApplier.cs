/*
 * Applies interior finish layers to the rooms, linked rooms and wall faces picked in an
 * AcabadosManualSettings. ApplyManualFinishes first makes or reuses one wall, floor or ceiling
 * type per enabled layer, plus materials for generic skirting and moulding, inside a single
 * transaction. It then passes the resulting ids to RoomFinishBuilder.ReplaceFinishes, which swaps
 * out earlier finishes. Both steps sit in one transaction group that is kept only when the engine
 * reports success. During that run the engine calls WriteTraceParameters on each element, which
 * writes a code and a mark into its comment and mark parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using Diagnostics2;
using Annotations;
using MelmeBex.Models.AcabadosManual;

namespace Finishes
{
    /// <summary>
    /// Servicio de aplicación para el tipeo masivo de acabados (rutina "Aplicar acabados").
    ///
    /// Toma las opciones de un AcabadosManualSettings, CREA (o reutiliza) tipos de piso / muro /
    /// cielo raso para cada capa de acabado habilitada, y delega en el motor de acabados la aplicación
    /// sobre los ambientes y elementos seleccionados (con REEMPLAZO de acabados previos).
    ///
    /// PATRÓN DE TIPOS: para cada capa habilitada se busca un tipo ya existente con el nombre
    /// prefijado de la capa. Si existe se reutiliza y se le reescriben espesor y material; si no se
    /// DUPLICA un tipo base y se le asigna el espesor pedido y el material (se crea el material al vuelo
    /// si no existe). Cada creación cuenta en TypesCreated.
    /// </summary>
    public class FinishApplier
    {
        /// <summary>
        /// Document that every lookup, type duplication and material creation targets; the
        /// constructor rejects null.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Finish engine built once with a null second argument and shared by ApplyManualFinishes
        /// and PreviewFinishes.
        /// </summary>
        private readonly RoomFinishBuilder _finishEngine;
        /// <summary>
        /// Lazily filled cache of the application's appearance assets, keyed by asset name ignoring
        /// case. It is built on the first FindOrCreateAppearance call that gets past the candidate
        /// and existing-element checks, and then kept for the life of this instance.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.Visual.Asset> _biblioteca;

        /// <summary>Prefijo con el que se nombran los tipos generados.</summary>
        public const string TypePrefix = "AM_";

        /// <summary>
        /// Throws ArgumentNullException when doc is null, so every later member can use _doc
        /// without checking it.
        /// </summary>
        public FinishApplier(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(StringTable.GetString454());
            _finishEngine = new RoomFinishBuilder(_doc, null);
        }

        /// <summary>
        /// Aplica los acabados a los ambientes y caras seleccionados.
        /// </summary>
        public AcabadosManualResult ApplyManualFinishes(AcabadosManualSettings settings)
        {
            // The result starts with its default values, and the two early returns below hand it
            // back with only Message set.
            var result = new AcabadosManualResult();

            // A null settings object returns at once, before any transaction is opened, so the
            // model is not touched.
            if (settings == null)
            {
                result.Message = StringTable.LookupString6507();
                return result;
            }

            // Each null selection collection counts as zero. When rooms, linked rooms and faces
            // all add up to zero, the method returns before any transaction opens.
            int nRooms = settings.SelectedRoomIds?.Count ?? 0;
            int nLinked  = settings.SelectedLinkedRooms?.Count ?? 0;
            int nFaces   = settings.Caras?.Count ?? 0;
            if (nRooms + nLinked + nFaces == 0)
            {
                result.Message = StringTable.LookupString6389();
                return result;
            }

            // Either the roof flag or the beam flag is enough to turn on the four ceiling finish
            // layers (TarrajeoTecho through PinturaTecho). Each layer still needs its own Enabled
            // flag.
            bool incluirTecho = settings.AplicarAcabadosTecho || settings.AplicarAcabadosVigas;

            // The group wraps the type-creation transaction and the engine's own changes, so both
            // are kept or undone as one unit. The using statement disposes the group whatever path
            // is taken.
            using var tg = new Autodesk.Revit.DB.TransactionGroup(_doc, StringTable.GetString1236());
            tg.Start();
            try
            {
                // Passed by ref into every Ensure*Type call. It grows only when a base type is
                // duplicated, not when an existing prefixed type is reused.
                int typesCreated = 0;

                Autodesk.Revit.DB.ElementId tarrajeoType = null, pastaMuralType = null,
                                            pinturaType = null, selladorType = null,
                                            zocaloType  = null;

                Autodesk.Revit.DB.ElementId contrapisoType = null, pegamentoType = null,
                                            ceramicaType = null;

                Autodesk.Revit.DB.ElementId tarrajeoTechoType = null, pastaTechoType = null,
                                            selladorTechoType = null, pinturaTechoType = null,
                                            cieloRasoType = null;

                Autodesk.Revit.DB.ElementId zocaloMatId  = null,
                                            molduraMatId = null;

                // True whenever ZocaloDiseno holds a non-default value. In that case the skirting
                // is applied with a material and a design instead of a layered wall type. For
                // example, a non-default design with Zocalo.Enabled yields zocaloMatId and leaves
                // zocaloType null.
                bool zocaloEsGenerico = settings.ZocaloDiseno != default;

                // Every type and material is made in this one transaction and committed before
                // ReplaceFinishes runs. A later rollback of the group still undoes them.
                using (var tx = new Autodesk.Revit.DB.Transaction(_doc, StringTable.LookupString6508()))
                {
                    tx.Start();

                    // ─ Paredes ────────────────────────────────────────────────────
                    tarrajeoType  = settings.Tarrajeo.Enabled  ? this.EnsureWallType(settings.Tarrajeo,  ref typesCreated) : null;
                    pastaMuralType= settings.PastaMural.Enabled ? this.EnsureWallType(settings.PastaMural, ref typesCreated): null;
                    pinturaType   = settings.Pintura.Enabled    ? this.EnsureWallType(settings.Pintura,    ref typesCreated) : null;
                    selladorType  = settings.Sellador.Enabled   ? this.EnsureWallType(settings.Sellador,   ref typesCreated):null;
                    // The skirting gets either a wall type or a material, never both, depending on
                    // zocaloEsGenerico.
                    zocaloType = settings.Zocalo.Enabled && !zocaloEsGenerico
                        ? this.EnsureWallType(settings.Zocalo, ref typesCreated) : null;
                    if (settings.Zocalo.Enabled && zocaloEsGenerico)
                        zocaloMatId = this.EnsureMaterial(settings.Zocalo.TypeName);
                    // Moulding always uses a material rather than a type, and the engine receives
                    // its size from Moldura.ThicknessCm divided by 30.48 to convert centimetres to
                    // feet.
                    if (settings.Moldura.Enabled)
                        molduraMatId = this.EnsureMaterial(settings.Moldura.TypeName);

                    // ─ Pisos ─────────────────────────────────────────────────────
                    contrapisoType = settings.Contrapiso.Enabled
                        ? this.EnsureFloorType(settings.Contrapiso, ref typesCreated) : null;
                    // Floor layers are built with EnsureFloorType. They apply only when their own
                    // Enabled flag is set, independent of incluirTecho.
                    pegamentoType  = settings.Pegamento.Enabled ? this.EnsureFloorType(settings.Pegamento, ref typesCreated) : null;
                    ceramicaType   = settings.Ceramica.Enabled  ? this.EnsureFloorType(settings.Ceramica,  ref typesCreated) : null;

                    // ─ Techos ────────────────────────────────────────────────────
                    tarrajeoTechoType = (incluirTecho && settings.TarrajeoTecho.Enabled)
                        ? this.EnsureFloorType(settings.TarrajeoTecho, ref typesCreated) : null;
                    // Like TarrajeoTecho just above, every ceiling finish layer is built as a
                    // floor type and only when incluirTecho is true. The suspended ceiling
                    // (CieloRaso) is the only layer that uses EnsureCeilingType.
                    pastaTechoType    = (incluirTecho && settings.PastaTecho.Enabled)
                        ? this.EnsureFloorType(settings.PastaTecho,    ref typesCreated) : null;
                    selladorTechoType = (incluirTecho && settings.SelladorTecho.Enabled)
                        ? this.EnsureFloorType(settings.SelladorTecho, ref typesCreated) : null;
                    pinturaTechoType  = (incluirTecho && settings.PinturaTecho.Enabled)
                        ? this.EnsureFloorType(settings.PinturaTecho,  ref typesCreated) : null;

                    // ─ Cielo Raso ────────────────────────────────────────────────
                    cieloRasoType = (settings.AplicarCieloRaso && settings.CieloRaso.Enabled)
                        ? this.EnsureCeilingType(settings.CieloRaso, ref typesCreated) : null;

                    // Commits the types and materials so the engine can reference their ids. These
                    // stay in the group until the assimilate or rollback below.
                    tx.Commit();
                }
                // Reports only duplicated types. Reused prefixed types are rewritten but not
                // counted. The parameter block below converts the centimetre inputs to feet by
                // dividing by 30.48, so a 10 cm skirting height becomes about 0.328 ft.
                result.TypesCreated = typesCreated;

                // ──────────────────────────────────────────────────────────────
                // 4) Construir instrucciones de aplicación.
                // ──────────────────────────────────────────────────────────────
                var settingsMotor = new FinishParameters
                {
                    SelectedRoomIds    = settings.SelectedRoomIds?.ToList() ?? new List<Autodesk.Revit.DB.ElementId>(),
                    AmbientesVinculados = (settings.SelectedLinkedRooms ?? new System.Collections.Generic.List<LinkedRoomRef>())
                                            .Select(r => (r.LinkInstanceId, r.LinkedRoomUniqueId)).ToList(),
                    Caras              = settings.Caras?.ToList() ?? new List<Autodesk.Revit.DB.Reference>(),

                    AplicarTarrajeo   = (tarrajeoType   != null),
                    AplicarPastaMural = (pastaMuralType != null),
                    AplicarPintura    = (pinturaType    != null),
                    AplicarSellador   = (selladorType   != null),
                    AplicarZocalo     = (zocaloType     != null) || (settings.Zocalo.Enabled && zocaloEsGenerico),
                    ZocaloDiseno      = zocaloEsGenerico ? (SkirtingDesign)settings.ZocaloDiseno : default(SkirtingDesign),
                    ZocaloMaterialId  = zocaloMatId,
                    ZocaloEspesor     = settings.Zocalo.ThicknessFeet,
                    TarrajeoTypeId    = tarrajeoType,
                    PastaMuralTypeId  = pastaMuralType,
                    PinturaTypeId     = pinturaType,
                    SelladorTypeId    = selladorType,
                    ZocaloTypeId      = zocaloType,
                    ZocaloAltura      = settings.ZocaloAlturaCm / 30.48,

                    AplicarContrapiso    = (contrapisoType    != null),
                    AplicarPegamentoPiso = (pegamentoType     != null),
                    AplicarCeramica      = (ceramicaType      != null),
                    ContrapisoTypeId     = contrapisoType,
                    PegamentoPisoTypeId  = pegamentoType,
                    CeramicaTypeId       = ceramicaType,

                    AplicarAcabadosTecho   = settings.AplicarAcabadosTecho,
                    TarrajeoTechoTypeId    = tarrajeoTechoType,
                    PastaTechoTypeId       = pastaTechoType,
                    SelladorTechoTypeId    = selladorTechoType,
                    PinturaTechoTypeId     = pinturaTechoType,

                    AplicarAcabadosVigas = settings.AplicarAcabadosVigas,
                    AplicarMoldura    = settings.Moldura.Enabled,
                    MolduraDiseno     = settings.MolduraDiseno,
                    MolduraMaterialId = molduraMatId,
                    MolduraTamano     = settings.Moldura.ThicknessCm / 30.48,

                    AplicarCieloRaso   = (cieloRasoType != null),
                    CieloRasoTypeId    = cieloRasoType,
                    CieloRasoOffset    = settings.CieloRasoOffsetCm / 30.48
                };

                // ──────────────────────────────────────────────────────────────
                // 5) Aplicar sobre los elementos seleccionados (reemplazando).
                // ──────────────────────────────────────────────────────────────
                var engineResult = _finishEngine.Analizar(settingsMotor, this.WriteTraceParameters);

                // Adaptar el resultado del motor al modelo de resultado de la ventana.
                result.Detalle = engineResult;
                // Copies the engine's created-element counts into the window's result model one to
                // one.
                result.FloorsCreated   = engineResult.FloorsCreated;
                result.WallsCreated    = engineResult.WallsCreated;
                result.CeilingsCreated = engineResult.CeilingsCreated;
                // The engine's count of replaced finishes becomes PreviousDeleted.
                result.PreviousDeleted = engineResult.Reemplazados;
                // Engine errors are appended, so any errors already on the result are kept.
                result.Errors.AddRange(engineResult.Errors);
                result.Success = engineResult.Success;
                result.Message = engineResult.Message;

                // The group is kept only when the engine reports success. Otherwise every change
                // in the group is undone, including the types and materials committed above, so a
                // failed run leaves no new AM types behind.
                if (engineResult.Success) tg.Assimilate();
                else tg.RollBack();
            }
            catch (Exception ex)
            {
                // Rolls back only while the group is still open. An exception raised after
                // Assimilate or RollBack has already ended the group skips this call.
                if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack();
                result.Success = false;
                // The message is a fixed prefix plus the exception text, while Errors keeps the
                // full exception string with its stack trace.
                result.Message = StringTable.GetString5016() + ex.Message;
                result.Errors.Add(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Aplica los acabados sobre los ambientes/muros/techos seleccionados sin abrir
        /// transacciones propias. Devuelve un resultado con los elementos reemplazados por el motor.
        /// </summary>
        public AcabadosManualResult PreviewFinishes(AcabadosManualSettings settings)
        {
            // Only the selection lists are filled in, and every layer flag and type id keeps its
            // FinishParameters default. This method also skips type creation and the trace
            // callback, and the engine is called directly with whatever transaction the caller
            // holds.
            var engine = _finishEngine;

            var motor = new FinishParameters
            {
                SelectedRoomIds = settings.SelectedRoomIds?.ToList() ?? new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>(),
                AmbientesVinculados = (settings.SelectedLinkedRooms ?? new System.Collections.Generic.List<LinkedRoomRef>())
                    .Select(r => (r.LinkInstanceId, r.LinkedRoomUniqueId)).ToList(),
                Caras = settings.Caras?.ToList() ?? new System.Collections.Generic.List<Autodesk.Revit.DB.Reference>(),
            };

            // Uses the one-argument overload, so no comment or mark parameters are written on the
            // elements it touches.
            var rMotor = engine.ReplaceFinishes(motor);

            // Carries only success, message, the replaced count and the errors. The
            // created-element counts and TypesCreated keep their defaults.
            var rr = new AcabadosManualResult
            {
                Success        = rMotor.Success,
                Message        = rMotor.Message,
                PreviousDeleted = rMotor.Reemplazados
            };
            rr.Errors.AddRange(rMotor.Errors);
            return rr;
        }

        /// <summary>
        /// Callback the engine calls for each element it creates, passing a maestro string and a
        /// nivel string. It writes a trace code into the instance comments and a mark built from
        /// the same data. Failures are logged and never thrown back to the engine.
        /// </summary>
        private void WriteTraceParameters(Autodesk.Revit.DB.Element el, string maestro, string nivel)
        {
            // The fallback name is used when the element's type is not an ElementType or has a
            // null name. Otherwise the type name is used with one substring replaced.
            string materialName = StringTable.LookupString6509();
            try {
                var et = _doc.GetElement(el.GetTypeId()) as ElementType;
                if (et != null) materialName = (et.Name ?? StringTable.LookupString6509()).Replace(StringTable.GetString462(), StringTable.DecodedString195());
            } catch (Exception ex) { ErrorLogger.LogException(StringTable.LookupString6510(), StringTable.LookupString6511(), ex); }
            // Maps nivel to a token by comparing it with table strings. Two different nivel values
            // share the same token, and any value not listed gets the default token.
            string token = nivel switch {
                var m when m == StringTable.GetString1239() => StringTable.GetString1246(),
                var m when m == StringTable.GetString1242() => StringTable.GetString1249(),
                var m when m == StringTable.GetString1243() => StringTable.GetString1250(),
                var m when m == StringTable.GetString1241() => StringTable.GetString1248(),
                var m when m == StringTable.GetString1245() => StringTable.GetString1248(),
                _ => StringTable.GetString1247()
            };
            // The comment code is built by plain concatenation of fixed pieces with maestro, the
            // token and the material name, with no sanitizing.
            string codigo = StringTable.GetString1303() + maestro + StringTable.GetString442() + token + StringTable.DecodedString180() + materialName;
            WriteIfWritable(el,
                Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                codigo);

            // The mark passes maestro and the material name through SanitizeText and appends the
            // element id, so no two elements get the same mark from one run.
            WriteIfWritable(el,
                Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK,
                string.Format(StringTable.LookupString6512(), StringTable.GetString1235(), SanitizeText(maestro), SanitizeText(materialName), el.Id));
        }

        /// <summary>Limpia el texto antes de escribirlo en un parámetro.</summary>
        private static string SanitizeText(string material)
        {
            // For a null or empty input, the fixed replacement string is returned.
            // Otherwise four substrings are replaced in turn, each on the output of the previous
            // one.
            if (string.IsNullOrEmpty(material)) return StringTable.DecodedString195();
            return material.Replace(StringTable.DecodedString199(),  StringTable.DecodedString195())
                           .Replace(StringTable.LookupString6513(),  StringTable.DecodedString195())
                           .Replace(StringTable.DecodedString359(),  StringTable.DecodedString195())
                           .Replace(StringTable.ResourceString2233(),   StringTable.DecodedString195());
        }

        /// <summary>Escribe un parámetro Texto sólo si existe y es editable.</summary>
        private static void WriteIfWritable(
            Autodesk.Revit.DB.Element el,
            Autodesk.Revit.DB.BuiltInParameter bip,
            string valor)
        {
            // Writes only to a parameter that exists, is not read-only and stores a string, so
            // numeric or id parameters are left alone. Any exception is logged, so one bad element
            // does not stop the engine's loop.
            try
            {
                var p = el.get_Parameter(bip);
                if (p != null && !p.IsReadOnly && p.StorageType == Autodesk.Revit.DB.StorageType.String)
                    p.Set(valor);
            }
            catch (Exception ex) {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.LookupString6514(), StringTable.LookupString6515() + ex.Message, ex);
            }
        }

        /// <summary>Antepone el prefijo de tipo al nombre de la capa.</summary>
        private string PrefixName(string nombre) => StringTable.GetString462() + nombre;

        /// <summary>Lee el CompoundStructure de un tipo de muro, piso o techo via la API Revit.</summary>
        private static Autodesk.Revit.DB.CompoundStructure GetStructure(Autodesk.Revit.DB.ElementType type)
        {
            // Only wall, floor and ceiling types have a structure here; any other ElementType
            // gives null. EnsureLayer then returns false and GetMainMaterialId returns null.
            return type switch
            {
                Autodesk.Revit.DB.WallType  wt => wt.GetCompoundStructure(),
                Autodesk.Revit.DB.FloorType ft => ft.GetCompoundStructure(),
                Autodesk.Revit.DB.CeilingType ct => ct.GetCompoundStructure(),
                _ => null
            };
        }

        /// <summary>Escribe un CompoundStructure de vuelta en el tipo via API Revit C#.</summary>
        private static void SetStructure(Autodesk.Revit.DB.ElementType type, Autodesk.Revit.DB.CompoundStructure cs)
        {
            // Any other type falls through the switch with no effect, to match GetStructure.
            switch (type)
            {
                case Autodesk.Revit.DB.WallType  wt: wt.SetCompoundStructure(cs); break;
                case Autodesk.Revit.DB.FloorType ft: ft.SetCompoundStructure(cs); break;
                case Autodesk.Revit.DB.CeilingType ct: ct.SetCompoundStructure(cs); break;
            }
        }
        /// <summary>
        /// Deja el tipo (muro, piso o cielo raso) con el espesor y material dados, reescribiendo
        /// su estructura compuesta como una sola capa. Si alguna escritura falla se registra y se
        /// sigue con lo que haya. Devuelve true si el espesor final coincide con el pedido.
        /// </summary>
        private bool EnsureLayer(Autodesk.Revit.DB.ElementType type, double thicknessFeet,
                             Autodesk.Revit.DB.ElementId materialId = null)
        {
            // Returns false for a null type without touching anything. The three Ensure*Type
            // callers ignore this return value.
            if (type == null) return false;
            // Clamps to at least 1 mm, expressed in feet, so a 0 or negative request becomes
            // 0.00328 ft.
            thicknessFeet = System.Math.Max(thicknessFeet, 0.0032808398950131233);  // mínimo 1 mm en pies

            // Wall layers are tagged with the Finish1 function, while floor and ceiling layers are
            // tagged as Structure.
            var func = type is Autodesk.Revit.DB.WallType
                ? Autodesk.Revit.DB.MaterialFunctionAssignment.Finish1
                : Autodesk.Revit.DB.MaterialFunctionAssignment.Structure; // Structure o Finish

            // Uses the given material if there is one, then the type's current layer 0 material,
            // then InvalidElementId, which leaves the new layer without a material.
            var mat = materialId ?? GetMainMaterialId(type) ?? Autodesk.Revit.DB.ElementId.InvalidElementId;
            try
            {
                // Replaces the whole structure with a single layer, so every layer the type had
                // before is discarded. An exception is logged, and the width and material passes
                // below still run on whatever structure the type now has.
                var cs = Autodesk.Revit.DB.CompoundStructure.CreateSingleLayerCompoundStructure(
                    func, thicknessFeet, mat);
                // Floor and ceiling structures get their end cap set to the enum value 3; wall
                // structures keep the default.
                if (!(type is Autodesk.Revit.DB.WallType)) cs.EndCap = (Autodesk.Revit.DB.EndCapCondition)3;
                SetStructure(type, cs);
            }
            catch (Exception ex) {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.LookupString6516(), StringTable.LookupString6517() + ((Autodesk.Revit.DB.Element)type).Name + StringTable.DecodedString368() + ex.Message, ex);
            }

            // Si el espesor sigue sin coincidir con el pedido, se ajusta el ancho de la capa directamente.
            var cs2 = GetStructure(type);
            // Second pass, run only when the stored width differs from the request by more than
            // 0.00001 ft. It sets layer 0 to the requested width directly.
            if (cs2 != null && System.Math.Abs(cs2.GetWidth() - thicknessFeet) > 0.00001)  // error 0.01mm
            {
                try { cs2.SetLayerWidth(0, thicknessFeet); SetStructure(type, cs2); }
                catch (Exception ex) {
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.LookupString6516(), StringTable.LookupString6518() + ((Autodesk.Revit.DB.Element)type).Name + StringTable.DecodedString368() + ex.Message, ex);
                }
            }

            // Asegura además el material de la capa.
            var cs3 = GetStructure(type);
            // Third pass, which writes the material onto layer 0 only when a valid id was found.
            // This covers types whose single-layer rewrite failed.
            if (cs3 != null && mat != Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                try { cs3.SetMaterialId(0, mat); SetStructure(type, cs3); }
                catch (Exception ex) {
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.LookupString6516(), StringTable.LookupString6519() + ((Autodesk.Revit.DB.Element)type).Name + StringTable.DecodedString368() + ex.Message, ex);
                }
            }

            var cs4 = GetStructure(type);
            // The final check allows 0.0001 ft of difference, which is looser than the second
            // pass. For example, a stored 0.03290 ft against a requested 0.03281 ft still counts
            // as done.
            bool hecho = cs4 != null && System.Math.Abs(cs4.GetWidth() - thicknessFeet) <= 0.0001;
            return hecho;
        }

        /// <summary>Devuelve el ElementId del material principal de una estructura compuesta.</summary>
        private static Autodesk.Revit.DB.ElementId GetMainMaterialId(Autodesk.Revit.DB.ElementType a)
        {
            // Returns null for unsupported types or when reading layer 0 throws, which lets the ??
            // chain in EnsureLayer move on to InvalidElementId.
            try { return GetStructure(a)?.GetMaterialId(0); }
            catch { return null; }
        }

        // ─────────────────────────────────────────────────────────────────────
        // MATERIALES
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Si no hay un material EXISTENTE con el nombre prefijado, se CREA uno dedicado para la
        /// superficie y el diseño.
        /// </summary>
        private Autodesk.Revit.DB.ElementId EnsureMaterial(string diseno)
        {
            // Looks up a material by the prefixed name, ignoring case, and takes the first match.
            // Failures return InvalidElementId, which makes EnsureLayer skip its material pass.
            try
            {
                string matName = StringTable.GetString462() + diseno;

                var existing = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Material))
                    .Cast<Autodesk.Revit.DB.Material>()
                    .FirstOrDefault(m =>
                        m.Name.Equals(matName, System.StringComparison.OrdinalIgnoreCase));
                // A new material is created only when no material with that name exists.
                var mat = existing?.Id
                          ?? Autodesk.Revit.DB.Material.Create(_doc, matName);

                // Styling is applied to new materials and to existing ones that have no appearance
                // asset. An existing material that already has an appearance is returned
                // untouched, which keeps edits made to it in the model.
                if (_doc.GetElement(mat) is Autodesk.Revit.DB.Material mObj &&
                    (existing == null ||
                     mObj.AppearanceAssetId == Autodesk.Revit.DB.ElementId.InvalidElementId))
                {
                    // Color distintivo del diseño, también en materiales existentes sin apariencia.
                    var color = ColorFor(diseno);
                    // The same colour goes on the shading and the surface pattern. Pattern colour
                    // and shininess or smoothness sit in separate try blocks, so one failure does
                    // not skip the other.
                    mObj.Color = color;
                    try { mObj.SurfaceForegroundPatternColor = color; } catch (Exception ex) { ErrorLogger.LogException(StringTable.LookupString6510(), StringTable.LookupString6520(), ex); }
                    try { mObj.Shininess = 20; mObj.Smoothness = 40; } catch (Exception ex) { ErrorLogger.LogException(StringTable.LookupString6510(), StringTable.LookupString6520(), ex); }

                    // Intentar asignar una apariencia desde la biblioteca de Revit.
                    var appId = this.FindOrCreateAppearance(diseno, matName);
                    // The appearance is set only when FindOrCreateAppearance found or made one.
                    // Otherwise the material keeps just the colour.
                    if (appId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                        mObj.AppearanceAssetId = appId;
                }

                return mat;
            }
            catch (Exception ex) {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.LookupString6520(), StringTable.LookupString6521() + diseno + StringTable.DecodedString368() + ex.Message, ex);
                return Autodesk.Revit.DB.ElementId.InvalidElementId;
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // APARIENCIAS VINCULADAS A MATERIAL
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Candidatas de apariencia para un tipo de diseño, en orden de preferencia.
        /// </summary>
        private static string[] GetAppearanceCandidates(string diseno)
        {
            // Runs an ordered chain of contains-tests on the normalized design name, and the first
            // group that matches wins. A name holding keys from two groups therefore gets the
            // earlier group. Only the design name is normalized, so a key matches only if it is
            // already lowercase without accents. No match returns an empty array.
            string n = NormalizeName(diseno);
            bool Contiene(params string[] claves) => claves.Any(n.Contains);

            if (Contiene(StringTable.LookupString6522(), StringTable.LookupString6523()))
                return new[] { StringTable.LookupString6524(), StringTable.LookupString6525(), StringTable.LookupString6526() };
            if (Contiene(StringTable.LookupString6527(), StringTable.LookupString6528(), StringTable.LookupString6529()))
                return new[] { StringTable.LookupString6530(), StringTable.LookupString6531(), StringTable.LookupString6532() };
            if (Contiene(StringTable.LookupString6533(), StringTable.LookupString6534()))
                return new[] { StringTable.LookupString6535(), StringTable.LookupString6536(), StringTable.LookupString6537() };
            if (Contiene(StringTable.LookupString6538(), StringTable.LookupString6539()))
                return new[] { StringTable.LookupString6540(), StringTable.LookupString6541(), StringTable.LookupString6542() };
            if (Contiene(StringTable.LookupString6543(), StringTable.LookupString6544(), StringTable.LookupString6545(),
                         StringTable.LookupString6546(), StringTable.LookupString6547(), StringTable.LookupString6548()))
                return new[] { StringTable.LookupString6549(), StringTable.LookupString6550(), StringTable.LookupString6551() };
            if (Contiene(StringTable.LookupString6552()))
                return new[] { StringTable.LookupString6553(), StringTable.LookupString6554(), StringTable.LookupString6555() };
            if (Contiene(StringTable.LookupString6556(), StringTable.GetString1288(), StringTable.GetString1287(), StringTable.GetString1289()))
                return new[] { StringTable.LookupString6557(), StringTable.LookupString6558(), StringTable.LookupString6559() };
            if (Contiene(StringTable.GetString1276(), StringTable.GetCachedString864(), StringTable.LookupString6560(),
                         StringTable.LookupString6561(), StringTable.LookupString6562()))
                return new[] { StringTable.LookupString6563(), StringTable.LookupString6564(), StringTable.LookupString6565() };
            if (Contiene(StringTable.GetString1278(), StringTable.GetString1279(), StringTable.LookupString6566(), StringTable.LookupString6567()))
                return new[] { StringTable.GetString643(), StringTable.GetString644(), StringTable.LookupString6563() };
            if (Contiene(StringTable.GetString1261(), StringTable.LookupString6568(), StringTable.GetString1262()))
                return new[] { StringTable.LookupString6569(), StringTable.LookupString6570(), StringTable.LookupString6571() };
            if (Contiene(StringTable.GetString1266(), StringTable.GetString1267(), StringTable.GetString1268(), StringTable.GetString1269()))
                return new[] { StringTable.LookupString6571(), StringTable.LookupString6570(), StringTable.LookupString6572() };
            if (Contiene(StringTable.GetString1271(), StringTable.GetString1272(), StringTable.GetString1273()))
                return new[] { StringTable.LookupString6573(), StringTable.LookupString6574(), StringTable.LookupString6570() };
            if (Contiene(StringTable.GetString1251(), StringTable.GetString1301(), StringTable.LookupString6575(),
                         StringTable.GetString1298(), StringTable.GetString1300(), StringTable.LookupString6576()))
                return new[] { StringTable.LookupString6577(), StringTable.LookupString6573(), StringTable.LookupString6571() };
            if (Contiene(StringTable.GetString1255(), StringTable.GetString1256(), StringTable.LookupString6578()))
                return new[] { StringTable.LookupString6573(), StringTable.LookupString6571() };
            if (Contiene(StringTable.GetString1275()))
                return new[] { StringTable.LookupString6549(), StringTable.LookupString6550(), StringTable.LookupString6551() };
            if (Contiene(StringTable.GetString1291(), StringTable.GetString1292(), StringTable.GetString1295(),
                         StringTable.GetString1294(), StringTable.GetString1296(), StringTable.LookupString6579()))
                return new[] { StringTable.LookupString6580(), StringTable.GetString644(), StringTable.LookupString6581() };
            return System.Array.Empty<string>();
        }

        /// <summary>Normaliza un nombre quitando tildes y pasando a minúsculas ordinales.</summary>
        private static string NormalizeName(string input)
        {
            // Lowercases, then decomposes with FormD so accented letters split into a base letter
            // plus a combining mark, and drops those marks. For example, "Cerámica" becomes
            // "ceramica", and null becomes an empty string.
            string normalized = (input ?? string.Empty)
                .ToLowerInvariant()
                .Normalize(System.Text.NormalizationForm.FormD);

            var sb = new System.Text.StringBuilder(normalized.Length);
            foreach (char ch in normalized)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Busca un AppearanceAssetElement ya existente en el documento con el nombre del material;
        /// si no lo hay, lo crea a partir del primer candidato disponible en la biblioteca de Revit.
        /// </summary>
        private Autodesk.Revit.DB.ElementId FindOrCreateAppearance(string diseno, string materialName)
        {
            // Designs with no candidate names get no appearance, and the document and library are
            // not searched.
            var baseNames = GetAppearanceCandidates(diseno);
            if (baseNames == null || baseNames.Length == 0) return Autodesk.Revit.DB.ElementId.InvalidElementId;

            try
            {
                // An appearance element already named after the material is reused, so repeat runs
                // do not add another one.
                var existing = Autodesk.Revit.DB.AppearanceAssetElement
                    .GetAppearanceAssetElementByName(_doc, materialName);
                if (existing != null) return existing.Id;

                // The library is read from the application once per instance. Later calls only
                // query the cached dictionary.
                if (_biblioteca == null)
                {
                    _biblioteca = new System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.Visual.Asset>(
                        System.StringComparer.OrdinalIgnoreCase);  // para nombres repetidos solo se retiene el primero.
                    foreach (var a in _doc.Application.GetAssets(Autodesk.Revit.DB.Visual.AssetType.Appearance))
                        if (!string.IsNullOrEmpty(a.Name) && !_biblioteca.ContainsKey(a.Name))
                            _biblioteca[a.Name] = a;
                }
                // Candidates are tried in preference order, and names missing from the library are
                // skipped. If none is present, the method falls through to InvalidElementId.
                foreach (var baseName in baseNames)
                {
                    if (!_biblioteca.TryGetValue(baseName, out var src)) continue;
                    // Creates a document appearance element named after the material from the
                    // library asset and returns its id.
                    return Autodesk.Revit.DB.AppearanceAssetElement.Create(_doc, materialName, src).Id;
                }
            }
            catch (Exception ex) {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.LookupString6582(), StringTable.LookupString6583() + diseno + StringTable.DecodedString368() + ex.Message, ex);
            }

            return Autodesk.Revit.DB.ElementId.InvalidElementId;
        }

        /// <summary>Retorna un colorRGB representativo para el diseño.</summary>
        private static Autodesk.Revit.DB.Color ColorFor(string diseno)
        {
            // Matches the normalized name in a fixed order, first hit wins. Several groups share
            // the same brown, and any name matching no key gets the neutral grey 200,200,198.
            string d = NormalizeName(diseno);

            if (d.Contains(StringTable.GetString1266()))  return new Autodesk.Revit.DB.Color(240, 240, 238);
            if (d.Contains(StringTable.GetString1271()))  return new Autodesk.Revit.DB.Color(236, 234, 228);
            if (d.Contains(StringTable.GetString1291()))  return new Autodesk.Revit.DB.Color(198, 196, 190);
            if (d.Contains(StringTable.GetString1261()))  return new Autodesk.Revit.DB.Color(214, 214, 210);
            if (d.Contains(StringTable.GetString1276()))  return new Autodesk.Revit.DB.Color(168, 168, 165);
            if (d.Contains(StringTable.GetString1278()))  return new Autodesk.Revit.DB.Color(150, 148, 145);
            if (d.Contains(StringTable.LookupString6556()) ||
                d.Contains(StringTable.LookupString6552()))  return new Autodesk.Revit.DB.Color(224, 214, 196);
            if (d.Contains(StringTable.LookupString6543()) ||
                d.Contains(StringTable.LookupString6544()) ||
                d.Contains(StringTable.LookupString6545()) ||
                d.Contains(StringTable.LookupString6522()) ||
                d.Contains(StringTable.LookupString6528()))  return new Autodesk.Revit.DB.Color(150, 104, 62);
            if (d.Contains(StringTable.GetString1275()))  return new Autodesk.Revit.DB.Color(150, 104, 62);
            if (d.Contains(StringTable.GetString1255()) ||
                d.Contains(StringTable.GetString1298()))  return new Autodesk.Revit.DB.Color(246, 245, 241);
            if (d.Contains(StringTable.GetString1251()))  return new Autodesk.Revit.DB.Color(245, 245, 244);

            return new Autodesk.Revit.DB.Color(200, 200, 198);
        }

        // ─────────────────────────────────────────────────────────────────────
        // CREACIÓN DE TIPOS
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve el ElementId del tipo de muro correspondiente a la capa, creándolo si
        /// hace falta. Estrategia: 1º reutilizar un tipo cuyo NOMBRE coincide con el nombre prefijado
        /// de la capa (reescribiendo espesor y material); 2º duplicar el primer tipo básico y
        /// parametrizar el espesor. Cada creación incrementa typesCreated.
        /// </summary>
        private Autodesk.Revit.DB.ElementId EnsureWallType(MelmeBex.Models.AcabadosManual.FinishLayerSettings layer, ref int typesCreated)
        {
            // Returns null when layer is null or its TypeName is blank, and the
            // layer is then not applied.
            if (layer == null || string.IsNullOrWhiteSpace(layer.TypeName)) return null;

            string fullName = this.PrefixName(layer.TypeName);

            // Looks up a wall type whose name equals the prefixed layer name, ignoring case, so a
            // type made on an earlier run is found again.
            var matching = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.WallType))
                .Cast<Autodesk.Revit.DB.WallType>()
                .FirstOrDefault(w => string.Equals(w.Name, fullName, System.StringComparison.OrdinalIgnoreCase));

            // Both the thickness clamp and EnsureMaterial run before the reuse branch, so a reused
            // type also gets its material refreshed.
            double targetThickness  = System.Math.Max(layer.ThicknessFeet, 0.0032808398950131233);
            var    matId            = EnsureMaterial(layer.TypeName);

            // A reused type is rewritten to the requested width and material but not counted in
            // typesCreated.
            if (matching != null)
            {
                this.EnsureLayer(matching, targetThickness, matId);
                return matching.Id;
            }

            // The base must be a Basic wall, so curtain and stacked wall types are never
            // duplicated; the collector's first match is used.
            var baseWall = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.WallType))
                .Cast<Autodesk.Revit.DB.WallType>()
                .FirstOrDefault(w => w.Kind == Autodesk.Revit.DB.WallKind.Basic);

            if (baseWall == null) return null;

            // Returns null when duplication does not produce a WallType, and that layer is then
            // off in the engine parameters.
            if (baseWall.Duplicate(fullName) is not Autodesk.Revit.DB.WallType dup) return null;

            // The duplicate is counted even when EnsureLayer could not reach the requested width.
            this.EnsureLayer(dup, targetThickness, matId);
            typesCreated++;
            return dup.Id;
        }

        /// <summary>
        /// Igual que EnsureWallType pero para tipos de piso. Preferencia: reutilizar un FloorType cuyo
        /// NOMBRE coincida con el nombre prefijado de la capa; si no existe, se duplica el primero
        /// que no sea losa de cimentación.
        /// </summary>
        private Autodesk.Revit.DB.ElementId EnsureFloorType(MelmeBex.Models.AcabadosManual.FinishLayerSettings layer, ref int typesCreated)
        {
            // Same guard as EnsureWallType: a null layer or a type name rejected by
            // StringChecks.gew yields null.
            if (layer == null || string.IsNullOrWhiteSpace(layer.TypeName)) return null;

            string fullName = this.PrefixName(layer.TypeName);

            var matching = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.FloorType))
                .Cast<Autodesk.Revit.DB.FloorType>()
                .FirstOrDefault(f => string.Equals(f.Name, fullName, System.StringComparison.OrdinalIgnoreCase));

            double targetThickness  = System.Math.Max(layer.ThicknessFeet, 0.0032808398950131233);
            var    matId            = EnsureMaterial(layer.TypeName);

            if (matching != null)
            {
                this.EnsureLayer(matching, targetThickness, matId);
                return matching.Id;
            }

            // Foundation slab types are excluded as a base; the first other floor type in
            // collector order is duplicated.
            var baseFloor = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.FloorType))
                .Cast<Autodesk.Revit.DB.FloorType>()
                .FirstOrDefault(f => !f.IsFoundationSlab);

            if (baseFloor == null) return null;

            // A failed or mistyped duplicate returns null, and nothing is counted.
            if (baseFloor.Duplicate(fullName) is not Autodesk.Revit.DB.FloorType dup) return null;

            this.EnsureLayer(dup, targetThickness, matId);
            typesCreated++;
            return dup.Id;
        }

        /// <summary>
        /// Igual que EnsureWallType pero para tipos de cielo raso; si no hay uno con el nombre
        /// prefijado se duplica el primer tipo de cielo raso del documento.
        /// </summary>
        private Autodesk.Revit.DB.ElementId EnsureCeilingType(MelmeBex.Models.AcabadosManual.FinishLayerSettings layer, ref int typesCreated)
        {
            // Same guard and flow as the other two type builders, but with ceiling types.
            if (layer == null || string.IsNullOrWhiteSpace(layer.TypeName)) return null;

            string fullName = this.PrefixName(layer.TypeName);

            var matching = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.CeilingType))
                .Cast<Autodesk.Revit.DB.CeilingType>()
                .FirstOrDefault(c => string.Equals(c.Name, fullName, System.StringComparison.OrdinalIgnoreCase));

            double targetThickness  = System.Math.Max(layer.ThicknessFeet, 0.0032808398950131233);
            var    matId            = EnsureMaterial(layer.TypeName);

            if (matching != null)
            {
                this.EnsureLayer(matching, targetThickness, matId);
                return matching.Id;
            }

            // Any ceiling type can serve as the base; the first one found is duplicated.
            var baseCeiling = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.CeilingType))
                .Cast<Autodesk.Revit.DB.CeilingType>()
                .FirstOrDefault();

            if (baseCeiling == null) return null;

            if (baseCeiling.Duplicate(fullName) is not Autodesk.Revit.DB.CeilingType dup) return null;

            // The new ceiling type is reduced to one layer of the requested width and material,
            // then counted.
            this.EnsureLayer(dup, targetThickness, matId);
            typesCreated++;
            return dup.Id;
        }
    }
}
