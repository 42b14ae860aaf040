/*
 * External event handler that ViewTemplateManager.EnsureHandlers registers for creating view
 * templates. ViewTemplateManagerWindow sets the fields before raising the event; Execute runs
 * DocumentCache/ViewTemplateService on Revit's thread: the templates first, then either the active
 * view (VistaDestino), or new views on the chosen level or on every level, and optionally the
 * existing views. Progress, the summary and errors go back through the callbacks.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DocumentCache;
using MelmeBex.Models.ViewTemplates;

namespace MelmeBex.Commands.ViewTemplates
{
    public class TemplateCreationHandler : IExternalEventHandler
    {
        public List<ViewTemplateConfiguration> TemplatesToCreate { get; set; } = new List<ViewTemplateConfiguration>();
        public bool CreateViewsForAllLevels { get; set; }
        public bool OverwriteExisting { get; set; }
        public bool AplicarAExistentes { get; set; }
        public ElementId VistaDestino { get; set; }
        public Level SelectedLevel { get; set; }
        public Action<int, int, string> OnProgress { get; set; }
        public Action<ResumenPlantillas> OnCompleted { get; set; }
        public Action<string> OnError { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                ViewTemplateService service = new ViewTemplateService(app);
                List<TemplateOperationResult> resultados = new List<TemplateOperationResult>();
                List<ViewTemplateConfiguration> plantillas = TemplatesToCreate ?? new List<ViewTemplateConfiguration>();

                for (int i = 0; i < plantillas.Count; i++)
                {
                    ViewTemplateConfiguration config = plantillas[i];
                    OnProgress?.Invoke(i, plantillas.Count, config.Name);
                    resultados.Add(service.ApplyViewTemplate(config, OverwriteExisting));
                    if (VistaDestino != null) continue;
                    if (CreateViewsForAllLevels) resultados.AddRange(service.ApplyToAllLevels(config));
                    else resultados.Add(service.CreateViewOnLevel(config, SelectedLevel));
                }
                OnProgress?.Invoke(plantillas.Count, plantillas.Count, string.Empty);

                if (VistaDestino != null) resultados.Add(service.ApplyTemplateBatch(plantillas, VistaDestino));
                else if (AplicarAExistentes) resultados.Add(service.ApplyTemplateBatch(plantillas));

                OnCompleted?.Invoke(new ResumenPlantillas(resultados, service.Warnings));
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex.Message);
            }
        }

        public string GetName() => nameof(TemplateCreationHandler);
    }
}
