/*
 * Reads a construction sector from an element by trying a fixed list of alias parameter names, and
 * writes sectors back through one transaction. The binding check looks only for the main name;
 * Crear builds it from the quantification parameter definitions and then re-checks the binding to
 * confirm it. Escribir first allows the bound parameter to vary across group instances, then sets
 * each element's first editable string alias. It counts writes, read-only elements and failures,
 * and keeps changes only if at least one write succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;
using Diagnostics2;

namespace MelmeBex.Services.Sectorizar
{
    /// <summary>
    /// Parámetro con el que se agrupan los elementos en sectores / zonas de construcción.
    ///
    /// <para>
    /// Se crea con el <see cref="RevitParameterManager"/> de la cuantificación
    /// (<em>TELVIVIO_SECTOR</em>). Los elementos se leen y escriben por nombre de parámetro.
    /// </para>
    /// </summary>
    public static class SectorParametro
    {
        /// <summary>
        /// Only this name is checked for a document binding and created by Crear; the other aliases
        /// are used only to find values on elements.
        /// </summary>
        public const string Principal = "TELVIVIO_SECTOR";

        /// <summary>Nombres que se admiten como "ya existe" (alias comunes en proyectos).</summary>
        public static readonly string[] Nombres =
        {
            Principal,
            "Sector",
            "SECTOR",
            "Zona",
            "ZONA",
            "Frente",
            "FRENTE",
            "TELVIVIO_Sector"
        };

        /// <summary>
        /// Valor del primer nombre de la lista <see cref="Nombres"/> que el elemento tiene, no vacío.
        /// </summary>
        public static string Leer(Element e)
        {
            // List order sets priority: an element with both "Sector" and "Zona" filled returns
            // the "Sector" value.
            foreach (string nombre in Nombres)
            {
                Parameter p = e.LookupParameter(nombre);
                if (p == null || !p.HasValue) continue;
                // Non-string parameters are read through their display string, so numeric sectors
                // still produce text; a blank value moves on to the next alias, and "  B2 " comes
                // back as "B2".
                string valor = p.StorageType == StorageType.String
                    ? p.AsString()
                    : p.AsValueString();
                if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
            }
            // An empty result does not tell a missing parameter apart from a blank one.
            return string.Empty;
        }

        /// <summary>
        /// ¿Existe <see cref="Principal"/> como parámetro ligado en el documento?
        /// </summary>
        public static bool Existe(Document doc) => Definicion(doc) != null;

        /// <summary>
        /// Definición ligada de <see cref="Principal"/> en el documento, o null si no existe.
        /// </summary>
        private static InternalDefinition Definicion(Document doc)
        {
            // Scans every binding and matches only an internal definition whose name is exactly
            // the main name, so an alias binding such as "TELVIVIO_Sector" is not found.
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                InternalDefinition def = it.Key as InternalDefinition;
                if (def != null && def.Name == Principal) return def;
            }
            return null;
        }

        /// <summary>
        /// Crea <see cref="Principal"/> vía <see cref="RevitParameterManager"/>. Devuelve el
        /// mensaje de error o null si salió bien.
        /// </summary>
        public static string Crear(Document doc, UIApplication app)
        {
            List<ParametroConfig> soloPrincipal;
            using (var logs = new FileLogService())
            {
                // Filtering to the main definition keeps the manager from creating any other
                // configured parameter.
                soloPrincipal = ParameterDefinitions.GetTodos().Where(p => p.Nombre == Principal).ToList();
                var mgr = new RevitParameterManager(doc, app, logs);
                Result<ParameterCreationResult> r = mgr.CrearParametros(soloPrincipal);
                // A null error falls back to the parameter name, so failure never returns null.
                if (!r.IsSuccess) return r.Error ?? Principal;
                // Reported success is confirmed by re-checking the binding; if it is still
                // missing, the manager's messages joined by newlines are returned, possibly an
                // empty but non-null string.
                return Existe(doc) ? null
                    : string.Join(Environment.NewLine, r.Value?.Mensajes ?? new List<string>());
            }
        }

        /// <summary>
        /// Escribe un valor por elemento en una sola transacción. Saltea los no-editables.
        /// Si ningún elemento pudo escribirse, hace rollback.
        /// </summary>
        public static ResultadoEscritura Escribir(
            Document doc,
            IReadOnlyDictionary<ElementId, string> valores)
        {
            int ok = 0, soloLectura = 0, fallidos = 0;
            using (var tx = new Transaction(doc, "EVVILIN — Asignar sector"))
            {
                tx.Start();

                // Se permite que el parámetro varíe entre instancias de grupos.
                InternalDefinition def = Definicion(doc);
                // Runs inside the same transaction before any write, and a failure here is logged
                // without stopping the writes.
                if (def != null && !def.VariesAcrossGroups)
                {
                    try { def.SetAllowVaryBetweenGroups(doc, true); }
                    catch (Exception ex) { ErrorLogger.LogException("Sectorizar", "SectorParametro.Escribir", ex); }
                }

                foreach (KeyValuePair<ElementId, string> kv in valores)
                {
                    Element e = doc.GetElement(kv.Key);
                    // Ids that resolve to no element count in no total, so the three counts can
                    // add up to less than the dictionary size.
                    if (e == null) continue;

                    // En proyecto compartido se saltan los elementos tomados por otro usuario.
                    if (doc.IsWorkshared &&
                        WorksharingUtils.GetCheckoutStatus(doc, kv.Key) == CheckoutStatus.OwnedByOtherUser)
                    {
                        // Elements checked out by another user count as failed, not read-only.
                        fallidos++;
                        continue;
                    }

                    // This may skip an alias that Leer would read, because Leer also accepts
                    // non-string and read-only parameters.
                    Parameter p = ParametroEscribible(e);
                    if (p == null) { soloLectura++; continue; }

                    try
                    {
                        // A null value is written as an empty string, and Set returning false
                        // counts as a failure.
                        if (p.Set(kv.Value ?? string.Empty)) ok++;
                        else fallidos++;
                    }
                    catch (Exception ex)
                    {
                        fallidos++;
                        ErrorLogger.LogException("Sectorizar", "SectorParametro.Escribir", ex);
                    }
                }

                // With zero successes everything rolls back, including the group-variance change,
                // but the counts are still returned.
                if (ok > 0) tx.Commit(); else tx.RollBack();
                return new ResultadoEscritura(ok, soloLectura, fallidos);
            }
        }

        /// <summary>
        /// Primer parámetro de <see cref="Nombres"/> que sea string editable.
        /// </summary>
        private static Parameter ParametroEscribible(Element e)
        {
            foreach (string nombre in Nombres)
            {
                Parameter p = e.LookupParameter(nombre);
                if (p != null && p.StorageType == StorageType.String && !p.IsReadOnly) return p;
            }
            return null;
        }
    }
}
