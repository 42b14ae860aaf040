/*
 * The wall-brick families made from the catalogue: their name (a prefix, the type's key and its
 * size in centimetres), finding one already in the project, and building one as a generic-model
 * box of the type's length, width and height, then loading it. Perforations, stripes and the
 * rebate of the catalogue type are not modelled: the box carries only the outer size that
 * FindBrickFamilies and the layout read.
 */
using System;
using System.IO;
using System.Linq;
using Addin.BrickPlacement;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using MelmeBex.Models.SmartBrick;

namespace App.BrickEdges
{
    public static class BrickFamilyFactory
    {
        private const string Prefijo = "SB Ladrillo ";
        private const double MetrosAPies = 1 / 0.3048;

        public static string BuildFamilyName(TipoLadrilloMuro t) => Prefijo + t.Clave + " " + t.MedidasArchivo;

        /// <summary>El primer tipo de la familia del catálogo si ya está en el proyecto; null si no.</summary>
        public static FamilySymbol FindOrLoadFamilySymbol(Document doc, TipoLadrilloMuro t)
        {
            string nombre = BuildFamilyName(t);
            var familia = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, nombre, StringComparison.OrdinalIgnoreCase));
            return familia?.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
        }

        /// <summary>
        /// El tipo de la familia del ladrillo: el del proyecto o, si no está, uno construido y
        /// cargado ahora. Null con el motivo en msg si no pudo hacerse.
        /// </summary>
        public static FamilySymbol LoadFamilySymbol(Application app, Document doc, TipoLadrilloMuro t, out string msg)
        {
            msg = string.Empty;
            var existente = FindOrLoadFamilySymbol(doc, t);
            if (existente != null) return existente;
            if (t.LargoM <= 0 || t.AnchoM <= 0 || t.AltoM <= 0) { msg = "Medidas del ladrillo no válidas."; return null; }

            string plantilla = VoidFamilyFactory.FindTemplatePath(app, out string error);
            if (plantilla == null) { msg = error; return null; }

            string ruta = Path.Combine(Path.GetTempPath(), BuildFamilyName(t) + ".rfa");
            Document fdoc = null;
            try
            {
                fdoc = app.NewFamilyDocument(plantilla);
                using (var tx = new Transaction(fdoc, "SmartBrick - ladrillo"))
                {
                    tx.Start();
                    var cat = fdoc.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel);
                    if (cat != null) fdoc.OwnerFamily.FamilyCategory = cat;
                    // Caja centrada en el origen a lo largo de X, apoyada en el plano Z = 0.
                    double l = t.LargoM * MetrosAPies / 2, w = t.AnchoM * MetrosAPies / 2;
                    var p = new[] { new XYZ(-l, -w, 0), new XYZ(l, -w, 0), new XYZ(l, w, 0), new XYZ(-l, w, 0) };
                    var perfil = new CurveArray();
                    for (int i = 0; i < 4; i++) perfil.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
                    var perfiles = new CurveArrArray();
                    perfiles.Append(perfil);
                    var plano = SketchPlane.Create(fdoc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                    fdoc.FamilyCreate.NewExtrusion(true, perfiles, plano, t.AltoM * MetrosAPies);
                    tx.Commit();
                }
                fdoc.SaveAs(ruta, new SaveAsOptions { OverwriteExistingFile = true });
                var familia = fdoc.LoadFamily(doc);
                var simbolo = familia?.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
                if (simbolo == null) msg = "La familia no se cargó en el proyecto.";
                return simbolo;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return null;
            }
            finally
            {
                try { fdoc?.Close(false); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("SmartBrick", "BrickFamilyFactory.LoadFamilySymbol", ex); }
                try { if (File.Exists(ruta)) File.Delete(ruta); } catch (IOException) { }
            }
        }
    }
}
