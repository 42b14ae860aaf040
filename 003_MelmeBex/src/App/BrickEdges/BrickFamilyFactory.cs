/*
 * The wall-brick families made from the catalogue: their name (a prefix, the type's key and its
 * size in centimetres), finding one already in the project, and building one as a generic-model
 * box of the type's length, width and height, then loading it. Perforations, stripes and the
 * rebate of the catalogue type are not modelled: the box carries only the outer size that
 * FindBrickFamilies and the layout read.
 */
using System;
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

            // Caja centrada en el origen a lo largo de X, apoyada en el plano Z = 0.
            double l = t.LargoM * MetrosAPies / 2, w = t.AnchoM * MetrosAPies / 2;
            var simbolo = VoidFamilyFactory.BuildBoxFamily(app, doc, BuildFamilyName(t), BuiltInCategory.OST_GenericModel,
                new XYZ(-l, -w, 0), new XYZ(l, w, t.AltoM * MetrosAPies), out string error);
            if (simbolo == null) msg = error;
            return simbolo;
        }
    }
}
