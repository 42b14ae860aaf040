/*
 * Copies parameter values received from a source model onto elements of the open Revit document.
 * PrepararDefiniciones runs first: it groups the non-BuiltIn parameters by key, then either widens
 * an existing binding, binds a shared parameter the document already holds, or creates a new
 * definition in a throwaway shared-parameter file and binds it. Aplicar then writes each element's
 * values in up to three passes through Poner. Reference values are resolved by name through the
 * Fases map or the per-category cache in BuscarPorNombre. Every call to Aplicar also stores the
 * full received list as JSON in an extensible-storage entity on the element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>
    /// Escribe los parámetros del puente en el documento de destino: definiciones nuevas,
    /// caché de búsqueda por categoría, varias pasadas y copia de respaldo.
    /// </summary>
    internal sealed class PuenteEscrituraParametros
    {
        /// <summary>GUID FIJO de la entidad con la COPIA de los parámetros (extensible storage).</summary>
        private static readonly Guid EsquemaGuid = new("7C3E2A51-9D4B-4F7A-8E61-2B5C0A9D3F17");

        /// <summary>Ids de parámetros BuiltIn que no se escriben.</summary>
        private static readonly HashSet<int> NoEscribir = new(new[]
        {
            -1002050, -1002051, -1002052, -1002000, -1002002, -1002001, -1140362,
            -1002053, -1013201, -1002108, -1001122, -1002001, -1002002, -1002003
        });

        /// <summary>Ids de parámetros BuiltIn cuyo valor ES un Id de FASE.</summary>
        private static readonly HashSet<int> ParametrosDeFase = new(new[]
        {
            -1012100, -1012101, -1012102
        });

        private readonly Document _doc;
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// Source version text, stored only in the backup entity written by GuardarCopia.
        /// </summary>
        private readonly string _versionOrigen;

        /// <summary>Caché de elementos del destino por categoría y nombre.</summary>
        private readonly Dictionary<string, Dictionary<string, ElementId>> _porNombre = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Destination phase name to phase id, filled by the caller; while it is empty, phase
        /// parameters are resolved through BuscarPorNombre like any other reference.
        /// </summary>
        public Dictionary<string, ElementId> Fases { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts only new definitions whose ParameterBindings.Insert returned true; widened or
        /// re-bound existing parameters are not counted.
        /// </summary>
        public int ParametrosCreados { get; private set; }

        public PuenteEscrituraParametros(Document doc, Autodesk.Revit.ApplicationServices.Application app,
                                         string versionOrigen)
        {
            _doc = doc; _app = app; _versionOrigen = versionOrigen;
        }

        /// <summary>
        /// Uses the same "g:"/"n:" prefixes as DefinicionesVinculadas so the two can be matched.
        /// For example, Guid "AB-12" gives "g:ab-12", and a parameter with no Guid named "Peso"
        /// gives "n:Peso".
        /// </summary>
        private static string Clave(ParamDto p) => p.Guid != null ? "g:" + p.Guid.ToLowerInvariant() : "n:" + p.Name;

        // ==================================================================

        /// <summary>
        /// Crea y vincula en el destino los parámetros no BuiltIn de los usos dados, como
        /// ExternalDefinitions de un fichero de parámetros compartidos TEMPORAL vacío, con el
        /// GUID del origen (o uno determinista) y el enlace de instancia o de tipo.
        /// El fichero de parámetros compartidos del usuario queda restaurado.
        /// usos: parámetro + BuiltInCategory + EsTipo.
        /// </summary>
        public void PrepararDefiniciones(IEnumerable<(ParamDto P, int Cat, bool EsTipo)> usos)
        {
            // The value is a tuple copy, but Cats is a shared HashSet reference, so adding to
            // e.Cats also updates the entry stored in mapa. EsTipo comes from the first use seen
            // for a key; later uses only add categories.
            Dictionary<string, (ParamDto P, bool EsTipo, HashSet<int> Cats)> mapa = new();
            foreach (var (p, cat, esTipo) in usos)
            {
                if (p.BuiltInId.HasValue) continue; // los BuiltIn ya existen en toda plantilla
                string k = Clave(p);
                if (!mapa.TryGetValue(k, out var e))
                {
                    e = (p, esTipo, new HashSet<int>());
                    mapa[k] = e;
                }
                e.Cats.Add(cat);
            }
            // Nothing to create, so the user's shared-parameter file setting is never touched.
            if (mapa.Count == 0) return;

            // Los que ya están vinculados en el destino (por nombre o GUID) no se crean:
            // si faltan categorías se amplía el enlace existente.
            Dictionary<string, Definition> vinculados = DefinicionesVinculadas();

            // The current path is saved so the finally block can restore it even if creation fails
            // midway.
            string previo = _app.SharedParametersFilename ?? "";
            // A new empty file per call means the "Evvilin" group and its definitions never clash
            // with existing content and never land in the user's own file.
            string vacio = Path.Combine(Path.GetTempPath(), "cjvb_" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(vacio, "");
            try
            {
                _app.SharedParametersFilename = vacio;
                DefinitionFile fichero = _app.OpenSharedParameterFile();
                DefinitionGroup grupo = fichero.Groups.Create("Evvilin");
                foreach (var par in mapa)
                {
                    var (p, esTipo, cats) = par.Value;
                    // Each parameter has its own try block, so one failure is logged and the rest
                    // of the map still gets processed.
                    try
                    {
                        CategorySet conjunto = _app.Create.NewCategorySet();
                        foreach (int c in cats)
                        {
                            Category cat = Category.GetCategory(_doc, (BuiltInCategory)c);
                            if (cat != null && cat.AllowsBoundParameters) conjunto.Insert(cat);
                        }
                        // If none of the categories accept bound parameters, the parameter is
                        // skipped entirely.
                        if (conjunto.IsEmpty) continue;

                        // A parameter with a Guid is matched only by its "g:" key, and one without
                        // a Guid only by its "n:" key.
                        if (vinculados.TryGetValue(par.Key, out Definition existente))
                        {
                            // Ya está en el destino ligado a alguna categoría: si este uso
                            // añade categorías nuevas, se amplía el enlace existente.
                            if (_doc.ParameterBindings[existente] is ElementBinding eb)
                            {
                                bool cambio = false;
                                foreach (Category cat in conjunto)
                                    if (!eb.Categories.Contains(cat)) { eb.Categories.Insert(cat); cambio = true; }
                                // ReInsert only runs when a category was actually added.
                                if (cambio) _doc.ParameterBindings.ReInsert(existente, eb);
                            }
                            continue;
                        }

                        // A missing or unparsable Guid falls back to the name-derived one, so the
                        // same name yields the same Guid on every run.
                        Guid guid = (p.Guid != null && Guid.TryParse(p.Guid, out Guid g)) ? g : GuidDeterminista(p.Name);
                        // The shared parameter can exist in the document without being bound. In
                        // that case its own definition is bound and no new definition is created.
                        SharedParameterElement spe = SharedParameterElement.Lookup(_doc, guid);
                        if (spe != null)
                        {
                            // ya existe en el documento de destino: se binda su definición
                            InternalDefinition def = spe.GetDefinition();
                            Binding bnd = esTipo ? (Binding)_app.Create.NewTypeBinding(conjunto) : _app.Create.NewInstanceBinding(conjunto);
                            _doc.ParameterBindings.Insert(def, bnd);
                            continue;
                        }

                        ExternalDefinitionCreationOptions opts = Opciones(p);
                        opts.GUID = guid;
                        Definition ext = grupo.Definitions.Create(opts);
                        Binding vincular = esTipo ? (Binding)_app.Create.NewTypeBinding(conjunto) : _app.Create.NewInstanceBinding(conjunto);
                        if (_doc.ParameterBindings.Insert(ext, vincular)) ParametrosCreados++;
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.PrepararDefiniciones", $"[Puente] Parámetro '{p.Name}': {ex.Message}", ex);
                    }
                }
            }
            finally
            {
                // Restoring and deleting are wrapped separately, so a failure in one still lets
                // the other run.
                try { _app.SharedParametersFilename = previo; }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.RestaurarSpf", ex); }
                try { File.Delete(vacio); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.BorrarSpf", ex); }
            }
        }

        /// <summary>
        /// Definiciones ya vinculadas en el DESTINO, indexadas por nombre y, cuando son
        /// compartidas, por el GUID de su SharedParameterElement.
        /// </summary>
        private Dictionary<string, Definition> DefinicionesVinculadas()
        {
            // When several bound definitions share a name, the last one iterated keeps the "n:"
            // key.
            Dictionary<string, Definition> r = new();
            DefinitionBindingMapIterator it = _doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                if (!(it.Key is InternalDefinition id)) continue;
                r["n:" + id.Name] = id;
                if (_doc.GetElement(id.Id) is SharedParameterElement spe)
                    r["g:" + spe.GuidValue.ToString().ToLowerInvariant()] = id;
            }
            return r;
        }

        /// <summary>GUID DETERMINISTA a partir del nombre: el mismo parámetro nuevo
        /// siempre nace con el mismo GUID, sea cual sea el destino.</summary>
        private static Guid GuidDeterminista(string nombre)
        {
            // An MD5 hash is 16 bytes, which is exactly what the Guid byte constructor needs. The
            // prefix keeps these hashes apart from hashes of the bare name.
            using var md5 = MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("Evvilin.Puente:" + nombre)));
        }

        /// <summary>Opciones de la definición externa a partir del DTO.</summary>
        internal static ExternalDefinitionCreationOptions Opciones(ParamDto p)
        {
            return new ExternalDefinitionCreationOptions(p.Name, Especificacion(p));
        }

        internal static ForgeTypeId Especificacion(ParamDto p)
        {
            string esp = p.SpecTypeId ?? "";
            // An exact spec is only looked for when the source TypeId looks like an Autodesk spec
            // and the value is not a reference.
            if (p.StorageCode != "E" && esp.StartsWith("autodesk.spec", StringComparison.OrdinalIgnoreCase))
            {
                // Comparing without the version suffix lets "autodesk.spec.aec:length-2.0.0" match
                // a destination "autodesk.spec.aec:length-1.0.0".
                string buscada = SinVersion(esp);
                try
                {
                    foreach (ForgeTypeId t in SpecUtils.GetAllSpecs())
                        if (string.Equals(SinVersion(t.TypeId), buscada, StringComparison.OrdinalIgnoreCase))
                        {
                            bool esMedible = UnitUtils.IsMeasurableSpec(t);
                            // A spec is accepted only when it is measurable exactly when the
                            // storage is "D". A "D" value never gets a non-measurable spec, and
                            // other values never get a measurable one.
                            if ((p.StorageCode == "D") == esMedible) return t;
                        }
                }
                catch (Exception ex)
                {
                    // If the scan throws, it is logged and the short-name fallbacks below still
                    // decide the spec.
                    Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Especificacion", ex);
                }
            }
            // Fallback matching on short lowercase names such as "length" or "yesno".
            string e = esp.ToLowerInvariant();
            if (p.StorageCode == "D")
            {
                if (e == "length") return SpecTypeId.Length;
                if (e == "area") return SpecTypeId.Area;
                if (e == "volume") return SpecTypeId.Volume;
                if (e == "angle") return SpecTypeId.Angle;
                if (e == "number") return SpecTypeId.Number;
                return SpecTypeId.String.Text; // spec desconocida con tipo number
            }
            if (p.StorageCode == "I")
                return e.Contains("yesno") || e.Contains("boolean") ? SpecTypeId.Boolean.YesNo
                                                                     : SpecTypeId.Int.Integer;
            if (p.StorageCode == "E" && e.Contains("material")) return SpecTypeId.Reference.Material;
            return SpecTypeId.String.Text;
        }

        /// <summary>Quita el sufijo de versión del TypeId.</summary>
        private static string SinVersion(string typeId)
        {
            // With i > 0, a string with no dash or only a leading dash comes back unchanged.
            int i = typeId.LastIndexOf('-');
            return i > 0 ? typeId.Substring(0, i) : typeId;
        }

        /// <summary>
        /// Aplica la lista de parámetros al elemento destino en hasta tres pasadas
        /// (los de solo lectura o con error se reintentan) y guarda la copia de respaldo.
        /// </summary>
        public int Aplicar(Element destino, IReadOnlyList<ParamDto> parametros, string uniqueIdOrigen)
        {
            int escritos = 0;
            // Parameters that were read-only in the source, or whose BuiltIn id is listed in
            // NoEscribir, are never attempted.
            List<ParamDto> pendientes = parametros
                .Where(p => !p.IsReadOnly && (!p.BuiltInId.HasValue || !NoEscribir.Contains(p.BuiltInId.Value)))
                .OrderBy(p => p.StorageCode == "E" ? 0 : 1)   // los de referencia van primero, pero el orden se CONSERVA
                .ToList();
            // Only parameters found read-only on the destination, or that threw, go into
            // sobrantes. Parameters that can't be found, or that Poner rejects, are dropped for
            // good.
            for (int torno = 0; torno < 3 && pendientes.Count > 0; torno++)
            {
                List<ParamDto> sobrantes = new();
                int antes = escritos;
                foreach (ParamDto p in pendientes)
                {
                    try
                    {
                        Parameter pf = null;
                        if (p.BuiltInId.HasValue)
                        {
                            // A BuiltIn id that doesn't exist in this Revit version can throw
                            // here. The exception is logged and the name fallback below is tried.
                            try { pf = destino.get_Parameter((BuiltInParameter)p.BuiltInId.Value); }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.BuiltIn", ex); }
                        }
                        else if (p.Guid != null && Guid.TryParse(p.Guid, out Guid g3))
                            pf = destino.get_Parameter(g3);
                        // Lookup by name is used for non-BuiltIn parameters only when there is no
                        // Guid or the Guid didn't resolve.
                        if (pf == null && !p.BuiltInId.HasValue) pf = destino.LookupParameter(p.Name);
                        // BuiltIn que no resuelve por id en esta versión: se busca por nombre
                        // un parámetro que no sea BuiltIn
                        if (pf == null && p.BuiltInId.HasValue && destino.LookupParameter(p.Name) is Parameter pn &&
                            pn.Definition is InternalDefinition pd && pd.BuiltInParameter == BuiltInParameter.INVALID)
                            pf = pn;
                        // The parameter doesn't exist on this element, so there is nothing to
                        // write and nothing to retry.
                        if (pf == null) { continue; }
                        // Read-only is retried in the next pass, for a value that may become
                        // writable after earlier writes.
                        if (pf.IsReadOnly) { sobrantes.Add(p); continue; }
                        if (Poner(pf, p)) escritos++;
                    }
                    catch (Exception ex)
                    {
                        sobrantes.Add(p);
                        Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Aplicar", ex);
                    }
                }
                // A pass that wrote nothing new ends the loop early, since repeating the same
                // leftovers can't change the outcome.
                if (escritos == antes) break;
                pendientes = sobrantes;
            }

            // Runs even when nothing was written, and stores the full unfiltered list.
            GuardarCopia(destino, parametros, uniqueIdOrigen);
            return escritos;
        }

        private bool Poner(Parameter t, ParamDto p)
        {
            switch (t.StorageType)
            {
                case StorageType.Double:
                    // A Double target also accepts an integer source value, converted to double.
                    if (p.StorageCode == "D" && p.DoubleValue.HasValue) return t.Set(p.DoubleValue.Value);
                    if (p.StorageCode == "I" && p.IntegerValue.HasValue) return t.Set((double)p.IntegerValue.Value);
                    return false;
                case StorageType.Integer:
                    if (p.StorageCode == "I" && p.IntegerValue.HasValue) return t.Set(p.IntegerValue.Value);
                    return false;
                case StorageType.String:
                {
                    // For "D" or "I" values without DisplayValue, the number is formatted
                    // invariantly. For example, 2.5 becomes "2.5" and never "2,5".
                    string txt = p.StorageCode switch { "S" => p.Txt, "E" => p.Ref, _ => p.DisplayValue ?? (p.DoubleValue.HasValue ? p.DoubleValue.Value.ToString(CultureInfo.InvariantCulture) : p.IntegerValue?.ToString()) };
                    if (txt == null) return false;
                    // An equal value counts as written without calling Set.
                    if (txt == t.AsString()) return true; // ya vale: no tocar
                    return t.Set(txt);
                }
                case StorageType.ElementId:
                {
                    if (p.StorageCode != "E" || p.Ref == null) return false;
                    ElementId id;
                    // Parámetros de FASE: se resuelven por NOMBRE contra las fases del DESTINO.
                    if (Fases.Count > 0 && p.BuiltInId.HasValue && ParametrosDeFase.Contains(p.BuiltInId.Value)
                        && Fases.TryGetValue(p.Ref, out id))
                        return t.Set(id);
                    // A missing RefCat looks in the category whose key is the empty string.
                    ElementId id2 = BuscarPorNombre(p.RefCat ?? "", p.Ref);
                    return id2 != ElementId.InvalidElementId && t.Set(id2);
                }
                default: return false;
            }
        }

        /// <summary>Busca en el destino un elemento por categoría y nombre (cacheado).</summary>
        public ElementId BuscarPorNombre(string categoria, string nombre)
        {
            // Each category is scanned once. Misses are cached too, so elements created after the
            // first scan stay invisible until OlvidarCache is called.
            if (!_porNombre.TryGetValue(categoria, out var dic))
            {
                dic = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                IEnumerable<Element> todos = new FilteredElementCollector(_doc).WhereElementIsElementType().Cast<Element>()
                    .Concat(new FilteredElementCollector(_doc).WhereElementIsNotElementType());
                foreach (Element e in todos)
                {
                    if (!string.Equals(PuenteLecturaParametros.ClaveCategoria(e), categoria, StringComparison.OrdinalIgnoreCase)) continue;
                    string n;
                    // algunos elementos de sistema lanzan al pedir el nombre; omitirlos sin romper
                    try { n = e.Name; } catch { continue; }
                    // Names are compared ignoring case, and empty names are never indexed.
                    if (!string.IsNullOrEmpty(n) && !dic.ContainsKey(n)) dic[n] = e.Id;
                }
                _porNombre[categoria] = dic;
            }
            return dic.TryGetValue(nombre, out ElementId id) ? id : ElementId.InvalidElementId;
        }

        /// <summary>Vacía la caché de búsqueda por nombre.</summary>
        public void OlvidarCache() => _porNombre.Clear();

        /// <summary>
        /// Esquema de extensible storage con la copia de los parámetros recibidos
        /// (origen, versión y datos en JSON).
        /// </summary>
        private Schema Esquema()
        {
            // An already registered schema with this Guid is reused, so it is only built once.
            Schema s = Schema.Lookup(EsquemaGuid);
            if (s != null) return s;
            SchemaBuilder b = new(EsquemaGuid);
            b.SetSchemaName("EvvilinPuenteVersiones");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField("Origen", typeof(string));
            b.AddSimpleField("Version", typeof(string));
            b.AddSimpleField("Datos", typeof(string));
            return b.Finish();
        }

        private void GuardarCopia(Element destino, IReadOnlyList<ParamDto> parametros, string uniqueIdOrigen)
        {
            try
            {
                // A new Entity is set on the element each time. SetEntity replaces any earlier
                // entity of this schema, so only the latest backup remains.
                Entity e = new(Esquema());
                e.Set("Origen", uniqueIdOrigen);
                e.Set("Version", _versionOrigen);
                // The whole list, including values that were filtered out or not written, is
                // serialized into a single string field.
                e.Set("Datos", JsonSerializer.Serialize(parametros));
                destino.SetEntity(e);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.GuardarCopia", ex); }
        }
    }
}
