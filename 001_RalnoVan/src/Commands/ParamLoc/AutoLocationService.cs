/*
 * The location panel's automatic mode: while on, an updater writes the level and grid of every
 * element of the markable categories that is added or moved, in the same change. Reparar brings
 * the written locations of the whole model back in line with what is detected (elements whose
 * written level or grid differs from the detected one).
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.Commands.ParamLoc
{
    public static class AutoLocationService
    {
        private static readonly Guid UpdaterGuid = new Guid("6f1c2a9e-3b7d-4c85-9e41-2d0a8b5c7f13");
        private static ActualizadorUbicacion? _actualizador;

        /// <summary>Modo automático activo en esta sesión.</summary>
        public static bool Activa { get; private set; }

        public static void Fijar(bool activa, Autodesk.Revit.ApplicationServices.Application app)
        {
            if (activa && _actualizador == null)
            {
                _actualizador = new ActualizadorUbicacion(new UpdaterId(app.ActiveAddInId, UpdaterGuid));
                UpdaterRegistry.RegisterUpdater(_actualizador, true);
                var filtro = new ElementMulticategoryFilter(ParamLocService.CategoriasMarcables.ToList());
                UpdaterRegistry.AddTrigger(_actualizador.GetUpdaterId(), filtro, Element.GetChangeTypeElementAddition());
                UpdaterRegistry.AddTrigger(_actualizador.GetUpdaterId(), filtro, Element.GetChangeTypeGeometry());
            }
            else if (!activa && _actualizador != null)
            {
                UpdaterRegistry.UnregisterUpdater(_actualizador.GetUpdaterId());
                _actualizador = null;
            }
            Activa = activa;
        }

        /// <summary>Reescribe la ubicación de los elementos cuyo nivel o eje escritos ya no son los detectados.</summary>
        public static void Reparar(Document doc)
        {
            var lector = new LiveLocationReader(doc);
            var desfasados = ParamLocService.ElementosMarcables(doc, null)
                .Select(doc.GetElement).Where(e => e != null)
                .Where(e => lector.LeerFicha(e!.Id) is FichaElemento f && (f.NivelDifiere || f.EjeDifiere))
                .ToList();
            if (desfasados.Count == 0) return;
            var res = new ParamLocResultado { Elementos = desfasados.Count };
            using (var t = new Transaction(doc, Lang.Get("ParamLoc_Title")))
            {
                t.Start();
                foreach (var el in desfasados) ParamLocService.Escribir(lector, el!, res, null, true);
                t.Commit();
            }
            Log.Info($"CJ_PARAMLOC: reparados {res.Escritos} de {res.Elementos}");
        }

        private sealed class ActualizadorUbicacion : IUpdater
        {
            private readonly UpdaterId _id;
            public ActualizadorUbicacion(UpdaterId id) => _id = id;

            public void Execute(UpdaterData data)
            {
                Document doc = data.GetDocument();
                var lector = new LiveLocationReader(doc);
                var res = new ParamLocResultado();
                foreach (ElementId id in data.GetAddedElementIds().Concat(data.GetModifiedElementIds()))
                    if (doc.GetElement(id) is Element el) ParamLocService.Escribir(lector, el, res, null, true);
            }

            public UpdaterId GetUpdaterId() => _id;
            public ChangePriority GetChangePriority() => ChangePriority.Annotations;
            public string GetUpdaterName() => "RalnoVan.ParamLoc";
            public string GetAdditionalInformation() => "CJ_PARAMLOC";
        }
    }
}
