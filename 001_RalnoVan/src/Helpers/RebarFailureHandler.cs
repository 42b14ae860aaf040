/*
 * Handles failures raised on commit. Warnings are deleted, and each error's text is recorded once
 * in Errors. When every element an error names is reinforcement, those elements are deleted and
 * their count is passed to ArmaduraSegura.Descartar. Other errors get their current resolution
 * when one exists and is not a deletion; otherwise they are only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    internal sealed class RebarFailureHandler : IFailuresPreprocessor
    {
        /// <summary>
        /// Only elements in these categories may be deleted to clear an error.
        /// </summary>
        private static readonly long[] CategoriasDeArmadura =
        {
            (long)BuiltInCategory.OST_Rebar,
            (long)BuiltInCategory.OST_AreaRein,
            (long)BuiltInCategory.OST_FabricReinforcement,
            (long)BuiltInCategory.OST_FabricReinforcementWire,
            (long)BuiltInCategory.OST_FabricAreas
        };

        public List<string> Errors { get; } = [];

        public RebarFailureHandler() => ArmaduraSegura.Reiniciar();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accesor)
        {
            bool rehacer = false;
            // A failure that throws while being handled is logged and left as it is, and the loop
            // moves on to the next one.
            foreach (FailureMessageAccessor falla in accesor.GetFailureMessages())
            {
                try
                {
                    if (falla.GetSeverity() == FailureSeverity.Warning)
                    {
                        accesor.DeleteWarning(falla);
                        rehacer = true;
                        continue;
                    }

                    string descripcion = falla.GetDescriptionText() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(descripcion) && !Errors.Contains(descripcion))
                    {
                        Errors.Add(descripcion);
                    }

                    var culpables = Armaduras(accesor, falla);
                    if (culpables.Count > 0)
                    {
                        accesor.DeleteElements(culpables);
                        ArmaduraSegura.Descartar(culpables.Count);
                        Log.Warn($"RebarFailureHandler: {culpables.Count} armadura(s) descartada(s) - {descripcion}");
                        rehacer = true;
                        continue;
                    }

                    // A resolution of the DeleteElements kind is never applied here, so only the
                    // branch above deletes elements, and only reinforcement.
                    if (falla.HasResolutions() && falla.GetCurrentResolutionType() != FailureResolutionType.DeleteElements)
                    {
                        accesor.ResolveFailure(falla);
                        rehacer = true;
                        continue;
                    }

                    Log.Warn("RebarFailureHandler: error sin resolver - " + descripcion);
                }
                catch (Exception ex)
                {
                    Log.Debug($"RebarFailureHandler.PreprocessFailures: {ex.GetType().Name}: {ex.Message}");
                }
            }

            // ProceedWithCommit after any change makes Revit run failure processing again on what
            // remains. Continue hands untouched failures back to Revit's normal handling.
            return rehacer ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }

        /// <summary>
        /// Returns the failing ids only when every one of them is a reinforcement element. A single
        /// other element, an id with no element or category, or any exception yields an empty list,
        /// and so does an error naming no elements, so no deletion happens then.
        /// </summary>
        private static List<ElementId> Armaduras(FailuresAccessor accesor, FailureMessageAccessor falla)
        {
            var salida = new List<ElementId>();
            Document doc;
            try
            {
                doc = accesor.GetDocument();
            }
            catch (Exception)
            {
                return salida;
            }

            System.Collections.Generic.ICollection<ElementId>? culpables;
            try
            {
                culpables = falla.GetFailingElementIds();
            }
            catch (Exception)
            {
                return salida;
            }

            if (culpables == null)
            {
                return salida;
            }

            foreach (ElementId id in culpables)
            {
                long categoria;
                try
                {
                    Element? elemento = doc.GetElement(id);
                    categoria = elemento?.Category?.Id.Value ?? 0;
                }
                catch (Exception)
                {
                    return new List<ElementId>();
                }

                if (!CategoriasDeArmadura.Contains(categoria))
                {
                    return new List<ElementId>();
                }

                salida.Add(id);
            }

            return salida;
        }
    }
}
