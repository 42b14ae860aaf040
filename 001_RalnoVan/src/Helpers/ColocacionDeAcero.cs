/*
 * Checks the chosen concrete members for steel that is already there, asks the user once whether
 * to skip those members, replace that steel or add on top, then deletes and tags inside the
 * caller's transaction and records what was placed. The caller runs Iniciar, then Revisar or
 * RevisarUnion, creates the bars, and calls AntesDeConfirmar before committing and Confirmada
 * after committing. Preparar takes a snapshot of every steel id, and MarcarNuevas compares against
 * it to find the new bars. Each new bar gets an extensible storage entity with its group, its
 * batch and its members. A static per-session history of batches, keyed by document and group, is
 * what Ultima and Deshacer use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Revisa el acero que ya tienen las piezas antes de armar, deja elegir
    /// omitir, reemplazar o agregar, marca las barras nuevas con su grupo y
    /// guarda los lotes de la sesion para poder deshacer la ultima colocacion.
    /// </summary>
    internal sealed class ColocacionDeAcero : IDisposable
    {
        /// <summary>Schema de la marca: el <b>grupo</b>, el <b>lote</b> y las
        /// <b>piezas</b> para las que se coloco.</summary>
        private const string SchemaNombre = "EvvilinColocacionAcero";
        /// <summary>
        /// The same GUID is used by Schema.Lookup when reading marks and by CrearSchema when the
        /// schema is first created, so marks written earlier in the document can still be found.
        /// </summary>
        private static readonly Guid SchemaGuid = new("5c2e8b14-9d3a-4f6e-a1b7-0e4c6d82f913");
        private const string CampoGrupo = "Grupo";
        private const string CampoLote = "Lote";
        private const string CampoPiezas = "Piezas";

        /// <summary>
        /// These categories are used both to find candidate bars around a member and to take the
        /// snapshot of all steel in the document.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasAcero =
            [BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein, BuiltInCategory.OST_PathRein];

        /// <summary>Holgura hacia afuera, por cada lado, del cuadro que busca lo
        /// que ya toca la pieza.</summary>
        private const double HolguraFt = 1.0;

        /// <summary>
        /// MaxNombres limits how many members the dialog names. With 11 clashing members, 8 are
        /// listed and one extra line reports the other 3. MaxLotes limits the history kept for each
        /// document and group.
        /// </summary>
        private const int MaxNombres = 8;
        private const int MaxLotes = 10;

        /// <summary>Desde cuantas piezas se muestra el aviso de espera.</summary>
        private const int PiezasSinEspera = 30;

        /// <summary>
        /// This history is static, so every instance shares it for the life of the process. It is
        /// held only in memory and is never written to the document.
        /// </summary>
        private static readonly Dictionary<string, List<Lote>> Historial = new();

        private readonly Document _doc;
        /// <summary>
        /// The snapshot of all steel ids, stored as long values. It stays null until Preparar
        /// succeeds, and AntesDeConfirmar does nothing while it is null.
        /// </summary>
        private HashSet<long>? _previas;
        /// <summary>
        /// Filled by Decidir when the user chooses replace. Nothing is deleted until
        /// BorrarReemplazado runs.
        /// </summary>
        private readonly List<ElementId> _reemplazar = new List<ElementId>();
        /// <summary>
        /// Written by MarcarNuevas and read later by Confirmada, so both calls must be made on the
        /// same instance.
        /// </summary>
        private readonly List<ElementId> _nuevas = new List<ElementId>();
        /// <summary>
        /// The members that are actually reinforced. They are written into each mark, and their
        /// count is stored in the batch.
        /// </summary>
        private List<ElementId> _piezas = new List<ElementId>();

        /// <summary>La colocacion en curso, o null.</summary>
        public static ColocacionDeAcero? Actual { get; private set; }

        public GrupoArmado Grupo { get; }
        public Document Documento => _doc;

        /// <summary>
        /// Actual gives other code access to the placement in progress. Calling Iniciar again
        /// replaces it.
        /// </summary>
        public static ColocacionDeAcero Iniciar(Document doc, GrupoArmado grupo)
        {
            var c = new ColocacionDeAcero(doc, grupo);
            Actual = c;
            return c;
        }

        public void Dispose()
        {
            // Actual is cleared only if it still points to this instance, so disposing an older
            // instance leaves a newer one in place.
            if (ReferenceEquals(Actual, this)) Actual = null;
        }

        private ColocacionDeAcero(Document doc, GrupoArmado grupo)
        {
            _doc = doc;
            Grupo = grupo;
        }

        /// <summary>Hay que confirmar antes de seguir: <paramref name="piezas"/> pasa
        /// a ser lo que queda despues de descontar lo que el usuario eligio omitir.</summary>
        public bool Revisar(ref List<ElementId> piezas)
        {
            var conAcero = new List<(Element Pieza, List<ElementId> Barras)>();

            // The wait overlay appears only above 30 members. A null resource is allowed in a
            // using statement, so smaller selections show nothing. The overlay closes before the
            // dialog opens.
            using (piezas.Count > PiezasSinEspera ? BusyOverlay.Show(Lang.Get("Busy_Working"), "") : null)
            {
                foreach (var id in piezas)
                {
                    var pieza = _doc.GetElement(id);
                    // Ids that no longer resolve are skipped here but stay in the list that is
                    // returned, because only skipped members are removed from it.
                    if (pieza is null) continue;

                    var barras = AceroDe(pieza);
                    if (barras.Count > 0) conAcero.Add((pieza, barras));
                }
            }

            // If the user cancels, Preparar is never called, so _previas stays null and later
            // calls to AntesDeConfirmar do nothing.
            if (!Decidir(conAcero, piezas.Count, out var omitidas))
                return false;

            // For example, 5 members with 2 clashing and skip chosen leaves 3 ids for Preparar.
            piezas = piezas.Where(id => !omitidas.Contains(id)).ToList();
            return Preparar(piezas);
        }

        /// <summary>Para la union: el acero se busca alrededor de la primera pieza
        /// y choca si su marca no cubre las piezas de la union.</summary>
        public bool RevisarUnion(params ElementId[] piezas)
        {
            var ps = piezas.Select(id => _doc.GetElement(id)).OfType<Element>().ToList();

            var elegidas = ps;

            var barras = new List<ElementId>();
            var schema = Schema.Lookup(SchemaGuid);
            if (schema is not null && elegidas.Count > 0)
            {
                // The list of member ids built from every id passed in is what ChocaUnion compares
                // with each mark's members.
                var idsElegidas = piezas.Select(id => IdCompat.Valor(id)).ToList();
                // Only the first member is used as the search area for candidate bars.
                var anfitrion = elegidas[0];
                foreach (var barra in Candidatas(anfitrion))
                {
                    var marca = Leer(barra, schema);
                    // A bar without a readable mark is never counted as a clash here. AceroDe, by
                    // contrast, still passes a null mark to Choca.
                    if (marca is not null && ReglaAceroExistente.ChocaUnion(
                            Grupo, marca.Value.Grupo, marca.Value.Piezas, idsElegidas))
                        barras.Add(Borrable(barra));
                }
            }

            // The same bar list is attached to every member of the union. So choosing skip drops
            // every member, Preparar receives an empty list, shows the nothing-to-place message
            // and returns false.
            var conAcero = barras.Count == 0
                ? new List<(Element Pieza, List<ElementId> Barras)>()
                : elegidas
                    .Select(p => (Pieza: p, Barras: barras.Distinct().ToList()))
                    .ToList();

            if (!Decidir(conAcero, piezas.Length, out var omitidas))
                return false;

            return Preparar(piezas.Where(id => !omitidas.Contains(id)).ToList());
        }

        /// <summary>La decision comun (unitaria y de union): avisa y deja elegir
        /// omitir / remplazar / agregar / cancelar.</summary>
        /// <param name="conAcero">Las del armado con acero previo.</param>
        /// <param name="total">Todas las que se iban a armar.</param>
        /// <param name="omitidas">Lo que el usuario eligio no armar.</param>
        /// <returns>Seguir o cancelar.</returns>
        private bool Decidir(
            List<(Element Pieza, List<ElementId> Barras)> conAcero,
            int total,
            out HashSet<ElementId> omitidas)
        {
            // omitidas is always assigned. When nothing clashes, no dialog is shown and the method
            // returns true with an empty set.
            omitidas = new HashSet<ElementId>();
            if (conAcero.Count == 0) return true;

            var eleccion = EvvilinDialog.Elegir(
                Lang.Get("Acero_Existente_Titulo"),
                Mensaje(conAcero.Select(c => c.Pieza).ToList(), total),
                Lang.Get("Acero_Omitir"),
                Lang.Get("Acero_Reemplazar"),
                Lang.Get("Acero_Agregar"),
                Lang.Get("Btn_Cancel"));

            switch (eleccion)
            {
                case EvvilinDialog.Eleccion.Primaria:
                    // Omitir deja fuera solo las piezas que chocan; sigue lo demas.
                    foreach (var c in conAcero) omitidas.Add(c.Pieza.Id);
                    return true;

                case EvvilinDialog.Eleccion.Secundaria:
                    // Remplazar = borrar lo existente. El borrado se hace al confirmar.
                    _reemplazar.AddRange(conAcero.SelectMany(c => c.Barras).Distinct());
                    return true;

                // Add keeps the existing steel and records nothing, so the new bars are placed
                // alongside it.
                case EvvilinDialog.Eleccion.Terciaria:
                    return true;

                // Cancel, and any other result such as closing the dialog, stops the placement.
                default:
                    return false;
            }
        }

        private bool Preparar(List<ElementId> piezas)
        {
            // An empty list, for example because everything was skipped, shows a message and
            // returns false, which leaves _previas null.
            if (piezas.Count == 0)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Acero_NadaQueArmar"));
                return false;
            }

            _piezas = piezas;
            // The snapshot must be taken after the decision and before the caller creates any bar.
            // Otherwise MarcarNuevas would treat older steel as new, or miss the new bars.
            _previas = IdsDeAcero(_doc);
            return true;
        }

        /// <summary>
        /// This overload is for lists of elements. It runs the id version and then keeps, in their
        /// original order, the elements whose ids survived.
        /// </summary>
        public bool Revisar(ref List<Element> piezas)
        {
            var ids = piezas.Select(p => p.Id).ToList();
            if (!Revisar(ref ids)) return false;

            var quedan = new HashSet<ElementId>(ids);
            piezas = piezas.Where(p => quedan.Contains(p.Id)).ToList();
            return true;
        }

        /// <summary>Lo que ya anda sobre la pieza y choca con lo que se esta
        /// armando, segun la marca de cada barra y si la pieza es su anfitrion.</summary>
        private List<ElementId> AceroDe(Element pieza)
        {
            var barras = new List<ElementId>();
            // The member id as a long value from IdCompat.Valor, compared with the member ids
            // stored in each mark.
            var id = IdCompat.Valor(pieza.Id);
            var schema = Schema.Lookup(SchemaGuid);

            foreach (var barra in Candidatas(pieza))
            {
                // If the schema does not exist yet, no bar has a mark, and Choca decides using
                // only the group and whether this member hosts the bar.
                var marca = schema is null ? null : Leer(barra, schema);

                if (ReglaAceroExistente.Choca(
                       Grupo,
                       marca?.Grupo,
                       marca?.Piezas,
                       id,
                       Anfitrion(barra) == pieza.Id))
                    barras.Add(Borrable(barra));
            }
            // Distinct is needed because several bars of the same system all map to that system's
            // id.
            return barras.Distinct().ToList();
        }

        /// <summary>Lo que se borra: de una barra dentro de un sistema, el
        /// sistema entero.</summary>
        private static ElementId Borrable(Element e)
            => e is RebarInSystem vieta ? vieta.SystemId : e.Id;

        /// <summary>El anfitrion de la barra, o null si no es acero.</summary>
        private static ElementId? Anfitrion(Element e) => e switch
        {
            Rebar r => r.GetHostId(),
            RebarInSystem v => v.GetHostId(),
            AreaReinforcement a => a.GetHostId(),
            PathReinforcement p => p.GetHostId(),
            _ => null,
        };

        private static string Mensaje(List<Element> conAcero, int total)
        {
            // Only the first MaxNombres members are named, and a final line gives how many were
            // left out.
            var lineas = conAcero.Take(MaxNombres).Select(p => "  - " + Nombre(p)).ToList();
            if (conAcero.Count > MaxNombres) lineas.Add("  - " + string.Format(Lang.Get("Acero_YMas"), conAcero.Count - MaxNombres));

            // The body text receives the clash count and the total, followed by the list of names.
            return string.Format(Lang.Get("Acero_Existente_Cuerpo"), conAcero.Count, total) + "\n" + string.Join("\n", lineas);
        }

        /// <summary>La marca y el nombre de la pieza, con su id para el diagnostico.</summary>
        private static string Nombre(Element pieza)
        {
            // If the mark parameter is missing or blank, the member's name is used alone.
            var marca  = pieza.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty;
            var nombre = string.IsNullOrWhiteSpace(marca) ? pieza.Name : marca + " · " + pieza.Name;
            return nombre + " (Id " + IdCompat.Valor(pieza.Id) + ")";
        }

        /// <summary>Lo que se arma encima o se cuelga de la misma pieza.</summary>
        /// <remarks>Se filtra por <b>categoria + cuadro</b> y despues se suma lo
        /// que la pieza declara como hospedado.</remarks>
        private IEnumerable<Element> Candidatas(Element pieza)
        {
            // vistas removes duplicates when the same bar is found both by the box search and by
            // the host data.
            var vistas = new HashSet<ElementId>();
            var ccc    = new ElementMulticategoryFilter(CategoriasAcero);

            if (pieza.get_BoundingBox(null) is { } caja)
            {
                // The box is widened by 1 ft on each side, so a member that spans 10 ft along an
                // axis is searched over 12 ft.
                var holgura = new XYZ(HolguraFt, HolguraFt, HolguraFt);
                var cuadro = new Outline(caja.Min - holgura, caja.Max + holgura);
                foreach (var barra in new FilteredElementCollector(_doc)
                             .WherePasses(ccc)
                             .WhereElementIsNotElementType()
                             .WherePasses(new BoundingBoxIntersectsFilter(cuadro)))
                {
                    if (!vistas.Add(barra.Id)) continue;
                    // This is an iterator, so the collector runs lazily while the caller loops
                    // over the results.
                    yield return barra;
                }
            }

            RebarHostData? d = null;
            // A failure to get host data is logged and ignored, which leaves only the bars found
            // in the box.
            try { d = RebarHostData.GetRebarHostData(pieza); }
            catch (Exception ex) { Log.Debug("ColocacionDeAcero.Candidatas: " + ex.GetType().Name + ": " + ex.Message); }

            if (d is null) yield break;

            foreach (var r in d.GetRebarsInHost())
                if (vistas.Add(r.Id)) yield return r;

            foreach (var a in d.GetAreaReinforcementsInHost())
                if (vistas.Add(a.Id)) yield return a;

            foreach (var b in d.GetPathReinforcementsInHost())
                if (vistas.Add(b.Id)) yield return b;
        }

        /// <summary>Borra lo que se eligio reemplazar y marca las barras nuevas.</summary>
        public void AntesDeConfirmar()
        {
            // Only a placement that passed Preparar deletes or tags anything.
            if (_previas is null) return;

            // Deleting and tagging are in separate try blocks, so a failed delete does not stop
            // the new bars from being tagged.
            try { BorrarReemplazado(); }
            catch (Exception ex) { Log.Warn("ColocacionDeAcero.BorrarReemplazado: " + ex.Message); }

            try { MarcarNuevas(); }
            catch (Exception ex) { Log.Warn("ColocacionDeAcero.MarcarNuevas: " + ex.Message); }
        }

        private void BorrarReemplazado()
        {
            // Ids that no longer exist are dropped first, so the batch delete is not given missing
            // elements.
            var borrar = _reemplazar.Where(id => _doc.GetElement(id) is not null).ToList();
            if (borrar.Count == 0) return;

            try { _doc.Delete(borrar); }
            catch (Exception)
            {
                // Una que ya no se puede borrar no debe arrastrar a las demas.
                foreach (var id in borrar)
                {
                    try { if (_doc.GetElement(id) is not null) _doc.Delete(id); }
                    catch (Exception ex) { Log.Debug($"ColocacionDeAcero.BorrarReemplazado {IdCompat.Valor(id)}: {ex.Message}"); }
                }
            }

            // The count in the log is the number of ids that were attempted.
            Log.Info($"ColocacionDeAcero: {borrar.Count} elemento(s) de acero reemplazados ({Grupo})");
        }

        private void MarcarNuevas()
        {
            _nuevas.Clear();
            // New bars are all the steel present now minus the snapshot. Any steel created in
            // between, by any code, is included.
            _nuevas.AddRange(IdsDeAceroActual(_doc).Where(id => !_previas!.Contains(IdCompat.Valor(id))));
            if (_nuevas.Count == 0) return;

            // The schema is created the first time there is something to tag.
            var schema = Schema.Lookup(SchemaGuid) ?? CrearSchema();
            // One batch id is shared by every bar tagged in this call.
            var lote = Guid.NewGuid().ToString("N");
            var piezas = ReglaAceroExistente.EscribirPiezas(_piezas.Select(id => IdCompat.Valor(id)));

            foreach (var id in _nuevas)
            {
                var barra = _doc.GetElement(id);
                // Bars that belong to a system are not tagged individually.
                if (barra is null || barra is RebarInSystem) continue;

                try
                {
                    var entity = new Entity(schema);
                    entity.Set(CampoGrupo,  Grupo.ToString());
                    entity.Set(CampoLote,   lote);
                    entity.Set(CampoPiezas, piezas);
                    barra.SetEntity(entity);
                }
                catch (Exception ex) { Log.Debug($"ColocacionDeAcero.MarcarNuevas {IdCompat.Valor(id)}: {ex.Message}"); }
            }
        }

        /// <summary>Guarda el lote de barras nuevas en el historial de la sesion.
        /// Llamado por el comando despues de confirmar.</summary>
        public void Confirmada()
        {
            // The list is filtered again because bars may have been removed by the time of the
            // commit. Bars inside systems are excluded to match what was tagged.
            var barras = _nuevas.Where(id =>
            {
                var barra = _doc.GetElement(id);
                return barra is not null && barra is not RebarInSystem;
            }).ToList();
            if (barras.Count == 0) return;

            // With crear set to true, LotesDe never returns null.
            var hist = LotesDe(_doc, Grupo, crear: true)!;
            hist.Add(new Lote(barras, _piezas.Count, DateTime.Now));
            // When an 11th batch is added, the oldest one is removed, so 10 remain.
            if (hist.Count > MaxLotes) hist.RemoveAt(0);
        }

        /// <summary>La ultima colocacion de este grupo que todavia tenga barras.</summary>
        public static Lote? Ultima(Document doc, GrupoArmado grupo)
        {
            var hist = LotesDe(doc, grupo, crear: false);
            if (hist is null) return null;

            // Un lote puede haber perdido alguna barra: se manda lo que todavia existe.
            while (hist.Count > 0)
            {
                var candidato = hist[hist.Count - 1];
                var vivas = candidato.Barras.Where(id => doc.GetElement(id) is not null).ToList();
                // The returned batch is a copy that contains only surviving bars, and the stored
                // batch is left unchanged. A batch with no surviving bars is removed from the
                // history for good, and the search moves to the one before it.
                if (vivas.Count > 0) return candidato with { Barras = vivas };

                hist.RemoveAt(hist.Count - 1);
            }
            return null;
        }

        /// <summary>Borra las barras de la ultima colocacion en una transaccion propia.</summary>
        public static int Deshacer(Document doc, GrupoArmado grupo)
        {
            var lote = Ultima(doc, grupo);
            if (lote is null) return 0;

            // The delete runs in its own transaction.
            var t = new Transaction(doc, Lang.Get("Tx_DeshacerColocacion"));
            try
            {
                t.Start();
                int n = 0;
                // Delete returns every id it removed, including dependent elements.
                try { n = doc.Delete(lote.Barras).Count; }
                catch (Exception)
                {
                    // Igual que BorrarReemplazado.
                    foreach (var id in lote.Barras)
                    {
                        try { if (doc.GetElement(id) is not null) n += doc.Delete(id).Count; }
                        catch (Exception ex) { Log.Debug($"ColocacionDeAcero.Deshacer {IdCompat.Valor(id)}: {ex.Message}"); }
                    }
                }

                // If closing the transaction fails, the method returns 0 and the batch stays in
                // the history.
                if (!CierreDeTransaccion.Cerrar(t, "ColocacionDeAcero.Deshacer")) return 0;

                var hist = LotesDe(doc, grupo, crear: false);
                // This removes the last batch, which is the one Ultima returned, because Ultima
                // already dropped any empty batches after it.
                if (hist is not null && hist.Count > 0) hist.RemoveAt(hist.Count - 1);

                Log.Info($"ColocacionDeAcero: deshecha la ultima colocacion de {grupo} ({lote.Barras.Count} barra(s))");

                // The value returned is the number of surviving bars in the batch, not the count
                // reported by Delete.
                return lote.Barras.Count;
            }
            finally { t?.Dispose(); }
        }

        /// <summary>El historial por documento (ruta, o titulo si no tiene) y grupo.</summary>
        private static List<Lote>? LotesDe(Document doc, GrupoArmado grupo, bool crear)
        {
            // The key is the path, or the title when the document has never been saved, followed
            // by a bar and then the group.
            var clave = (string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName) + "|" + grupo;
            if (Historial.TryGetValue(clave, out var lista)) return lista;
            if (!crear) return null;

            lista = new List<Lote>();
            Historial[clave] = lista;
            return lista;
        }

        /// <summary>La marca que dejo una colocacion sobre la barra: el grupo y las piezas.</summary>
        /// <remarks>Si no hay marca valida o no se puede leer, devuelve null.</remarks>
        private static Marca? Leer(Element e, Schema schema)
        {
            try
            {
                var entity = e.GetEntity(schema);
                // If the bar has no entity for this schema, the result is not valid and no mark is
                // returned.
                if (entity is null || !entity.IsValid()) return null;

                // A missing group becomes an empty string, and ReglaAceroExistente.LeerPiezas
                // turns the stored text into member ids.
                return new Marca(
                    entity.Get<string>(CampoGrupo) ?? string.Empty,
                    ReglaAceroExistente.LeerPiezas(entity.Get<string>(CampoPiezas)));
            }
            catch (Exception ex) { Log.Debug("ColocacionDeAcero.Leer: " + ex.GetType().Name + ": " + ex.Message); return null; }
        }

        private static Schema CrearSchema()
        {
            // The schema has public read and write access and three string fields, matching what
            // MarcarNuevas writes and Leer reads.
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaNombre);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("EVVILIN");
            builder.AddSimpleField(CampoGrupo,  typeof(string));
            builder.AddSimpleField(CampoLote,   typeof(string));
            builder.AddSimpleField(CampoPiezas, typeof(string));
            return builder.Finish();
        }

        private static HashSet<long> IdsDeAcero(Document doc) =>
            new(IdsDeAceroActual(doc).Select(id => IdCompat.Valor(id)));

        private static IEnumerable<ElementId> IdsDeAceroActual(Document doc) =>
            new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(CategoriasAcero))
                .WhereElementIsNotElementType()
                .ToElementIds();

        /// <summary>
        /// One placement: the bars it created, how many members it covered, and when it was
        /// recorded.
        /// </summary>
        internal sealed record Lote(List<ElementId> Barras, int Piezas, DateTime Hora);

        /// <summary>
        /// What Leer gets from a bar: the group text and the ids of the members it was placed for.
        /// </summary>
        private readonly record struct Marca(string Grupo, HashSet<long> Piezas);
    }
}
