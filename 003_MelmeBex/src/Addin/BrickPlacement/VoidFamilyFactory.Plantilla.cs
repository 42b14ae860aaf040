/*
 * The family template the add-in builds its own families from (openings, bricks): the
 * metric generic-model template under the host's family template folder; and a family built
 * from it (a box, or the geometry a caller makes), saved to the temp folder and loaded into the project.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Addin.BrickPlacement
{
    public static partial class VoidFamilyFactory
    {
        private static readonly string[] NombresPlantilla = { "generic model", "modelo genérico", "modelo generico" };

        /// <summary>
        /// Ruta de la plantilla de modelo genérico (la métrica primero); null con el motivo en
        /// error si la carpeta de plantillas no la tiene.
        /// </summary>
        public static string FindTemplatePath(Application app, out string error)
        {
            error = null;
            string carpeta = app?.FamilyTemplatePath;
            try
            {
                if (!string.IsNullOrEmpty(carpeta) && Directory.Exists(carpeta))
                {
                    var candidatas = Directory.EnumerateFiles(carpeta, "*.rft", SearchOption.AllDirectories)
                        .Where(f => NombresPlantilla.Any(n => Path.GetFileNameWithoutExtension(f).IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                                    && Path.GetFileNameWithoutExtension(f).IndexOf("based", StringComparison.OrdinalIgnoreCase) < 0
                                    && Path.GetFileNameWithoutExtension(f).IndexOf("basad", StringComparison.OrdinalIgnoreCase) < 0)
                        .OrderBy(f => Path.GetFileName(f).IndexOf("metric", StringComparison.OrdinalIgnoreCase) >= 0
                                      || Path.GetFileName(f).IndexOf("métric", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1)
                        .ThenBy(f => f.Length)
                        .ToList();
                    if (candidatas.Count > 0) return candidatas[0];
                }
            }
            catch (Exception ex) { error = ex.Message; return null; }
            error = "No se encontró la plantilla de modelo genérico en " + (string.IsNullOrEmpty(carpeta) ? "la carpeta de plantillas" : carpeta) + ".";
            return null;
        }
        /// <summary>
        /// Una familia de caja de min a max (pies) en la categoría, construida desde la plantilla y
        /// cargada en el proyecto; devuelve su primer tipo, o null con el motivo en error.
        /// </summary>
        internal static FamilySymbol BuildBoxFamily(Application app, Document doc, string nombre, BuiltInCategory categoria, XYZ min, XYZ max, out string error) =>
            BuildFamily(app, doc, nombre, categoria, fdoc =>
            {
                var p = new[] { new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z) };
                var perfil = new CurveArray();
                for (int i = 0; i < 4; i++) perfil.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
                var perfiles = new CurveArrArray();
                perfiles.Append(perfil);
                var plano = SketchPlane.Create(fdoc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, min.Z)));
                fdoc.FamilyCreate.NewExtrusion(true, perfiles, plano, max.Z - min.Z);
            }, out error);

        /// <summary>
        /// Una familia de la categoría cuya geometría hace <paramref name="crear"/> en el documento de
        /// familia (dentro de su transacción), construida desde la plantilla y cargada en el proyecto;
        /// devuelve su primer tipo, o null con el motivo en error.
        /// </summary>
        internal static FamilySymbol BuildFamily(Application app, Document doc, string nombre, BuiltInCategory categoria, Action<Document> crear, out string error)
        {
            string plantilla = FindTemplatePath(app, out error);
            if (plantilla == null) return null;
            string ruta = Path.Combine(Path.GetTempPath(), string.Concat(nombre.Split(Path.GetInvalidFileNameChars())) + ".rfa");
            Document fdoc = null;
            try
            {
                fdoc = app.NewFamilyDocument(plantilla);
                using (var tx = new Transaction(fdoc, nombre))
                {
                    tx.Start();
                    var cat = fdoc.Settings.Categories.get_Item(categoria);
                    if (cat != null) fdoc.OwnerFamily.FamilyCategory = cat;
                    crear(fdoc);
                    tx.Commit();
                }
                fdoc.SaveAs(ruta, new SaveAsOptions { OverwriteExistingFile = true });
                var simbolo = fdoc.LoadFamily(doc)?.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
                if (simbolo == null) error = "La familia " + nombre + " no se cargó en el proyecto.";
                return simbolo;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            finally
            {
                try { fdoc?.Close(false); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("BrickPlacement", "VoidFamilyFactory.BuildBoxFamily", ex); }
                try { if (File.Exists(ruta)) File.Delete(ruta); } catch (IOException) { }
            }
        }
    }
}
