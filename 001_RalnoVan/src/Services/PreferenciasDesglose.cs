/*
 * The breakdown ("desglose") preference of the budget-item mapping: when on, a group whose item is
 * the concrete line of a budget chapter also gets that chapter's formwork and steel lines (the
 * sibling items under the same parent code whose description names formwork or steel), each
 * measured with the group's own formwork area and steel weight. When off, or when the group has no
 * item, both are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Models;

namespace RalnoVan.Services
{
    public static class PreferenciasDesglose
    {
        /// <summary>Desglose activo en esta sesión.</summary>
        public static bool DesgloseActivo { get; set; }

        /// <summary>Asigna o quita las partidas de encofrado y acero del grupo según la preferencia.</summary>
        public static void Reevaluar(GrupoMetrado grupo, IReadOnlyList<Partida> partidas)
        {
            Partida? principal = grupo.Partida;
            if (!DesgloseActivo || principal == null)
            {
                grupo.PartidaEncofrado = null!;
                grupo.PartidaAcero = null!;
                return;
            }
            string padre = Padre(principal.Codigo);
            var hermanas = partidas.Where(p => !ReferenceEquals(p, principal)
                && string.Equals(p.Base, principal.Base, StringComparison.OrdinalIgnoreCase)
                && padre.Length > 0 && Padre(p.Codigo) == padre).ToList();
            grupo.PartidaEncofrado = hermanas.FirstOrDefault(p => Nombra(p, "ENCOFRADO"))!;
            grupo.PartidaAcero = hermanas.FirstOrDefault(p => Nombra(p, "ACERO"))!;
        }

        /// <summary>Código del capítulo: "05.01.02" da "05.01"; un código sin punto no tiene.</summary>
        private static string Padre(string codigo)
        {
            int i = (codigo ?? "").TrimEnd('.').LastIndexOf('.');
            return i > 0 ? codigo!.Substring(0, i) : string.Empty;
        }

        private static bool Nombra(Partida p, string palabra)
            => p.Descripcion.IndexOf(palabra, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
