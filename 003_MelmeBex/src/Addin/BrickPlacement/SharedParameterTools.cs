/*
 * Makes sure a text shared parameter exists and is bound as an instance parameter to every
 * category found among the given elements. BindSharedParameter collects the unique categories and
 * points the Revit application at a private file from GetSharedParameterFilePath. It then gets or
 * creates the group and definition there, and inserts or widens the binding in one transaction.
 * The user's shared-parameter path is saved first and put back in a finally block.
 * ContainsParameter separately checks whether any element already has a parameter by name.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using Annotations;
using App.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Addin.BrickPlacement
{
    internal static class SharedParameterTools
    {
        private const string GROUP = "EVVILIN_GridN8";

        public const string DefaultCombined = "EVVILIN - Ubicación";

        public const string DefaultHorizontal = "EVVILIN - Eje H";

        public const string DefaultVertical = "EVVILIN - Eje V";

        /// <summary>
        /// Returns true at the first element that has a parameter of that name. Null elements count
        /// as not having it. An element whose lookup throws is logged and skipped.
        /// </summary>
        public static bool ContainsParameter(IEnumerable<Element>? elements, string parameterName)
        {
            if (elements == null || string.IsNullOrWhiteSpace(parameterName)) return false;
            foreach (Element? item in elements)
            {
                try { if (item?.LookupParameter(parameterName) != null) return true; }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(
                        StringTable.DecodedString268(),
                        StringTable.PooledString5714(),
                        ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Crea o reutiliza el parámetro de texto indicado para las categorías de los elementos.
        /// Escribe el enlace en el fichero de shared parameters de forma temporal y
        /// restaura el fichero original al terminar. No lanza excepciones.
        /// </summary>
        public static bool BindSharedParameter(Document? doc, string parameterName, IEnumerable<Element>? reps)
        {
            if (doc == null || string.IsNullOrWhiteSpace(parameterName) || reps == null) return false;

            // Categories keep first-seen order and are deduplicated by id value, so many elements
            // of one category add it only once.
            List<Category> categories = new List<Category>();
            HashSet<long> ids = new HashSet<long>();
            foreach (Element rep in reps)
            {
                try
                {
                    Category cat = rep?.Category;
                    if (cat == null) continue;
                    long id = GetIdValue(cat.Id);
                    if (ids.Add(id)) categories.Add(cat);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(
                        StringTable.DecodedString268(),
                        StringTable.PooledString5715(),
                        ex);
                }
            }
            // With no category to bind, the method returns before the shared-parameter path is
            // ever changed.
            if (categories.Count == 0) return false;

            string? originalPath = null;
            Application? app = null;
            try
            {
                app = doc.Application;
                // The current path is saved before the switch so the finally block can restore it.
                // Every return below, including the early false ones, still passes through that
                // block.
                originalPath = app.SharedParametersFilename;
                app.SharedParametersFilename = GetSharedParameterFilePath();

                DefinitionFile? file = app.OpenSharedParameterFile();
                if (file == null) return false;

                // Reusing an existing group lets repeated calls add to the same group instead of
                // creating a duplicate.
                DefinitionGroup? group = file.Groups.get_Item(StringTable.PooledString5716())
                    ?? file.Groups.Create(StringTable.PooledString5716());

                // An existing definition with this name is reused whatever its type. Only a
                // missing one is created, as visible text.
                ExternalDefinition? def = group.Definitions.get_Item(parameterName) as ExternalDefinition;
                if (def == null)
                {
                    ExternalDefinitionCreationOptions opts = new ExternalDefinitionCreationOptions(parameterName, SpecTypeId.String.Text) { Visible = true, Description = StringTable.PooledString5717()
                    };
                    def = group.Definitions.Create(opts) as ExternalDefinition;
                }
                if (def == null) return false;

                CategorySet categorySet = new CategorySet();
                foreach (Category cat in categories)
                {
                    try { categorySet.Insert(cat); }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(
                            StringTable.DecodedString268(),
                            StringTable.PooledString5715(),
                            ex);
                    }
                }

                using (Transaction tx = new Transaction(doc, StringTable.PooledString5718()))
                {
                    tx.Start();
                    try
                    {
                        // Insert returns false when the definition is already bound. In that case
                        // the new categories are added to the existing instance binding, and
                        // ReInsert stores the wider set, so categories bound earlier are kept.
                        if (!doc.ParameterBindings.Insert(def, new InstanceBinding(categorySet)))
                        {
                            if (doc.ParameterBindings.get_Item(def) is InstanceBinding existing)
                            {
                                foreach (Category cat in categories)
                                {
                                    try
                                    {
                                        // A category that cannot be added is logged and skipped,
                                        // so the remaining categories still get bound.
                                        existing.Categories.Insert(cat);
                                    }
                                    catch (Exception ex)
                                    {
                                        Diagnostics2.ErrorLogger.LogException(
                                            StringTable.DecodedString268(),
                                            StringTable.PooledString5715(),
                                            ex);
                                    }
                                }
                                doc.ParameterBindings.ReInsert(def, existing);
                            }
                        }
                        tx.Commit();
                    }
                    catch
                    {
                        // Rolls back only a transaction that is still open, so a failure never
                        // leaves the document in the middle of a transaction.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    // The original path is restored whenever it was read, even when it was empty
                    // or its file no longer exists.
                    if (app != null && originalPath != null)
                    {
                        app.SharedParametersFilename = originalPath;
                    }
                }
                catch (Exception exRestore)
                {
                    Diagnostics2.ErrorLogger.LogException(
                        StringTable.DecodedString268(),
                        StringTable.PooledString5715(),
                        exRestore);
                }
            }
        }

        /// <summary>
        /// Builds a path under the roaming application-data folder. It creates the folder and an
        /// empty file when they are missing, so there is always a file to open. An existing file is
        /// left as is, which keeps definitions from earlier runs.
        /// </summary>
        private static string GetSharedParameterFilePath()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringTable.DecodedString164(),
                StringTable.DecodedString268());
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, StringTable.PooledString5719());
            if (!File.Exists(file))
            {
                using (File.Create(file)) { }
            }
            return file;
        }

        /// <summary>
        /// Turns a category id into a long so the HashSet in BindSharedParameter can compare
        /// categories.
        /// </summary>
        private static long GetIdValue(this ElementId id)
        {
            return ModelExtensions.ElementIdToInt(id);
        }
    }
}
