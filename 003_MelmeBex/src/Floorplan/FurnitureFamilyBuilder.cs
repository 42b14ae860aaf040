/*
 * Makes the family type of a catalogue piece when no template family stands in for it. The family
 * carries the engine's name prefix (the one SymbolMatcher rejects and FurniturePlacer counts as not
 * being the user's), the piece's key and its sizes, so a rerun finds the family already loaded and
 * reuses it. A new family is one solid box of the piece's width, depth and height, centred on the
 * family origin in plan (FurniturePlacer places builder types with no offset) and raised by the
 * piece's base height, made from the first family template found under the application's template
 * folder, saved to the temporary folder and loaded into the project.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using Diagnostics2;

namespace Floorplan
{
    /// <summary>
    /// Constructor de familias del motor: resuelve el tipo de una pieza del catálogo que la
    /// plantilla no tiene.
    /// </summary>
    public static class FurnitureFamilyBuilder
    {
        /// <summary>Metres to feet, the unit of the family geometry.</summary>
        private const double Pies = 3.280839895013123;

        /// <summary>
        /// The catalogue names categories by their BuiltInCategory name ("OST_Furniture"); a name
        /// that is no category gives furniture.
        /// </summary>
        public static BuiltInCategory ParseBuiltInCategory(string categoria)
        {
            return !string.IsNullOrWhiteSpace(categoria)
                   && Enum.TryParse(categoria.Trim(), false, out BuiltInCategory bic)
                   && Enum.IsDefined(typeof(BuiltInCategory), bic)
                ? bic
                : BuiltInCategory.OST_Furniture;
        }

        /// <summary>
        /// The active type of the engine's family for the model, loading it first when the project
        /// lacks it; null with the reason in nota when it can't be made. Opens its own transactions,
        /// so it must be called with none open.
        /// </summary>
        public static FamilySymbol ResolveFamilySymbol(Autodesk.Revit.ApplicationServices.Application app, Document doc,
                                                       FurnitureItem modelo, out string nota)
        {
            nota = string.Empty;
            string nombre = FamilyName(modelo);
            try
            {
                var familia = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .FirstOrDefault(f => f.Name == nombre);
                if (familia is null)
                {
                    string archivo = CreateFamilyFile(app, modelo, nombre, out nota);
                    if (archivo is null) return null;
                    using (var tx = new Transaction(doc, "Cargar familia " + nombre))
                    {
                        tx.Start();
                        if (!doc.LoadFamily(archivo, out familia) || familia is null)
                        {
                            tx.RollBack();
                            nota = "no se pudo cargar la familia " + archivo;
                            return null;
                        }
                        tx.Commit();
                    }
                }
                var tipo = familia.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
                if (tipo is null)
                {
                    nota = "la familia " + nombre + " no tiene tipos";
                    return null;
                }
                if (!tipo.IsActive)
                {
                    using (var tx = new Transaction(doc, "Activar " + nombre))
                    { tx.Start(); tipo.Activate(); doc.Regenerate(); tx.Commit(); }
                }
                return tipo;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.LookupString6596(), "FurnitureFamilyBuilder", ex);
                nota = ex.Message;
                return null;
            }
        }

        /// <summary>Prefix, key and sizes, without the characters a file name can't hold.</summary>
        private static string FamilyName(FurnitureItem modelo)
        {
            string nombre = StringTable.LookupString6594() + modelo.Clave + " " + modelo.Medidas;
            foreach (char c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
            return nombre;
        }

        /// <summary>The saved family file, or null with the reason in nota.</summary>
        private static string CreateFamilyFile(Autodesk.Revit.ApplicationServices.Application app, FurnitureItem modelo,
                                               string nombre, out string nota)
        {
            nota = string.Empty;
            if (modelo.Ancho <= 0 || modelo.Fondo <= 0 || modelo.Alto <= 0)
            {
                nota = "medidas no validas";
                return null;
            }
            string carpeta = app.FamilyTemplatePath;
            string plantilla = string.IsNullOrEmpty(carpeta) || !Directory.Exists(carpeta)
                ? null
                : Directory.EnumerateFiles(carpeta, "*.rft", SearchOption.AllDirectories)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (plantilla is null)
            {
                nota = "no hay plantilla de familia (.rft) en " + carpeta;
                return null;
            }
            var fam = app.NewFamilyDocument(plantilla);
            if (fam is null)
            {
                nota = "no se pudo abrir la plantilla " + plantilla;
                return null;
            }
            try
            {
                using (var tx = new Transaction(fam, "Caja " + nombre))
                {
                    tx.Start();
                    fam.OwnerFamily.FamilyCategory = fam.Settings.Categories.get_Item(ParseBuiltInCategory(modelo.Categoria));
                    double x = modelo.Ancho * Pies / 2, y = modelo.Fondo * Pies / 2, z = modelo.AlturaBase * Pies;
                    var esquinas = new[] { new XYZ(-x, -y, z), new XYZ(x, -y, z), new XYZ(x, y, z), new XYZ(-x, y, z) };
                    var lazo = new CurveArray();
                    for (int i = 0; i < 4; i++) lazo.Append(Line.CreateBound(esquinas[i], esquinas[(i + 1) % 4]));
                    var perfil = new CurveArrArray();
                    perfil.Append(lazo);
                    var plano = SketchPlane.Create(fam, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z)));
                    fam.FamilyCreate.NewExtrusion(true, perfil, plano, modelo.Alto * Pies);
                    tx.Commit();
                }
                string archivo = Path.Combine(Path.GetTempPath(), nombre + ".rfa");
                fam.SaveAs(archivo, new SaveAsOptions { OverwriteExistingFile = true });
                return archivo;
            }
            finally
            {
                fam.Close(false);
            }
        }
    }
}
