/*
 * Records terrain provenance on individual model elements and a single project-stage value on the
 * project information element, both through Revit extensible storage (the title-block settings
 * that stood here are in TitleBlockSettings.cs). Each storage setter builds its schema on first
 * use, and each reader returns empty or null until that has happened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Diagnostics2;

namespace Budgeting
{
    internal static class ProjectStorage
    {
        /// <summary>
        /// Fixed schema GUIDs tie this code to data already saved in models, because a saved
        /// schema's fields cannot change under the same GUID.
        /// </summary>
        private static readonly Guid GuidTerreno = new Guid(StringTable.GetString2432());
        private static readonly Guid GuidProyecto = new Guid(StringTable.GetString2433());

        public static IEnumerable<Element> GetTerrainElements(Document doc)
        {
            // Schema.Lookup returns null until some SetTerrainInfo call has built the schema, so a
            // model with no terrain data yields an empty sequence instead of reaching the filter.
            var s = Schema.Lookup(GuidTerreno);
            if (s == null) return Enumerable.Empty<Element>();
            // Only instances that carry an entity of the terrain schema pass the
            // ExtensibleStorageFilter; element types are excluded before the filter runs.
            return new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new ExtensibleStorageFilter(GuidTerreno)).ToElements();
        }

        public static SurfaceSource? GetTerrainKind(Element e)
        {
            var s = Schema.Lookup(GuidTerreno);
            if (s == null) return null;
            var ent = e.GetEntity(s);
            if (ent == null || !ent.IsValid()) return null;
            // Returns null if the entity is missing or invalid, or if the stored origin text fails
            // to parse as a SurfaceSource name.
            return Enum.TryParse<SurfaceSource>(ent.Get<string>(StringTable.GetString435()), out var o) ? o : (SurfaceSource?)null;
        }

        public static void SetTerrainInfo(Element e, ImportRequest t, string tipo)
        {
            // The field names set below must match the list in SchemaTerreno exactly, because
            // Entity.Set throws for a field the schema lacks.
            var ent = new Entity(SchemaTerreno());
            ent.Set<string>(StringTable.GetString435(), t.Origen.ToString());
            ent.Set<string>(StringTable.GetString2427(), t.Fuente ?? StringTable.DecodedString195());
            ent.Set<string>(StringTable.GetString2428(), tipo ?? StringTable.DecodedString195());
            ent.Set<string>(StringTable.GetString2429(), t.Archivo ?? StringTable.DecodedString195());
            // The invariant culture keeps the stored timestamp the same whatever the user's
            // regional settings are.
            ent.Set<string>(StringTable.DecodedString132(), DateTime.Now.ToString(StringTable.GetCachedString1156(), CultureInfo.InvariantCulture));
            // SetEntity replaces any earlier terrain entity on the element, and like any model
            // change it needs an open transaction.
            e.SetEntity(ent);
        }

        public static Finishes.UtmZone? GetProjectStage(Document doc)
        {
            var s = Schema.Lookup(GuidProyecto);
            if (s == null) return null;
            var ent = doc.ProjectInformation.GetEntity(s);
            if (ent == null || !ent.IsValid()) return null;
            // Reads the same field name that the terrain schema uses for its type, but from the
            // separate project schema, so the two values never mix.
            return Finishes.UtmZone.TryParse(ent.Get<string>(StringTable.GetString2428()), out var k) ? k : (Finishes.UtmZone?)null;
        }

        public static void SetProjectStage(Document doc, Finishes.UtmZone k)
        {
            var ent = new Entity(SchemaProyecto());
            ent.Set<string>(StringTable.GetString2428(), k.ToString());
            // There is only one project-stage value per document, because it is stored on
            // ProjectInformation and each call overwrites it.
            doc.ProjectInformation.SetEntity(ent);
        }

        private static Schema SchemaTerreno()
        {
            var s = Schema.Lookup(GuidTerreno);
            if (s != null) return s;
            // Builds the schema once per session; later calls return the registered schema from
            // Lookup.
            var b = new SchemaBuilder(GuidTerreno);
            b.SetSchemaName(StringTable.GetString2430());
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            // All five fields are strings, so the origin enum and the date are stored as text and
            // parsed again on read.
            foreach (var f in new[] { StringTable.GetString435(), StringTable.GetString2427(), StringTable.GetString2428(), StringTable.GetString2429(), StringTable.DecodedString132() })
                b.AddSimpleField(f, typeof(string));
            return b.Finish();
        }

        private static Schema SchemaProyecto()
        {
            var s = Schema.Lookup(GuidProyecto);
            if (s != null) return s;
            var b = new SchemaBuilder(GuidProyecto);
            b.SetSchemaName(StringTable.GetString2431());
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField(StringTable.GetString2428(), typeof(string));
            return b.Finish();
        }
    }
}
