/*
 * The entry point SelreTix reaches by reflection (Electrical.Catalog.FacadeBridge) to work with
 * this suite's quantities. AbrirCuantificacion opens the Cuantificación window the way its ribbon
 * button does; a failure is thrown, so the caller gets its text as the warning. ComprobarFrontera
 * stamps a discipline's elements with their budget item (SelladoMetrado.SellarPartidas), after
 * binding the TELVIVIO_* parameters as Cuantificación does before its schedules.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Services.Cuantificacion
{
    public static class MetradoMepFacade
    {
        /// <summary>Las disciplinas de SelreTix (FacadeBridge) y su escáner de Cuantificación.</summary>
        private static readonly Dictionary<string, DisciplinaType> Disciplinas = new Dictionary<string, DisciplinaType>
        {
            ["ELECTRICO"] = DisciplinaType.Electricas,
            ["SANITARIO"] = DisciplinaType.Sanitarias,
            ["CONTRAINCENDIOS"] = DisciplinaType.ContraIncendio,
        };

        /// <summary>Abre Cuantificación; lanza con el motivo si no se pudo abrir.</summary>
        public static void AbrirCuantificacion(UIApplication app)
        {
            Result r = Commands.Cuantificacion.Command.OpenFromUiApp(app, out string error);
            if (r == Result.Failed) throw new InvalidOperationException(error);
        }

        /// <summary>
        /// Sella la partida en los elementos de la disciplina: { elementos con partida, partidas,
        /// sellados ahora, 0 }; { -1, 0, 0, 0 } sin documento o con una disciplina desconocida.
        /// </summary>
        public static int[] ComprobarFrontera(UIApplication app, string disciplina)
        {
            var doc = app?.ActiveUIDocument?.Document;
            if (doc == null || disciplina == null || !Disciplinas.TryGetValue(disciplina, out var tipo))
                return new[] { -1, 0, 0, 0 };
            using (var log = new FileLogService())
            {
                var parametros = new RevitParameterManager(doc, app, log);
                var definiciones = ParameterDefinitions.GetTodos();
                if (parametros.FaltanVinculos(definiciones)) parametros.CrearParametros(definiciones);
                var categorias = new ScannerFactory(doc, log).Create(tipo).Escanear();
                var r = SelladoMetrado.SellarPartidas(doc, categorias, log);
                return new[] { r.Reconocidos, r.PorOrigen.Count, r.Escritos, 0 };
            }
        }
    }
}
