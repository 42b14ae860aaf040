/*
 * Static helpers that mark walls, floors, ceilings and DirectShapes as finish pieces tied to a
 * room. A room is tagged in two ways: text parameters written through StoreFinishParams or
 * StoreRoomInfo, and a string kept in the element's own extensible-storage entity through
 * StoreRoomKey, which ReadRoomKey reads back. IsFinishElement accepts an element when either tag
 * is present, or when its Mark or its type name carries a fixed prefix. Every write needs the
 * caller's open transaction, and failures are caught and then logged or turned into empty, false
 * or null results rather than thrown.
 */
using System;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Diagnostics2;

namespace Finishes
{
    public static class FinishHelpers
    {
        public const string P_ACABADO = "TELVIVIO_ACABADO";
        public const string P_AMBIENTE = "TELVIVIO_AMBIENTE";
        // Nombres del nivel y del largo del acabado.
        public const string P_NIVEL = "TELVIVIO_NIVEL_ACABADO";
        public const string P_LARGO = "TELVIVIO_LARGO_ACABADO";

        // Categorías single-select del diccionario acabado→modelo.
        public const string TIPO_PISO = "PISO";
        public const string TIPO_MURO = "MURO";
        public const string TIPO_CIELO = "CIELO";
        public const string TIPO_COLUMNA = "COLUMNA";
        public const string TIPO_VIGA = "VIGA";
        public const string TIPO_ZOCALO = "ZOCALO";
        public const string TIPO_MOLDURA = "MOLDURA";

        /// <summary>Prefijo de tipo de los elementos automáticos de Acabados.</summary>
        public const string PrefijoTipoAu = "AM_";
        /// <summary>Prefijo del Mark de los elementos automáticos de Acabados.</summary>
        public const string PrefijoMarcaAu = "AM-";

        /// <summary>
        /// Clave del Room: el campo Number y, si hay nombre, «Number + separador + Name».
        /// </summary>
        public static string GetRoomLabel(Room room)
        {
            if (room == null) return string.Empty;
            try
            {
                string numero = room.Number?.Trim() ?? string.Empty;
                // The name comes from the ROOM_NAME parameter and falls back to Room.Name only
                // when that parameter or its value is null; a parameter holding an empty string
                // gives an empty name and skips the fallback.
                string nombre = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()?.Trim() ?? room.Name?.Trim() ?? string.Empty;
                // Example: number " 101 " and name "Kitchen" give "101", the separator string,
                // then "Kitchen"; with an empty number only "Kitchen" is returned, and with both
                // empty the result is empty.
                if (numero.Length > 0 && nombre.Length > 0) return numero + StringTable.GetString1370() + nombre;
                return numero.Length > 0 ? numero : nombre;
            }
            catch { return string.Empty; }
        }

        /// <summary>¿El elemento ya trae AMBIENTE (= quedó asociado a un ambiente de acabado)?</summary>
        public static bool HasFinishMark(Element elemento)
        {
            try
            {
                // Checks the same parameter name that StoreFinishParams writes first; a missing
                // parameter, no value or whitespace-only text all count as unmarked, and a null
                // element ends as false through the null-conditional.
                Parameter p = elemento?.LookupParameter(StringTable.GetString1237());
                return p != null && p.HasValue && !string.IsNullOrWhiteSpace(p.AsString());
            }
            catch { return false; }
        }

        /// <summary>
        /// ¿Es un «acabado»? Muro, piso, cielo o DirectShape que ya trae AMBIENTE o CLAVE
        /// de Room, o cuyo Mark o nombre de tipo llevan el prefijo de acabados.
        /// </summary>
        public static bool IsFinishElement(Element elemento)
        {
            if (elemento == null) return false;
            // Any other element class is rejected before any parameter or storage lookup, so the
            // prefix tests below only ever run on these four kinds.
            if (!(elemento is Wall || elemento is Floor || elemento is Ceiling || elemento is DirectShape)) return false;
            // ReadRoomKey returns null when no schema with this GUID is available, so on such
            // documents only the parameter test and the prefix checks can match.
            if (HasFinishMark(elemento) || ReadRoomKey(elemento) != null) return true;            // ya es acabado y lleva su AMBIENTE
            try
            {
                Parameter pt = elemento.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                // Prefix comparisons are ordinal and case-sensitive; a null Mark gives null from
                // AsString, which does not equal true, so the check falls through to the type-name
                // test.
                if (pt != null && pt.AsString()?.StartsWith(StringTable.GetString1235(), System.StringComparison.Ordinal) == true) return true;   // su Mark es de acabados
                // An element without a type gives an invalid type id, GetElement returns null and
                // the method returns false.
                Element et = elemento.Document.GetElement(elemento.GetTypeId());
                return et?.Name?.StartsWith(StringTable.GetString462(), System.StringComparison.Ordinal) == true;      // nombre de tipo de acabados
            }
            catch { return false; }
        }

        /// <summary>Mark para PISO/MURO/CIELO: el UniqueId del Room con su prefijo.</summary>
        public static string GetRoomUniqueKey(Room room) => StringTable.GetCachedString6291() + room.UniqueId;

        /// <summary>
        /// Mark de un elemento desacoplado (zócalo/moldura): el Id del elemento y un sufijo, con su prefijo.
        /// </summary>
        public static string BuildLinkKey(ElementId elementoId, string sufijo) => StringTable.GetCachedString6292() + ModelExtensions.ElementIdToLong(elementoId).ToString() + StringTable.GetString459() + sufijo;

