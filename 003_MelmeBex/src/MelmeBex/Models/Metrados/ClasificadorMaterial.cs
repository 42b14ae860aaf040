/*
 * Maps a finish material to a ClaseMaterial by looking for keywords in its lower-case, accent-free
 * name. Only when the name matches nothing does it look at the Revit material class. Both texts
 * pass through Normalizar first, which is why every keyword is written in lower case without
 * accents. The name rules are scanned in table order and the first substring hit wins, while the
 * Revit-class fallback is a fixed chain of stem checks. Anything unmatched ends as
 * ClaseMaterial.Otro.
 */
using System;
using System.Text;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Decide de qué material es un acabado mirando su nombre y, si no basta, la clase de
    /// material de Revit.
    /// </summary>
    public static class ClasificadorMaterial
    {
        // Orden deliberado: lo más específico primero; la clase de Revit solo se mira para los
        // materiales que el nombre no pudo clasificar.
        private static readonly (ClaseMaterial clase, string[] claves)[] Reglas =
        {
            (ClaseMaterial.Porcelanato,   new[] { "porcelanato", "porcelain" }),
            (ClaseMaterial.CementoPulido, new[] { "pulido", "polished", "semipulido", "frotachado" }),
            (ClaseMaterial.Ceramico,      new[] { "ceramic", "ceramica", "mayolica", "azulejo", "gres", "tile", "baldosa", "loseta" }),
            (ClaseMaterial.Drywall,       new[] { "drywall", "gypsum board", "placa de yeso", "carton yeso",
                                                   "cartonyeso", "superboard", "fibrocemento", "plasterboard",
                                                   "gypsum wall" }),
            (ClaseMaterial.Pintura,       new[] { "pintura", "paint", "latex", "esmalte", "barniz", "coating",
                                                   "revestimiento de pintura" }),
            (ClaseMaterial.Mamposteria,   new[] { "ladrillo", "brick", "bloque", "block", "king kong", "kingkong",
                                                   "pandereta", "silico", "adobe", "cmu", "masonry", "mamposteria",
                                                   "albanileria", "bloqueta" }),
            (ClaseMaterial.Concreto,      new[] { "concreto", "hormigon", "concrete", "f'c", "fc=", "fc 2",
                                                   "solado", "falso piso" }),
            (ClaseMaterial.Tarrajeo,      new[] { "tarrajeo", "enlucido", "revoque", "plaster", "stucco", "estuco",
                                                   "mortero", "mortar", "yeso", "solaqueo", "cemento arena", "contrapiso",
                                                   "empaste" }),
            (ClaseMaterial.Vidrio,        new[] { "vidrio", "glass", "cristal" }),
            (ClaseMaterial.Madera,        new[] { "madera", "wood", "parquet", "laminado", "timber", "tornillo", "cedro",
                                                   "caoba", "mdf", "melamina", "osb", "triplay" }),
            (ClaseMaterial.Vinilico,      new[] { "vinil", "vinyl", "pvc", "lvt", "linoleo", "linoleum" }),
            (ClaseMaterial.Piedra,        new[] { "piedra", "granito", "marmol", "travertino", "stone", "granite", "marble",
                                                   "cuarzo", "laja" }),
            (ClaseMaterial.Metal,         new[] { "acero", "steel", "metal", "aluminio", "aluminum", "aluminium",
                                                   "fierro", "hierro", "iron" }),
            (ClaseMaterial.Aislante,      new[] { "aislante", "insulation", "lana de", "poliestireno", "tecnopor", "espuma", "foam" })
        };

        /// <summary>
        /// The name decides first, and the Revit class is read only when the name yields Otro.
        /// Example: "Muro King Kong" normalises to "muro king kong", and its "king kong" key gives
        /// Mamposteria whatever the Revit class says. A null or blank name and a null or blank
        /// class give Otro.
        /// </summary>
        public static ClaseMaterial Clasificar(string claseRevit, string nombre)
        {
            var clase = PorTexto(Normalizar(nombre));
            if (clase != ClaseMaterial.Otro) return clase;
            return PorClaseRevit(Normalizar(claseRevit));
        }

        /// <summary>
        /// Indica si el material es un acabado de piso.
        /// </summary>
        public static bool EsAcabadoDePiso(ClaseMaterial c)
            => c == ClaseMaterial.Ceramico || c == ClaseMaterial.Porcelanato
               || c == ClaseMaterial.Vinilico || c == ClaseMaterial.Contrapiso
               || c == ClaseMaterial.Madera || c == ClaseMaterial.CementoPulido;

        /// <summary>
        /// Expects text already passed through Normalizar. The checks use stems such as "concret",
        /// "mason" or "insul", so English and Spanish class names in singular or plural both match.
        /// The checks run in the order written, so a class containing both "metal" and "glass" ends
        /// as Metal.
        /// </summary>
        private static ClaseMaterial PorClaseRevit(string clase)
        {
            // An empty class, which is what Normalizar returns for null or blank input, cannot
            // match any stem.
            if (clase.Length == 0) return ClaseMaterial.Otro;
            if (clase.Contains("concret") || clase.Contains("hormig")) return ClaseMaterial.Concreto;
            if (clase.Contains("mason") || clase.Contains("mampost") || clase.Contains("albanil")) return ClaseMaterial.Mamposteria;
            if (clase.Contains("paint") || clase.Contains("pintura") || clase.Contains("coating")) return ClaseMaterial.Pintura;
            if (clase.Contains("plaster") || clase.Contains("yeso") || clase.Contains("enlucido")) return ClaseMaterial.Tarrajeo;
            if (clase.Contains("ceram")) return ClaseMaterial.Ceramico;
            if (clase.Contains("wood") || clase.Contains("madera")) return ClaseMaterial.Madera;
            if (clase.Contains("stone") || clase.Contains("piedra")) return ClaseMaterial.Piedra;
            if (clase.Contains("metal") || clase.Contains("steel") || clase.Contains("acero")) return ClaseMaterial.Metal;
            if (clase.Contains("glass") || clase.Contains("vidrio")) return ClaseMaterial.Vidrio;
            if (clase.Contains("insul") || clase.Contains("aisla")) return ClaseMaterial.Aislante;
            return ClaseMaterial.Otro;
        }

        /// <summary>
        /// Returns the class of the first rule, in table order, that has any key contained in the
        /// text. The order of keys inside a rule never changes the result, only the order of the
        /// rules does.
        /// </summary>
        private static ClaseMaterial PorTexto(string texto)
        {
            if (texto.Length == 0) return ClaseMaterial.Otro;
            foreach (var (clase, claves) in Reglas)
                foreach (var clave in claves)
                    if (texto.Contains(clave)) return clase;
            return ClaseMaterial.Otro;
        }

        /// <summary>
        /// Minúsculas, sin espacios en los extremos y sin acentos, para comparar nombres escritos
        /// de distintas maneras.
        /// </summary>
        public static string Normalizar(string texto)
        {
            // Null, empty or whitespace-only text becomes an empty string, which PorTexto and
            // PorClaseRevit both read as Otro.
            if (string.IsNullOrWhiteSpace(texto)) return "";
            // FormD splits each accented letter into a base letter plus a combining mark, so once
            // the marks are dropped below, "Albañilería" becomes "albanileria" and matches its
            // key.
            var bruto = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(bruto.Length);
            foreach (var c in bruto)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                        != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            // FormC recomposes whatever sequences remain, so the Contains checks see precomposed
            // characters.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
