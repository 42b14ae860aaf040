/*
 * Carries what Schedule reports: how many activities changed dates or are critical, the computed
 * finish, and the float per non-summary activity Id.
 */
using System;
using System.Collections.Generic;

namespace Excavation
{
    public static partial class ProjectScheduler
    {
        public sealed class ScheduleResult
        {
            public int ActividadesReprogramadas { get; set; }
            public int ActividadesCriticas { get; set; }
            public DateTime FinDeProyecto { get; set; }
            public Dictionary<int, int> HolguraDias { get; } = new Dictionary<int, int>();
        }
    }
}
