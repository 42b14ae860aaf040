/*
 * The command catalogue of the chat vocabulary: every command key with its visible name, the
 * checks and names callers ask for, and the last lookup of Resolver, which matches a phrase
 * against the visible names themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Chat
{
    public static partial class VocabularioMotor
    {
        /// <summary>Clave de comando -> nombre visible, una copia para quien la pida.</summary>
        public static Dictionary<string, string> Catalogo() => new Dictionary<string, string>(Nombres, StringComparer.OrdinalIgnoreCase);

        /// <summary>The same catalogue, for the mobile bridge's command list.</summary>
        public static Dictionary<string, string> CatalogoJson() => Catalogo();

        public static bool Conoce(string codigo) => !string.IsNullOrWhiteSpace(codigo) && Nombres.ContainsKey(codigo);

        public static string Nombrar(string codigo) =>
            codigo != null && Nombres.TryGetValue(codigo, out string nombre) ? nombre : codigo;

        /// <summary>The catalogue as the AI's prompt lists it: one visible name a line, in key order.</summary>
        public static string DescribirParaIA() =>
            string.Join("\n", Nombres.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => "- " + p.Value));

        /// <summary>A phrase that is a command's visible name, or its key, in any case or accents.</summary>
        private static string ResolverEnRegistro(string texto)
        {
            string normal = Normalizar(texto);
            if (normal.Length == 0) return null;
            return Nombres.FirstOrDefault(p => Normalizar(p.Value) == normal || Normalizar(p.Key.Replace('_', ' ')) == normal).Key;
        }
    }
}
