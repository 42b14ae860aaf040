/*
 * Holds the levels, floors and slabs read from the model, plus signal data keyed by level id, and
 * answers lookups over them by linear search. The lists and the dictionary start empty and are
 * filled by callers. Every lookup returns null when nothing matches.
 */
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.ViewTemplates;

namespace App.BrickEdges
{
    /// <summary>
    /// Catalogo de los niveles recuperados del modelo: niveles, pisos, losas y las
    /// senales registradas por nivel.
    /// </summary>
    public sealed class LevelCatalog
    {
        public List<NivelDato> Niveles { get; } = new List<NivelDato>();

        public List<Piso> Pisos { get; } = new List<Piso>();

        public List<NivelDato> Losas { get; } = new List<NivelDato>();

        internal Dictionary<long, SenalesDeNivel> Senales { get; } = new Dictionary<long, SenalesDeNivel>();

        /// <summary>Piso que contiene el nivel indicado; null si ninguno lo contiene.</summary>
        public Piso FindFloorByLevelId(long nivelId)
        {
            // If several floors contain the level, the first in list order wins.
            return Pisos.FirstOrDefault(p => p.Contiene(nivelId));
        }

        /// <summary>Datos del nivel con ese id; null si no existe.</summary>
        public NivelDato FindLevelDataById(long nivelId)
        {
            return Niveles.FirstOrDefault(n => n.Id == nivelId);
        }

        /// <summary>
        /// Base del primer piso que queda mas de 0.3 por encima de la elevacion dada;
        /// null si no hay ninguno.
        /// </summary>
        public double? FindFloorBaseAbove(double elevacion)
        {
            // Floors with Tipo 0 are skipped, and the base must be strictly above elevation + 0.3
            // in the same units; for example, at elevation 3.0 a floor with base 3.2 is passed
            // over and one at 3.5 is chosen.
            var piso = Pisos
                .Where(p => p.Tipo != 0 && p.Base > elevacion + 0.3)
                .OrderBy(p => p.Base)
                .FirstOrDefault();
            return piso?.Base;
        }
    }
}
