/*
 * Keeps a per-discipline element count for one model level and decides which levels deserve a
 * view. ConteoNivel is filled by repeated Sumar calls and read through De or Total.
 * NivelesConContenido uses those counts to keep the levels that hold anything, or the levels with
 * at least one element of a given discipline, sorted by elevation.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.ViewTemplates
{
    /// <summary>
    /// Cuántos elementos de cada disciplina hay sobre un nivel del modelo.
    /// </summary>
    public sealed class ConteoNivel
    {
        public long NivelId { get; set; }

        public string Nombre { get; set; } = "";

        public double Elevacion { get; set; }

        public int Arquitectura { get; set; }

        public int Estructura { get; set; }

        public int Mecanica { get; set; }

        public int Electricas { get; set; }

        public int Sanitarias { get; set; }

        /// <summary>Todos los elementos del nivel, de cualquier disciplina.</summary>
        public int Total => Arquitectura + Estructura + Mecanica + Electricas + Sanitarias;

        /// <summary>
        /// Adds to the matching counter only. A discipline outside these five adds nothing, and a
        /// negative cantidad lowers the count.
        /// </summary>
        public void Sumar(TemplateDiscipline disciplina, int cantidad)
        {
            switch (disciplina)
            {
                case TemplateDiscipline.Architecture:
                    Arquitectura += cantidad;
                    break;
                case TemplateDiscipline.Structure:
                    Estructura += cantidad;
                    break;
                case TemplateDiscipline.Mechanical:
                    Mecanica += cantidad;
                    break;
                case TemplateDiscipline.Electrical:
                    Electricas += cantidad;
                    break;
                case TemplateDiscipline.Plumbing:
                    Sanitarias += cantidad;
                    break;
            }
        }

        /// <summary>Los elementos de una disciplina; el total si la disciplina no tiene recuento propio.</summary>
        public int De(TemplateDiscipline disciplina)
        {
            // Disciplines without their own counter fall back to Total. For example, with
            // Arquitectura 3 and Estructura 2, any other discipline reads 5.
            switch (disciplina)
            {
                case TemplateDiscipline.Architecture:
                    return Arquitectura;
                case TemplateDiscipline.Structure:
                    return Estructura;
                case TemplateDiscipline.Mechanical:
                    return Mecanica;
                case TemplateDiscipline.Electrical:
                    return Electricas;
                case TemplateDiscipline.Plumbing:
                    return Sanitarias;
                default:
                    return Total;
            }
        }

        public override string ToString() => string.Format("{0} ({1} elem.)", Nombre, Total);
    }

    /// <summary>
    /// Qué niveles tienen contenido y merecen una vista por disciplina.
    /// </summary>
    public static class NivelesConContenido
    {
        public const int MinimoElementosDisciplina = 1;

        public static bool EstaActivo(ConteoNivel nivel) => nivel != null && nivel.Total > 0;

        /// <summary>Los niveles con algún elemento; si ninguno tiene, todos.</summary>
        public static IReadOnlyList<ConteoNivel> Activos(IEnumerable<ConteoNivel> niveles)
        {
            List<ConteoNivel> todos = (niveles ?? Enumerable.Empty<ConteoNivel>()).ToList();
            List<ConteoNivel> activos = todos.Where(EstaActivo).ToList();
            // If no level holds anything, the full input is returned rather than an empty list, so
            // callers still get every level to work with.
            return activos.Count > 0 ? activos : todos;
        }

        public static bool MereceVista(ConteoNivel nivel, TemplateDiscipline disciplina)
        {
            if (nivel == null) return false;
            // Because De falls back to Total, a discipline without its own counter deserves a view
            // whenever the level holds any element at all.
            return nivel.De(disciplina) >= MinimoElementosDisciplina;
        }

        /// <summary>Los niveles que merecen vista de la disciplina, de abajo arriba.</summary>
        public static IReadOnlyList<ConteoNivel> ParaDisciplina(IEnumerable<ConteoNivel> niveles, TemplateDiscipline disciplina)
        {
            // Null levels are dropped by MereceVista. OrderBy is stable, so levels at the same
            // elevation keep their input order.
            return (niveles ?? Enumerable.Empty<ConteoNivel>())
                .Where(n => MereceVista(n, disciplina))
                .OrderBy(n => n.Elevacion)
                .ToList();
        }
    }
}
