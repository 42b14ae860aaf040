/*
 * Working-day arithmetic that Schedule uses for every date step: moving a date by a signed number
 * of working days, and counting the working days between two dates.
 */
using System;
using MelmeBex.Models.Planning4D;

namespace Excavation
{
    public static partial class ProjectScheduler
    {
        /// <summary>Avanza <paramref name="workingDays"/> dias laborables (negativo = retrocede).</summary>
        public static DateTime AddWorkingDays(DateTime date, int workingDays, WorkCalendar calendar)
        {
            // The start is moved forward to a working day before stepping. A count of 0 therefore
            // returns that day, and a Saturday moved by -1 on a Monday–Friday calendar goes to
            // Monday, then back to Friday.
            var d = NextWorkingDay(date, calendar);
            int sign = workingDays >= 0 ? 1 : -1;
            int remaining = Math.Abs(workingDays);
            int guard = 0;
            // Stops after 36600 calendar days even if working days remain.
            while (remaining > 0 && guard++ < 36600)
            {
                d = d.AddDays(sign);
                if (IsWorkingDay(d, calendar)) remaining--;
            }
            return d;
        }

        /// <summary>Dias laborables entre dos fechas (signado, negativo si from &gt; to).</summary>
        public static int CountWorkingDays(DateTime from, DateTime to, WorkCalendar calendar)
        {
            if (from.Date == to.Date) return 0;
            int sign = from < to ? 1 : -1;
            DateTime lo = from < to ? from.Date : to.Date;
            DateTime hi = from < to ? to.Date : from.Date;
            int count = 0;
            int guard = 0;
            // Counts working days after lo up to and including hi: Monday to Wednesday gives 2,
            // matching the inclusive finish that AddWorkingDays produces.
            for (var d = lo.AddDays(1); d <= hi && guard++ < 36600; d = d.AddDays(1))
                if (IsWorkingDay(d, calendar)) count++;
            return count * sign;
        }
    }
}
