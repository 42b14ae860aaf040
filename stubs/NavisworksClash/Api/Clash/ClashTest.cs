// Stand-in for the Navisworks host API, Clash Detective (see README, 'Stand-ins'): only what the plug-in reads.
using System;
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api.Clash
{
    /// <summary>One clash test with its results (ClashResult) and groups of results (ClashResultGroup).</summary>
    public class ClashTest
    {
        public string DisplayName { get; set; } = string.Empty;
        public TestStatus Status { get; set; } = TestStatus.New;
        public DateTime? LastRun { get; set; }
        public Collection<object> Children { get; } = new Collection<object>();
    }
}
