/*
 * Runs ProjectScheduler.Schedule on small projects with a Monday-to-Friday calendar, then checks
 * the starts, ends and critical flags that it writes onto each Activity4D, along with the returned
 * project finish and float. Each test builds a Project4D, adds activities through Act, schedules
 * the project and indexes the same activity objects by Id. The results are read back from the
 * project's own list. The cases are finish-to-start chains added out of order, a dependency cycle,
 * and a start-to-finish link with lag together with the float it produces.
 */
using System;
using System.Linq;
using Excavation;
using MelmeBex.Models.Planning4D;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The 4D planning job: ProjectScheduler orders the activities by their finish-to-start links on the work calendar.
    public class Schedule4DTests
    {
        /// <summary>
        /// Every predecessor id becomes a finish-to-start Dependency, and a call with no ids leaves
        /// the list empty.
        /// </summary>
        private static Activity4D Act(int id, string name, int days, params int[] predecessors) => new Activity4D
        {
            Id = id, Name = name, PlannedDurationDays = days,
            Predecessors = predecessors.Select(p => new Dependency { PredecessorId = p, Type = DependencyType.FS }).ToList(),
        };

        [Fact]
        public void ActivitiesFollowTheirPredecessorsOnWorkingDays()
        {
            var project = new Project4D
            {
                ProjectStart = new DateTime(2026, 1, 5),   // a Monday
                Calendar = new WorkCalendar { WorkSaturday = false, WorkSunday = false },
            };
            // Listed out of order on purpose.
            project.Activities.Add(Act(3, "Muros", 5, 2));
            project.Activities.Add(Act(2, "Cimentacion", 4, 1));
            project.Activities.Add(Act(4, "Instalaciones", 2, 2));
            project.Activities.Add(Act(1, "Excavacion", 3));

            // Excavacion fills Mon–Wed and Cimentacion takes Thu, Fri, Mon and Tue across the
            // weekend. Muros then runs from the next Wed to the following Tue, which is the
            // project finish. Instalaciones also follows Cimentacion and takes Wed–Thu, leaving it
            // three working days of float (Fri, Mon, Tue), so it alone is off the critical path.
            var result = ProjectScheduler.Schedule(project);

            // Muros and Instalaciones start on the same day, so ThenBy(Id) fixes their order.
            var order = project.Activities.OrderBy(a => a.PlannedStart).ThenBy(a => a.Id).Select(a => a.Name).ToArray();
            Assert.Equal(new[] { "Excavacion", "Cimentacion", "Muros", "Instalaciones" }, order);
            var byId = project.Activities.ToDictionary(a => a.Id);
            // Cimentacion starts the working day after Excavacion ends and skips the weekend.
            Assert.Equal(new DateTime(2026, 1, 7), byId[1].PlannedEnd.Date);
            Assert.Equal(new DateTime(2026, 1, 8), byId[2].PlannedStart.Date);
            Assert.Equal(new DateTime(2026, 1, 13), byId[2].PlannedEnd.Date);
            Assert.Equal(new DateTime(2026, 1, 14), byId[3].PlannedStart.Date);
            Assert.Equal(new DateTime(2026, 1, 14), byId[4].PlannedStart.Date);
            Assert.Equal(new DateTime(2026, 1, 20), result.FinDeProyecto.Date);
            Assert.True(byId[1].IsCriticalPath && byId[2].IsCriticalPath && byId[3].IsCriticalPath);
            Assert.False(byId[4].IsCriticalPath);
        }

        [Fact]
        public void ActivitiesLinkedInACycleAreStillScheduled()
        {
            var project = new Project4D
            {
                ProjectStart = new DateTime(2026, 1, 5),   // a Monday
                Calendar = new WorkCalendar { WorkSaturday = false, WorkSunday = false },
            };
            // Cimentacion and Muros wait for each other: the cycle is broken in list order.
            project.Activities.Add(Act(1, "Excavacion", 3));
            project.Activities.Add(Act(2, "Cimentacion", 4, 1, 3));
            project.Activities.Add(Act(3, "Muros", 5, 2));

            // Once the link from Muros back into Cimentacion is set aside, every date matches the
            // plain chain of the first test.
            var result = ProjectScheduler.Schedule(project);

            var byId = project.Activities.ToDictionary(a => a.Id);
            Assert.Equal(new DateTime(2026, 1, 8), byId[2].PlannedStart.Date);
            Assert.Equal(new DateTime(2026, 1, 14), byId[3].PlannedStart.Date);
            Assert.Equal(new DateTime(2026, 1, 20), result.FinDeProyecto.Date);
        }

        [Fact]
        public void StartToFinishLinkGivesThePredecessorTheFloatOfItsSuccessor()
        {
            var project = new Project4D
            {
                ProjectStart = new DateTime(2026, 1, 5),   // a Monday
                Calendar = new WorkCalendar { WorkSaturday = false, WorkSunday = false },
            };
            project.Activities.Add(Act(1, "Excavacion", 3));
            // Encofrado must finish 5 working days after Excavacion starts.
            var encofrado = Act(2, "Encofrado", 2);
            encofrado.Predecessors.Add(new Dependency { PredecessorId = 1, Type = DependencyType.SF, LagDays = 5 });
            project.Activities.Add(encofrado);
            project.Activities.Add(Act(3, "Acero", 10));

            // Excavacion runs Mon–Wed. Five working days after its Monday start is the next
            // Monday, when Encofrado must finish, so Encofrado runs Fri–Mon. Acero has no links
            // and fills ten working days to the second Friday, which sets the finish and leaves
            // Encofrado four working days of float (Tue to Fri).
            var result = ProjectScheduler.Schedule(project);

            var byId = project.Activities.ToDictionary(a => a.Id);
            Assert.Equal(new DateTime(2026, 1, 12), byId[2].PlannedEnd.Date);
            Assert.Equal(new DateTime(2026, 1, 16), result.FinDeProyecto.Date);
            // Encofrado may finish 4 working days later, and Excavacion may start 4 days later.
            Assert.Equal(4, result.HolguraDias[2]);
            Assert.Equal(4, result.HolguraDias[1]);
            Assert.False(byId[1].IsCriticalPath);
        }
    }
}
