/*
 * Computes a working-day schedule for every non-summary activity and writes the dates, total float
 * and critical flag back onto the activities. It first sorts the activities by their dependencies.
 * A forward pass then sets early start and finish, and a backward pass sets the late dates.
 * Summary activities then take the span of their direct children, and the project end is only ever
 * moved later. All date steps go through the calendar helpers, so finishes are inclusive: a 3-day
 * activity starting Monday ends Wednesday on a Monday–Friday calendar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Planning4D;

namespace Excavation
{
    public static partial class ProjectScheduler
    {
        /// <summary>
        /// CM-01..CM-04: recalcula el computo hacia adelante de todas las actividades usando
        /// la red de dependencias, respetando el calendario laboral. Actualiza ES/EF/LS/LF,
        /// holgura total e IsCriticalPath.
        ///
        /// Algoritmo: recorrido topologico (Kahn) para el ordenamiento + DP sobre el orden
        /// topologico inverso para los tiempos tardios.
        /// </summary>
        public static ScheduleResult Schedule(Project4D project)
        {
            var result = new ScheduleResult();
            var calendar = project.Calendar;

            // Solo actividades con fechas reales entran en el CPM (excluye resumenes: sus fechas
            // se derivan despues, ver abajo).
            var actividades = project.Activities
                .Where(a => a.Type != ActivityType.Summary)
                .ToList();
            // With no non-summary activities the method returns an empty result, and it leaves
            // summaries and ProjectEnd unchanged.
            if (actividades.Count == 0) return result;

            // ToDictionary throws if two non-summary activities share an Id. Below, predecessors
            // whose Id is not in this set, such as summaries or unknown Ids, are ignored.
            var porId = actividades.ToDictionary(a => a.Id);

            // ============================================================
            // CM-01 / CM-02 / CM-03 — Forward pass: ES y EF por actividad en orden topologico.
            // ============================================================
            // Grado de entrada (in-degree) de cada actividad, contando solo predecesoras
            // presentes en el set.
            var gradoEntrada = actividades.ToDictionary(a => a.Id,
                a => a.Predecessors.Count(p => porId.ContainsKey(p.PredecessorId)));

            // Kahn's algorithm starts from activities with zero in-degree. A predecessor listed
            // twice counts twice in gradoEntrada and also yields two successor entries, so the
            // count still reaches zero.
            var cola = new Queue<Activity4D>(actividades.Where(a => gradoEntrada[a.Id] == 0));
            var orden = new List<Activity4D>();

            // Sucesoras de cada actividad (una entrada por dependencia).
            var sucesorasPorId = actividades.ToDictionary(a => a.Id, a => new List<Activity4D>());
            foreach (var act in actividades)
            {
                foreach (var dep in act.Predecessors)
                {
                    if (sucesorasPorId.TryGetValue(dep.PredecessorId, out var sucesoras)) sucesoras.Add(act);
                }
            }

            while (cola.Count > 0)
            {
                var act = cola.Dequeue();
                orden.Add(act);
                foreach (var sucesora in sucesorasPorId[act.Id])
                {
                    if (--gradoEntrada[sucesora.Id] == 0) cola.Enqueue(sucesora);
                }
            }

            // Ciclo (datos corruptos): agregar al final las actividades nunca llegadas al topologico.
            foreach (var restante in actividades.Where(a => !orden.Contains(a)))
                orden.Add(restante);

            var esPorId = new Dictionary<int, DateTime>();
            var efPorId = new Dictionary<int, DateTime>();

            foreach (var act in orden)
            {
                // A duration below 1 is treated as one day, so EF is never before ES.
                int duracion = Math.Max(1, act.PlannedDurationDays);

                // Sin predecesoras validas, arranca en su PlannedStart actual si ya tiene uno
                // o, si no, en el inicio del proyecto (ajustado al primer dia laborable).
                DateTime esBase = !act.Predecessors.Any(p => porId.ContainsKey(p.PredecessorId))
                    ? NextWorkingDay(act.PlannedStart == default ? project.ProjectStart : act.PlannedStart, calendar)
                    : DateTime.MinValue;

                DateTime es = esBase;
                foreach (var dep in act.Predecessors)
                {
                    if (!esPorId.ContainsKey(dep.PredecessorId)) continue;
                    DateTime esPre = esPorId[dep.PredecessorId];
                    DateTime efPre = efPorId[dep.PredecessorId];
                    // Each type gives a candidate ES. FS starts the working day after the
                    // predecessor's finish plus lag: finish Monday with lag 0 starts Tuesday. SS
                    // starts lag days after the predecessor's start. FF subtracts duracion so that
                    // EF lands lag days after the predecessor's EF. SF does the same against the
                    // predecessor's ES. Unknown types fall back to FS.
                    DateTime candidatoEs = dep.Type switch
                    {
                        DependencyType.FS => AddWorkingDays(efPre, 1 + dep.LagDays, calendar),
                        DependencyType.SS => AddWorkingDays(esPre, dep.LagDays, calendar),
                        DependencyType.FF => AddWorkingDays(efPre, 1 + dep.LagDays - duracion, calendar),
                        DependencyType.SF => AddWorkingDays(esPre, 1 + dep.LagDays - duracion, calendar),
                        _ => AddWorkingDays(efPre, 1 + dep.LagDays, calendar)
                    };
                    // The latest candidate wins; because es starts at DateTime.MinValue, the first
                    // valid dependency always sets it.
                    if (candidatoEs > es) es = candidatoEs;
                }
                // Falls back to the project start if no candidate raised es above MinValue.
                if (es == DateTime.MinValue) es = NextWorkingDay(project.ProjectStart, calendar);

                esPorId[act.Id] = es;
                // EF is inclusive: it lies duracion - 1 working days after ES.
                efPorId[act.Id] = AddWorkingDays(es, duracion - 1, calendar);
            }

            // The latest early finish is both the project finish and the LF given to activities
            // without successors.
            DateTime finProyecto = efPorId.Values.Max();

            // ============================================================
            // CM-04 — Backward pass + holgura total + ruta critica
            // ============================================================
            var lsPorId = new Dictionary<int, DateTime>();
            var lfPorId = new Dictionary<int, DateTime>();

            // Recorrido topologico inverso garantiza que al llegar a una sucesora ya
            // tenemos su LS/LF calculado.
            foreach (var act in Enumerable.Reverse(orden))
            {
                int duracion = Math.Max(1, act.PlannedDurationDays);

                // An activity without successors gets LF = finProyecto, so any such activity that
                // finishes before the project end has float.
                DateTime lfBase = finProyecto;
                foreach (var sucesora in sucesorasPorId[act.Id])
                {
                    if (!lsPorId.ContainsKey(sucesora.Id)) continue;
                    // Only the first dependency on act found in the successor's list is used, even
                    // if the successor lists act more than once.
                    var depHacia = sucesora.Predecessors.First(p => p.PredecessorId == act.Id);
                    int sucDur = Math.Max(1, sucesora.PlannedDurationDays);
                    // Each case reverses its forward formula. FS ends the working day before the
                    // successor's LS minus lag. SS keeps LS equal to the successor's LS minus lag
                    // and adds duracion - 1 to get LF. FF aligns LF with the successor's LF minus
                    // lag. Each offset is summed into one signed count before stepping.
                    DateTime candidato = depHacia.Type switch
                    {
                        DependencyType.FS => AddWorkingDays(lsPorId[sucesora.Id], -(1 + depHacia.LagDays), calendar),
                        DependencyType.SS => AddWorkingDays(lsPorId[sucesora.Id], -depHacia.LagDays + (duracion - 1), calendar),
                        DependencyType.FF => AddWorkingDays(lfPorId[sucesora.Id], -depHacia.LagDays, calendar),
                        DependencyType.SF => AddWorkingDays(lfPorId[sucesora.Id], -depHacia.LagDays + (duracion - 1), calendar),
                        _ => AddWorkingDays(lsPorId[sucesora.Id], -(1 + depHacia.LagDays), calendar)
                    };
                    // The earliest candidate over all successors is the binding one.
                    if (candidato < lfBase) lfBase = candidato;
                }

                lfPorId[act.Id] = lfBase;
                lsPorId[act.Id] = AddWorkingDays(lfBase, -(duracion - 1), calendar);
            }

            // Aplicar a las entidades
            foreach (var act in orden)
            {
                // The dates are compared before they are overwritten below, and by day only, so
                // only a real change of day counts as rescheduled.
                bool cambio = act.PlannedStart.Date != esPorId[act.Id].Date || act.PlannedEnd.Date != efPorId[act.Id].Date;
                act.PlannedStart = esPorId[act.Id];
                act.PlannedEnd = efPorId[act.Id];
                // Total float is the number of working days from ES to LS: ES Monday and LS
                // Wednesday give 2. A negative value also marks the activity critical.
                int holgura = CountWorkingDays(esPorId[act.Id], lsPorId[act.Id], calendar);
                result.HolguraDias[act.Id] = holgura;
                act.IsCriticalPath = holgura <= 0;
                if (cambio) result.ActividadesReprogramadas++;
                if (act.IsCriticalPath) result.ActividadesCriticas++;
            }

            // ============================================================
            // Sincronizar RESUMENES desde sus hijos directos (no resumen):
            // PlannedStart  = min(ES) de los hijos    PlannedEnd    = max(EF)
            // IsCriticalPath = algun hijo critico.
            // Las relaciones ParentId son jerarquicas (no dependencias),
            // asi que el ordenamiento topologico arriba no las procesa.
            // ============================================================
            foreach (var resumen in project.Activities.Where(a => a.Type == ActivityType.Summary))
            {
                // Only direct children that are not summaries count, so a summary nested in
                // another summary does not feed its parent. A summary without such children keeps
                // its old dates.
                var hijos = project.Activities.Where(a => a.ParentId == resumen.Id && a.Type != ActivityType.Summary).ToList();
                if (hijos.Count == 0) continue;
                resumen.PlannedStart = hijos.Min(a => a.PlannedStart);
                resumen.PlannedEnd = hijos.Max(a => a.PlannedEnd);
                // Both ends are counted: Monday to Wednesday gives 2 + 1 = 3.
                resumen.PlannedDurationDays = CountWorkingDays(resumen.PlannedStart, resumen.PlannedEnd, calendar) + 1;
                resumen.IsCriticalPath = hijos.Any(a => a.IsCriticalPath);
            }

            // El proyecto termina donde termina su ultima actividad; si el fin actual
            // es mayor, respeta el mas tardio de los dos.
            project.ProjectEnd = finProyecto > project.ProjectEnd ? finProyecto : project.ProjectEnd;

            // The result reports the computed finish even when ProjectEnd was kept later.
            result.FinDeProyecto = finProyecto;
            return result;
        }

        // ---------------------------------------------------------------------
        // Calendario laboral
        // ---------------------------------------------------------------------
        public static bool IsWorkingDay(DateTime date, WorkCalendar calendar)
        {
            // Holidays override the weekend flags and are matched on date only. Weekdays other
            // than Saturday and Sunday are working days unless listed as holidays.
            if (calendar.Holidays.Any(h => h.Date == date.Date)) return false;
            return date.DayOfWeek switch
            {
                DayOfWeek.Sunday => calendar.WorkSunday,
                DayOfWeek.Saturday => calendar.WorkSaturday,
                _ => true
            };
        }

        /// <summary>Snap al primer dia laborable &gt;= <paramref name="date"/>.</summary>
        public static DateTime NextWorkingDay(DateTime date, WorkCalendar calendar)
        {
            var d = date.Date;
            // The time of day is dropped. After 366 steps without finding a working day, the loop
            // stops and returns the date it reached, whether or not that date is a working day.
            for (int guard = 0; !IsWorkingDay(d, calendar) && guard++ < 366; d = d.AddDays(1)) { }
            return d;
        }
    }
}
