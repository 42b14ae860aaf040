/*
 * The brick families of the slab layout: their names (a fixed prefix and the brick type's key),
 * the type of a family for a brick height, and cut-to-width types made by duplicating it. The
 * family itself must already be loaded in the project; it is looked up, never built here.
 */
using System;
using System.Globalization;
using System.Linq;
using App.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using MelmeBex.Models.Ladrillo;

namespace Addin.BrickPlacement
{
    public static partial class BrickFamilyBuilder
    {
        private const string PrefijoFamilia = "TELVIVIO Ladrillo ";
        private const double PIES_POR_METRO = 3.280839895013123;

        /// <summary>Family name of a brick type: the prefix and the type's key (or name).</summary>
        public static string PrefixedFamilyName(TipoLadrillo tipo) =>
            PrefijoFamilia + (string.IsNullOrWhiteSpace(tipo?.Clave) ? tipo?.Nombre : tipo.Clave);

        public static bool IsPrefixedFamilyName(string nombre) =>
            nombre != null && nombre.StartsWith(PrefijoFamilia, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Label of a placed (cut) piece: type key, height and the cut window in centimetres, so
        /// equal cuts share one type.
        /// </summary>
        public static string BuildPlacementLabel(TipoLadrillo tipo, double alto, double k0, double k1) =>
            string.Format(CultureInfo.InvariantCulture, "{0} h{1:0.#} [{2:0.#};{3:0.#}]",
                string.IsNullOrWhiteSpace(tipo?.Clave) ? tipo?.Nombre : tipo.Clave, alto * 100, k0 * 100, k1 * 100);

        private static string HeightTypeName(double alto) => string.Format(CultureInfo.InvariantCulture, "h{0:0.#}", alto * 100);

        /// <summary>
        /// The type of the brick type's family for the height: the type named for it, else the
        /// family's first type. Null, with the family name as error, when the family is not loaded.
        /// </summary>
        public static FamilySymbol FindOrLoadFamilySymbol(Application app, Document doc, TipoLadrillo tipo, double alto, out string error)
        {
            error = null;
            string familia = PrefixedFamilyName(tipo);
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Family != null && s.Family.Name == familia).ToList();
            FamilySymbol simbolo = tipos.FirstOrDefault(s => s.Name == HeightTypeName(alto)) ?? tipos.FirstOrDefault();
            if (simbolo == null) error = familia;
            return simbolo;
        }

        /// <summary>
        /// A type of the brick family cut to the window k0..k1 (metres from the cell centre):
        /// reused by label or duplicated from the height type with its width set. bruto is the
        /// net section area of the cut piece in m².
        /// </summary>
        public static FamilySymbol FindOrCreateBrickSymbol(Application app, Document doc, TipoLadrillo tipo, double alto,
            double k0, double k1, out double bruto, out string motivo)
        {
            bruto = 0;
            FamilySymbol baseSimbolo = FindOrLoadFamilySymbol(app, doc, tipo, alto, out motivo);
            if (baseSimbolo == null) return null;
            string etiqueta = BuildPlacementLabel(tipo, alto, k0, k1);
            FamilySymbol cortado = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family?.Id == baseSimbolo.Family?.Id && s.Name == etiqueta);
            try
            {
                if (cortado == null)
                {
                    cortado = (FamilySymbol)baseSimbolo.Duplicate(etiqueta);
                    Parameter ancho = cortado.LookupParameter(StringTable.GetString5105());
                    if (ancho != null && !ancho.IsReadOnly) ancho.Set((k1 - k0) * PIES_POR_METRO);
                }
            }
            catch (Exception ex)
            {
                motivo = etiqueta + ": " + ex.Message;
                return null;
            }
            bruto = SeccionAligerante.Cortada(tipo, alto, k1 - k0).AreaNeta;
            return cortado;
        }
    }
}
