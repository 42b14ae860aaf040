/*
 * Summary of one run of TemplateCreationHandler: the result messages, warnings and errors of every
 * operation in order, and whether any of them failed.
 */
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.ViewTemplates;

namespace MelmeBex.Commands.ViewTemplates
{
    public sealed class ResumenPlantillas
    {
        public ResumenPlantillas(IEnumerable<TemplateOperationResult> resultados, IEnumerable<string> avisos)
        {
            Resultados = resultados.ToList();
            ConErrores = Resultados.Any(r => !r.Success || r.Errors.Count > 0);
            var lineas = new List<string>();
            foreach (TemplateOperationResult r in Resultados)
            {
                if (!string.IsNullOrEmpty(r.Message)) lineas.Add(r.Message);
                lineas.AddRange(r.Errors);
                lineas.AddRange(r.Warnings);
            }
            lineas.AddRange(avisos ?? Enumerable.Empty<string>());
            Texto = string.Join("\n", lineas.Distinct());
        }

        public IReadOnlyList<TemplateOperationResult> Resultados { get; }

        public bool ConErrores { get; }

        public string Texto { get; }
    }
}
