/*
 * Chooses discipline folder names for views and sheets, and a subfolder name for each exportable
 * type. A view is matched first by keywords in its name, then by its Revit ViewDiscipline, and
 * falls back to Arquitectura on null or failure. A sheet is matched first by the letter prefix of
 * its number, then by name keywords, then Arquitectura. All text matching works on a lowercase
 * copy with accents removed.
 */
using System;
using System.Text;
using Autodesk.Revit.DB;
using MelmeBex.Models.expCAD;

namespace MelmeBex.Services.expCAD
{
    /// <summary>
    /// Clasificacion de vistas y hojas por disciplina, por nombre o codigo y, si no, por la
    /// disciplina de Revit, con Arquitectura como valor por defecto.
    /// </summary>
    public static class DisciplineClassifier
    {
        /// <summary>
        /// These strings are the returned folder names; their leading numbers make them list in
        /// this order.
        /// </summary>
        public const string Arquitectura = "01 - ARQUITECTURA";
        public const string Estructuras = "02 - ESTRUCTURAS";
        public const string Sanitarias = "03 - INST. SANITARIAS";
        public const string Electricas = "04 - INST. ELECTRICAS";
        public const string Mecanicas = "05 - INST. MECANICAS";
        public const string Coordinacion = "06 - COORDINACION";

        /// <summary>Clasifica una Vista Revit por nombre primero y luego por su disciplina.</summary>
        public static string Clasificar(View view)
        {
            if (view == null) return Arquitectura;
            string name = PorNombre(view.Name);
            if (name != null) return name;
            // Any exception while reading the discipline falls back to Arquitectura; disciplines
            // outside the mapped five give Coordinacion, which the sheet path never returns.
            try { return PorDisciplinaRevit(view.Discipline); }
            catch { return Arquitectura; }
        }

        /// <summary>Clasifica un ViewSheet por su codigo de plano y, si no, por su nombre.</summary>
        public static string ClasificarSheet(string sheetNumber, string sheetName)
        {
            // The number prefix takes precedence, so "E-01 Instalaciones Electricas" goes to
            // Estructuras.
            string byNumber = PorCodigoPlano(sheetNumber);
            if (byNumber != null) return byNumber;
            string byName = PorNombre(sheetName);
            return byName ?? Arquitectura;
        }

        private static string PorCodigoPlano(string numero)
        {
            if (string.IsNullOrWhiteSpace(numero)) return null;
            // Only the letters before the first non-letter form the prefix: "IIEE-01" gives "iiee"
            // (Electricas), "A-101" gives "a", and "101" gives an empty prefix that matches
            // nothing.
            string trimmed = Normalizar(numero).TrimStart();
            StringBuilder letras = new StringBuilder();
            foreach (char c in trimmed)
            {
                if (char.IsLetter(c)) letras.Append(c);
                else break;
            }
            string prefijo = letras.ToString();
            // Matching is exact, so prefixes such as "arqu" or "s" return null and fall through to
            // the name check.
            switch (prefijo)
            {
                case "a": case "arq":
                    return Arquitectura;
                case "e": case "es": case "est":
                    return Estructuras;
                case "ee": case "ie": case "iiee":
                    return Electricas;
                case "is": case "iiss": case "iis":
                    return Sanitarias;
                case "iimm": case "mep": case "im":
                    return Mecanicas;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Carpeta de salida segun el tipo de exportable: las plantas, cortes y elevaciones van a su
        /// propia carpeta, igual que hojas, vistas 3D, detalles, dibujos y leyendas.
        /// </summary>
        public static string CarpetaTipo(ExportableItemType tipo)
        {
            // Types not listed here go to "Otros".
            switch (tipo)
            {
                case ExportableItemType.FloorPlan:
                case ExportableItemType.CeilingPlan:
                case ExportableItemType.AreaPlan:
                    return "Plantas";
                case ExportableItemType.Section:
                    return "Cortes";
                case ExportableItemType.Elevation:
                    return "Elevaciones";
                case ExportableItemType.Sheet:
                    return "Planos";
                case ExportableItemType.ThreeD:
                    return "Vistas 3D";
                case ExportableItemType.Detail:
                    return "Detalles";
                case ExportableItemType.Drafting:
                    return "Dibujos";
                case ExportableItemType.Legend:
                    return "Leyendas";
                default:
                    return "Otros";
            }
        }

        private static string PorNombre(string nombre)
        {
            // The padding spaces let whole-word keys such as " est " match at the start or end;
            // for example, "Est Planta" becomes " est planta ". A null or blank name becomes two
            // spaces and matches nothing.
            string n = " " + Normalizar(nombre) + " ";
            // The checks run in a fixed order and the first match wins, so a name with both
            // "estructura" and "sanitaria" goes to Estructuras, and architecture keys are tried
            // last.
            if (Tiene(n, " str ", " str.", "estructura", "estructural", " est ", " est.")) return Estructuras;
            if (Tiene(n, "i.s.", " is ", " is-", "sanitaria", "sanitario", "desague", " agua ", "plumbing"))
                return Sanitarias;
            if (Tiene(n, "i.e.", " ie ", " ie-", "electrica", "electrico", "iluminacion", "electrical"))
                return Electricas;
            if (Tiene(n, "i.m.", " im ", " im-", "mecanica", " mep ", "hvac", "climatiz", "ventilacion", "mechanical"))
                return Mecanicas;
            if (Tiene(n, "arquitectura", "arquitectonic", " arq ", " arq.")) return Arquitectura;
            return null;
        }

        private static string PorDisciplinaRevit(ViewDiscipline disciplina)
        {
            switch (disciplina)
            {
                case ViewDiscipline.Architectural: return Arquitectura;
                case ViewDiscipline.Structural: return Estructuras;
                case ViewDiscipline.Mechanical: return Mecanicas;
                case ViewDiscipline.Electrical: return Electricas;
                case ViewDiscipline.Plumbing: return Sanitarias;
                default:
                    return Coordinacion;
            }
        }

        private static bool Tiene(string texto, params string[] claves)
        {
            // The search is ordinal and case-sensitive, so every key must already be lowercase and
            // free of accents to match normalized text.
            foreach (string c in claves) if (texto.IndexOf(c, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>Minusculiza y quita tildes ("Arquitectónico" → "arquitectonico").</summary>
        private static string Normalizar(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // FormD splits accented letters into a base letter plus combining marks, which are
            // then dropped, so "ñ" also becomes "n".
            string descompuesto = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(descompuesto.Length);
            foreach (char c in descompuesto)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) ==
                    System.Globalization.UnicodeCategory.NonSpacingMark) continue;
                // Invariant lowercasing gives the same result under any current culture.
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
