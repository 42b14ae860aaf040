/*
 * Loads the project schedule from a path and rebuilds the Navisworks TimeLiner task list entirely
 * through reflection, so nothing breaks when the TimeLiner assembly is absent. Importar locates
 * the TimeLiner assembly and gets the document's TimeLiner through GetTimeliner. It keeps every
 * existing task whose SynchronizationId lacks the CJ4D: prefix, builds one new task per schedule
 * entry with its model items, and writes kept and new tasks back together. Valor and Poner read
 * and set public instance properties and swallow any exception, so a missing or failing property
 * is simply left null or unset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Evvilin.Bridge;

namespace LanviRen.TELVIVIO
{
    /// <summary>
    /// TimeLiner por API: las tareas-puente del cronograma
    /// del proyecto se vuelven tareas del TimeLiner de Navis con sus
    /// elementos asociados, para simular el avance en 4D sobre el modelo.
    ///
    /// El TimeLiner es un extra de Navis (Autodesk.Navisworks.Timeliner).
    /// Todo se resuelve por reflexión para que, si no está, el complemento
    /// siga funcionando sin él.
    /// </summary>
    internal static class NavisTimeliner
    {
        /// <summary>
        /// Creadas counts every task built, with or without linked items; SinElementos counts tasks
        /// that listed elements of which none resolved; Error is empty only on success.
        /// </summary>
        public static (int Creadas, int SinElementos, string Error) Importar(
            Document doc, string ruta)
        {
            var tareas = Cronograma4D.Cargar(ruta);
            if (tareas == null)
                return (0, 0, "no se pudo leer el cronograma");

            // Already loaded assemblies are searched first; Assembly.Load is tried only when none
            // matches, and a failed load leaves asm null.
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name ==
                                     "Autodesk.Navisworks.Timeliner");
            if (asm == null)
            {
                try { asm = Assembly.Load("Autodesk.Navisworks.Timeliner"); }
                catch { /* no está instalado */ }
            }
            Type extType = asm?.GetType(
                "Autodesk.Navisworks.Api.Timeliner.TimelinerDocumentExtensions");
            Type taskType = asm?.GetType(
                "Autodesk.Navisworks.Api.Timeliner.TimelinerTask");
            MethodInfo getter = extType?.GetMethod(
                "GetTimeliner", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(Document) }, null);
            // Because of the null-conditional chain, a missing assembly, type or method all end up
            // here.
            if (getter == null || taskType == null)
                return (0, 0, "este Navisworks no tiene TimeLiner");

            object timeliner = getter.Invoke(null, new object[] { doc });
            if (timeliner == null)
                return (0, 0, "TimeLiner no disponible");

            // Cronograma importado antes: se reemplaza; las tareas
            // ajenas se conservan intactas.
            var conservar = new List<object>();
            foreach (object t in Enumerar(Valor(timeliner, "Tasks")))
            {
                // A task with no id is treated as empty and therefore kept; for example
                // "CJ4D:A-12" is dropped while "A-12" or "cj4d:A-12" (ordinal, case-sensitive) is
                // kept.
                string id = Valor(t, "SynchronizationId") as string ?? string.Empty;
                if (!id.StartsWith("CJ4D:", StringComparison.Ordinal))
                    conservar.Add(t);
            }

            int sinElem = 0;
            var nuevas = new List<object>();
            foreach (Tarea4D t in tareas)
            {
                object task = Activator.CreateInstance(taskType);
                // A blank or whitespace name falls back to the task code.
                Poner(task, "DisplayName",
                      string.IsNullOrWhiteSpace(t.Nombre) ? t.Codigo : t.Nombre);
                Poner(task, "DisplayId", t.Codigo);
                Poner(task, "SynchronizationId", "CJ4D:" + t.Codigo);
                Poner(task, "PlannedStartDate", t.Inicio);
                Poner(task, "PlannedEndDate", t.Fin);
                // A blank type falls back to "Construct".
                Poner(task, "SimulationTaskTypeName",
                      string.IsNullOrWhiteSpace(t.Tipo) ? "Construct" : t.Tipo);
                // Cost is stored as text only when positive, formatted with N2 in the current
                // culture, e.g. 1234.5 becomes "1,234.50" under en-US.
                if (t.CostoTotal > 0)
                    Poner(task, "User1", t.CostoTotal.ToString("N2"));

                var items = NavisPuente.ItemsDe(doc, t.Elementos);
                if (items.Count > 0)
                {
                    // Se pide CopyFrom con el tipo exacto ModelItemCollection
                    // para que la sobrecarga elegida sea la correcta.
                    object items4D = Valor(task, "Selection");
                    items4D?.GetType()
                        .GetMethod("CopyFrom",
                                   new[] { typeof(ModelItemCollection) })
                        ?.Invoke(items4D, new object[] { items });
                }
                else if (t.Elementos.Count > 0)
                {
                    sinElem++;
                }
                nuevas.Add(task);
            }

            // Se crean con TasksCopyFrom (coincidencia ESTRICTA del
            // parámetro). Crear con TaskAddCopy reemplaza el nodo padre
            // elegido al abrir el TimeLiner — encontrado en pruebas —, por
            // eso las existentes se pasan intactas en el copy-from.
            var todas = conservar.Concat(nuevas).ToList();
            // Takes the first public TasksCopyFrom with exactly one generic-typed parameter.
            MethodInfo copyFrom = timeliner.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == "TasksCopyFrom"
                                     && m.GetParameters().Length == 1
                                     && m.GetParameters()[0].ParameterType
                                         .IsGenericType);
            if (copyFrom != null)
            {
                // The list is built as List of the reflected task type so the argument matches
                // that generic parameter exactly.
                IList lista = (IList)Activator.CreateInstance(
                    typeof(List<>).MakeGenericType(taskType));
                foreach (object x in todas) lista.Add(x);
                copyFrom.Invoke(timeliner, new object[] { lista });
            }
            else
            {
                // This path adds only the new tasks, one call per task, and leaves the existing
                // task list as it was.
                MethodInfo add = timeliner.GetType()
                    .GetMethod("TaskAddCopy", new[] { taskType });
                if (add == null)
                    return (0, sinElem, "la API de TimeLiner no permite agregar tareas");
                foreach (object x in nuevas) add.Invoke(timeliner, new object[] { x });
            }
            return (nuevas.Count, sinElem, string.Empty);
        }

        private static object Valor(object obj, string prop)
        {
            try
            {
                var pi = obj.GetType().GetProperty(prop,
                    BindingFlags.Public | BindingFlags.Instance);
                return pi?.GetValue(obj, null);
            }
            catch { return null; }
        }

        private static void Poner(object obj, string prop, object valor)
        {
            try
            {
                var pi = obj.GetType().GetProperty(prop,
                    BindingFlags.Public | BindingFlags.Instance);
                pi?.SetValue(obj, valor, null);
            }
            catch { }
        }

        /// <summary>
        /// A null or non-enumerable value yields nothing, and null entries are skipped, so callers
        /// never see null items.
        /// </summary>
        private static IEnumerable<object> Enumerar(object coleccion)
        {
            if (!(coleccion is IEnumerable en)) yield break;
            foreach (object x in en)
                if (x != null) yield return x;
        }
    }
}
