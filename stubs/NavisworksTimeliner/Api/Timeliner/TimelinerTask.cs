// Stand-in for the Navisworks host API, TimeLiner (see README, 'Stand-ins'): only what the plug-in calls.
using System;

namespace Autodesk.Navisworks.Api.Timeliner
{
    public class TimelinerTask
    {
        public string DisplayName { get; set; } = string.Empty;
        public string DisplayId { get; set; } = string.Empty;
        public string SynchronizationId { get; set; } = string.Empty;
        public DateTime? PlannedStartDate { get; set; }
        public DateTime? PlannedEndDate { get; set; }
        public string SimulationTaskTypeName { get; set; } = string.Empty;
        public string User1 { get; set; } = string.Empty;
        public TimelinerSelection Selection { get; } = new TimelinerSelection();
    }
}
