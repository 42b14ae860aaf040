/*
 * External event handler that ViewTemplateManager.EnsureHandlers registers for analysing and
 * creating a view set. The window sets Crear, Plan, Opciones and the callbacks before raising the
 * event: with Crear false it analyses the active document into a plan (PlanBuilder), with Crear
 * true it creates the chosen templates and views of Plan (ViewTemplateBuilder). A failure reaches
 * OnError with its message.
 */
using System;
using Autodesk.Revit.UI;
using App.BrickEdges;
using MelmeBex.Models.ViewTemplates;

namespace MelmeBex.Commands.ViewTemplates
{
    public class JuegoDeVistasHandler : IExternalEventHandler
    {
        public bool Crear { get; set; }
        public PlanDelJuego Plan { get; set; }
        public TemplateOptions Opciones { get; set; } = new TemplateOptions();
        public Action<int, int, string> OnProgress { get; set; }
        public Action<PlanDelJuego> OnAnalizado { get; set; }
        public Action<TemplateRunStats> OnCreado { get; set; }
        public Action<string> OnError { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                var doc = app.ActiveUIDocument.Document;
                if (Crear && Plan != null)
                    OnCreado?.Invoke(ViewTemplateBuilder.SyncViewTemplates(doc, Plan, Opciones ?? new TemplateOptions(), OnProgress));
                else
                    OnAnalizado?.Invoke(PlanBuilder.BuildSheetPlan(doc));
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex.Message);
            }
        }

        public string GetName() => nameof(JuegoDeVistasHandler);
    }
}
