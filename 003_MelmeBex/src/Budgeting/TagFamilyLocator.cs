/*
 * Finds a loaded annotation tag type that can label a given model category, and tries to provide
 * one when none exists. FindTagFamilyInfo drives the search. It first asks FindTagFamily for a
 * loaded tag of the category's tag category, or else a multi-category tag. Next it loads bundled
 * family files from a folder beside the assembly, one at a time. Last, it clones an editable tag
 * family, recategorises it, saves it to the temp folder and loads it back. The only shared state
 * is the document, which gains loaded families as a side effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Commands.Etiquetar;
using Diagnostics2;

namespace Budgeting;

/// <summary>
/// Resultado de la búsqueda de etiqueta para una categoría: el símbolo encontrado y
/// si procede del pack local o de un clon creado para la categoría.
/// </summary>
public sealed class TagFamilyInfo
{
    public FamilySymbol Simbolo { get; set; }
    /// <summary>True si vino del pack local o de un clon; false si ya estaba
    /// cargada en el documento o si no se encontró.</summary>
    public bool EsPropia { get; set; }
}

public static class TagFamilyLocator
{
    private const string Prefijo = "EVVILIN - Etiqueta";
    private const string CarpetaPropia = "Familias";
    private const string SubcarpetaEtiquetas = "Etiquetas";

    public static readonly Color ColorTexto = new(0, 64, 128);
    public static readonly Color ColorDirectriz = new(255, 0, 0);

    /// <summary>
    /// Categoría de etiqueta: CategoryType.Annotation con IsTagCategory == true.
    /// </summary>
    public static bool IsTagFamily(FamilySymbol fs)
    {
        // A null symbol or category yields false, and any exception while reading the category
        // counts as not a tag.
        try
        {
            var cat = fs?.Category;
            return cat != null
                && cat.CategoryType == CategoryType.Annotation
                && cat.IsTagCategory;
        }
        catch { return false; }
    }

    /// <summary>
    /// Todos los símbolos cargados cuya categoría sea etiqueta de anotación.
    /// </summary>
    public static List<FamilySymbol> GetTagFamilies(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>().Where(IsTagFamily).ToList();

    /// <summary>Id entero de la categoría del símbolo.</summary>
    public static long GetTagCategoryId(FamilySymbol fs)
    {
        try
        {
            // Returns 0 when there is no category or reading it throws; FindTagFamily never
            // searches for 0, so such symbols never match.
            var cat = fs.Category;
            return cat == null ? 0L : ModelExtensions.ElementIdToLong(cat.Id);
        }
        catch { return 0L; }
    }

    /// <summary>
    /// Busca una etiqueta cargada para la categoría objetivo; si no hay, la multicategoría.
    /// </summary>
    public static FamilySymbol FindTagFamily(Document doc, long categoriaObjetivo)
    {
        var todos = GetTagFamilies(doc);
        // TagCategoryFor maps the target model category to the id of the tag category that labels
        // it, or to 0 when there is none.
        var disciplina = TagDisciplines.TagCategoryFor(categoriaObjetivo);

        if (disciplina != 0L)
        {
            // When several loaded tags match, the first in collector order wins.
            var coincidente = todos.FirstOrDefault(fs => GetTagCategoryId(fs) == disciplina);
            if (coincidente != null) return coincidente;
        }

        // This fallback is used when no tag of the specific category is loaded, including when the
        // target has no tag category at all.
        const long multi = -2005022L;
        return todos.FirstOrDefault(fs => GetTagCategoryId(fs) == multi);
    }

    /// <summary>
    /// Resuelve la etiqueta para una categoría: la ya cargada si existe, la del pack local,
    /// un clon con la categoría de etiqueta, o vacío si no hay forma de etiquetar esa categoría.
    /// </summary>
    public static TagFamilyInfo FindTagFamilyInfo(Document doc, long categoriaObjetivo)
    {
        var coincidente = FindTagFamily(doc, categoriaObjetivo);
        if (coincidente != null) return new TagFamilyInfo { Simbolo = coincidente, EsPropia = false };

        var disciplina = TagDisciplines.TagCategoryFor(categoriaObjetivo);
        // Without a tag category neither the pack nor a clone can help, so an empty result with a
        // null Simbolo is returned. Any multi-category tag would already have been found above.
        if (disciplina == 0L) return new TagFamilyInfo();

        // Cargar las familias del pack local y volver a buscar tras cada una
        foreach (var rfa in LocalPackRfaFiles())
        {
            // A file that fails to load, or that LoadFamily reports as not loaded, skips the
            // search. Loading stops at the first file after which a tag is found, so later files
            // stay unloaded.
            if (!CargarRfa(doc, rfa)) continue;
            var tras = FindTagFamily(doc, categoriaObjetivo);
            if (tras != null) return new TagFamilyInfo { Simbolo = tras, EsPropia = true };
        }

        // The clone is given the tag category id held in disciplina, not the model category.
        var clonada = CrearClon(doc, disciplina);
        if (clonada != null) return new TagFamilyInfo { Simbolo = clonada, EsPropia = true };

        return new TagFamilyInfo();
    }

    // Categoría (BuiltInCategory entero) cuya categoría de etiqueta es la indicada.
    // Inversa de TagDisciplines.TagCategoryFor.
    private static long CategoriaDeEtiqueta(long categoriaMateria)
    {
        // Scans every BuiltInCategory value and returns the first whose tag category is the given
        // id, or 0 when none maps to it. When several model categories share one tag category,
        // enum order decides.
        foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
            if (TagDisciplines.TagCategoryFor((int)bic) == categoriaMateria)
                return (int)bic;
        return 0L;
    }

    // Aplica ColorTexto a los tipos de nota de texto del documento.
    private static void FijarColorTextoPredeterminado(Document doc)
    {
        // Packs red in the low byte, then green, then blue: for (0, 64, 128) that gives 0 + 16384
        // + 8388608 = 8404992.
        int colorBgr = ColorTexto.Red
            + (ColorTexto.Green * 256)
            + (ColorTexto.Blue * 65536);

        foreach (TextNoteType tnt in new FilteredElementCollector(doc)
                     .OfClass(typeof(TextNoteType)).Cast<TextNoteType>())
        {
            try
            {
                var p = tnt.get_Parameter(BuiltInParameter.LINE_COLOR);
                // Missing or read-only parameters are skipped. A failure on one type is logged and
                // the loop goes on with the next.
                if (p != null && !p.IsReadOnly) p.Set(colorBgr);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString282(), StringTable.GetString2394(), ex);
            }
        }
    }

    private static IEnumerable<string> LocalPackRfaFiles()
    {
        // The pack folder is resolved relative to the assembly location. An empty directory, a
        // missing folder or a failed enumeration all yield no files rather than an error.
        var dir = Path.GetDirectoryName(typeof(TagFamilyLocator).Assembly.Location);
        if (string.IsNullOrEmpty(dir)) yield break;

        var root = Path.Combine(dir, StringTable.DecodedString244(), StringTable.GetString9102());
        if (!Directory.Exists(root)) yield break;
        string[] all;
        try { all = Directory.GetFiles(root, StringTable.GetString9103(), SearchOption.AllDirectories); }
        catch { yield break; }

        // Catálogo ordenado.
        var ordenados = all.OrderBy(f => f);
        foreach (var f in ordenados)
            yield return f;
    }

    private static bool CargarRfa(Document doce, string rfa)
    {
        try
        {
            // Load failures are logged and reported as false, so the caller moves on to the next
            // option.
            return doce.LoadFamily(rfa, new SilentFamilyLoadOptions(), out _);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(StringTable.DecodedString282(),
                string.Concat(StringTable.GetString2395(), Path.GetFileName(rfa), StringTable.DecodedString399()), ex);
            return false;
        }
    }

    /// <summary>
    /// Answers Revit's prompts when a family of the same name is already in the project. Returning
    /// false declines to reload it and keeps the existing parameter values, with no dialog shown.
    /// </summary>
    private sealed class SilentFamilyLoadOptions : IFamilyLoadOptions
    {
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = false;
            return false;
        }
        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse,
                                        out FamilySource source, out bool overwriteParameterValues)
        {
            source = FamilySource.Project;
            overwriteParameterValues = false;
            return false;
        }
    }

    private static FamilySymbol CrearClon(Document doc, long categoriaObjetivo)
    {
        // Picks the first editable tag family when ordered by family name; symbols without a
        // family are skipped.
        var candidata = GetTagFamilies(doc)
            .OrderBy(fs => fs.Family?.Name)
            .FirstOrDefault(fs => fs.Family != null && fs.Family.IsEditable);
        if (candidata?.Family == null) return null;

        // The file name is formatted from string-table text and the absolute category id. A
        // negative id therefore gives no minus sign, and spaces become underscores.
        var destino = Path.Combine(Path.GetTempPath(),
            string.Format(StringTable.GetString2388(), StringTable.GetString2389(), Math.Abs(categoriaObjetivo)).Replace(' ', '_'));

        Document famDoc = null;
        try
        {
            famDoc = doc.EditFamily(candidata.Family);
            if (famDoc == null) return null;

            using (var tx = new Transaction(famDoc, StringTable.GetString2390()))
            {
                tx.Start();
                // Category ids are held as long and cast to BuiltInCategory. If the family
                // document lacks that category, the transaction is rolled back and no clone is
                // made.
                var cat = Category.GetCategory(famDoc, (BuiltInCategory)categoriaObjetivo);
                if (cat == null) { tx.RollBack(); return null; }
                famDoc.OwnerFamily.FamilyCategory = cat;
                FijarColorTextoPredeterminado(famDoc);
                tx.Commit();
            }

            // A leftover file from an earlier clone is deleted first. If deletion fails, the
            // failure is logged and SaveAs still tries to overwrite the file.
            if (File.Exists(destino))
            {
                try { File.Delete(destino); }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString282(), StringTable.GetString2391(), ex); }
            }
            famDoc.SaveAs(destino, new SaveAsOptions { OverwriteExistingFile = true });
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(StringTable.DecodedString282(), StringTable.GetString2392(), ex.Message, ex);
            return null;
        }
        finally
        {
            // The family document is always closed without saving, whether the clone succeeded,
            // failed or returned early. What gets loaded is the file saved on disk.
            try { famDoc?.Close(false); }
            catch (Exception ex2) { ErrorLogger.LogException(StringTable.DecodedString282(), StringTable.GetString2393(), ex2); }
        }

        // The search goes through CategoriaDeEtiqueta because FindTagFamily expects a model
        // category. It maps disciplina back to a model category, which FindTagFamily maps forward
        // again to the same tag category.
        if (!CargarRfa(doc, destino)) return null;
        return FindTagFamily(doc, CategoriaDeEtiqueta(categoriaObjetivo));
    }
}