        /// <summary>
        /// Schema que guarda, dentro de los propios elementos del modelo, la CLAVE
        /// del Room de origen.
        /// </summary>
        private static readonly System.Guid EsquemaGuid = new System.Guid(StringTable.LookupString6299());
        private const string EsquemaNombre = "EvvilinAcabadosAM"; private const string CampoClave = "RoomKey";

        /// <summary>
        /// Returns the registered schema for the GUID, or builds one with a single public-read,
        /// public-write string field; Finish registers it, so later Lookup calls in StoreRoomKey
        /// and ReadRoomKey find it without rebuilding.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema schema = Schema.Lookup(EsquemaGuid);
            if (schema != null) return schema;
            SchemaBuilder builder = new SchemaBuilder(EsquemaGuid);
            builder.SetSchemaName(StringTable.LookupString6293());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(StringTable.LookupString6294(), typeof(string));
            return builder.Finish();
        }

        /// <summary>Graba la CLAVE del Room de origen como entidad del elemento.</summary>
        public static void StoreRoomKey(Element elemento, string clave)
        {
            // A null element or an empty key writes nothing, so this method never overwrites an
            // existing entity with an empty value.
            if (elemento == null || string.IsNullOrEmpty(clave)) return;
            try
            {
                Schema s = GetOrCreateSchema();
                // A new entity replaces any entity of the same schema already on the element, so
                // each element holds one key, the latest one written.
                Entity e = new Entity(s);
                e.Set(s.GetField(StringTable.LookupString6294()), clave);
                // SetEntity changes the document and needs an open transaction; without one the
                // exception is caught and logged, and the element keeps its previous key.
                elemento.SetEntity(e);
            }
            catch (System.Exception ex) { ErrorLogger.LogException(StringTable.DecodedString259(), StringTable.LookupString6295(), ex); }
        }

        /// <summary>Lee la CLAVE guardada en la entidad del elemento, o null si no trae.</summary>
        public static string ReadRoomKey(Element elemento)
        {
            try
            {
                // Uses Lookup only and never creates, so reading from an untouched document does
                // not register the schema.
                Schema s = Schema.Lookup(EsquemaGuid);
                if (s == null) return null;
                // GetEntity on an element without this schema's data returns an invalid entity,
                // which the IsValid test turns into null; a null element throws and the catch
                // returns null.
                Entity e = elemento.GetEntity(s);
                if (e == null || !e.IsValid()) return null;
                string v = e.Get<string>(s.GetField(StringTable.LookupString6294()));
                // An empty stored string is reported as null, the same as no key, so callers can
                // test a single condition.
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch { return null; }   // sin el Schema/campo no hay entidad
        }

        /// <summary>
        /// Escribe los tres parámetros del acabado (AMBIENTE / ACABADO / NIVEL). NIVEL
        /// SIEMPRE se escribe (aunque "") para limpiar valores viejos.
        /// </summary>
        public static void StoreFinishParams(Element elemento, string superficie, string etiquetaAmbiente, string nivel)
        {
            if (elemento == null) return;
            // Each value goes through SetTextParameter, which writes empty text for null, so
            // passing null clears a parameter instead of skipping it; a missing, read-only or
            // non-text parameter is skipped silently.
            FinishHelpers.SetTextParameter(elemento, StringTable.GetString1237(), superficie);
            FinishHelpers.SetTextParameter(elemento, StringTable.GetString1252(), etiquetaAmbiente);
            FinishHelpers.SetTextParameter(elemento, StringTable.GetString1253(), nivel);
        }

        // Sobrecarga cómoda: usa la CLAVE del Room y el nivel del elemento.
        public static void StoreRoomInfo(Element elemento, string superficie, Room room, Document doc) => FinishHelpers.StoreFinishParams(elemento, superficie, FinishHelpers.GetRoomLabel(room), FinishHelpers.GetLevelName(elemento, doc));

        /// <summary>Nombre del nivel del elemento, o cadena vacía.</summary>
        public static string GetLevelName(Element elemento, Document doc)
        {
            if (elemento == null || doc == null) return string.Empty;
            try
            {
                // Elements with no level carry an invalid LevelId, GetElement returns null and the
                // result is empty; a null level name also becomes empty text.
                Level lv = doc.GetElement(elemento.LevelId) as Level;
                return (lv != null ? lv.Name?.Trim() : null) ?? string.Empty;
            }
            catch { return string.Empty; }
        }


        // Escribe el valor en el parámetro numérico si existe y admite escritura.
        public static void SetHeightParameter(Element elemento, double largo)
        {
            try
            {
                // Looks up the parameter by the same name that ParameterSetup registers as the
                // length parameter on generic models; the value is in the document's internal
                // length units, since Parameter.Set stores doubles unconverted.
                Parameter p = elemento?.LookupParameter(StringTable.LookupString6296());
                // Only a writable Double parameter is set, so on elements without it the call does
                // nothing and throws nothing.
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(largo);
            }
            catch (System.Exception ex) { ErrorLogger.LogException(StringTable.DecodedString259(), StringTable.LookupString6297(), ex); }
        }

        // Escritura defensiva en un parámetro de texto (StorageType String).
        private static void SetTextParameter(Element elemento, string nombre, string valor)
        {
            try
            {
                // A null element throws here, and the catch logs it instead of passing it on.
                var p = elemento.LookupParameter(nombre);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    p.Set(valor ?? string.Empty);
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString259(), StringTable.LookupString6298(), ex); }
        }
    }
}
