/*
 * Immutable description of a discipline that owns part of the levels: its id, main acronym,
 * accepted aliases, view-type code, default views and whether its levels hang below the finished
 * floor. The constructor folds the acronym and aliases into one list without blanks or
 * case-insensitive duplicates. An empty acronym marks the general discipline, which gets no name
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.NivelesRejillas
{
    /// <summary>
    /// Disciplina dueña de una parte de los niveles. Cuelga de la sigla
    /// del tipo de vista.
    ///
    /// El desfase se da POR DEFECTO y el usuario lo corrige en la celda:
    /// BajoPisoTerminado guía el valor inicial, nada más.
    /// </summary>
    public sealed class Disciplina
    {
        public Disciplina(string id, string sigla, bool bajoPisoTerminado, int codigoVista,
                          IEnumerable<string> alias, params VistaNivel[] vistas)
        {
            Id = id;
            // A null acronym becomes empty, which makes the discipline general.
            Sigla = sigla ?? "";
            BajoPisoTerminado = bajoPisoTerminado;
            CodigoVista = codigoVista;
            VistasPorDefecto = vistas;
            // The main acronym comes first, blanks are dropped and duplicates are removed ignoring
            // case. For example, "AR" with aliases "ar", "ARQ" and "" gives ["AR", "ARQ"].
            Siglas = new[] { Sigla }.Concat(alias)
                          .Where(s => !string.IsNullOrWhiteSpace(s))
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .ToList();
        }

        public string Id { get; }
        public string Sigla { get; }

        /// <summary>
        /// Siglas con las que se reconoce la disciplina: la propia y sus alias.
        /// </summary>
        public IReadOnlyList<string> Siglas { get; }

        public bool BajoPisoTerminado { get; }

        /// <summary>
        /// Código del tipo de vista asociado a la disciplina.
        /// </summary>
        public int CodigoVista { get; }

        public IReadOnlyList<VistaNivel> VistasPorDefecto { get; }

        public bool EsGeneral => Sigla.Length == 0;

        /// <summary>"AR - " — la disciplina general no lleva prefijo.</summary>
        public string PrefijoNuevo => EsGeneral ? "" : Sigla + " - ";

        /// <summary>Desfase por defecto: lo instalado cuelga del terminado.</summary>
        public double Desfase(double pisoTerminado) => BajoPisoTerminado ? -pisoTerminado : 0;
    }
}
