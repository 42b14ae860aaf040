// Stand-in for the Navisworks host API, Clash Detective (see README, 'Stand-ins'): only what the plug-in reads.
using System;

namespace Autodesk.Navisworks.Api.Clash
{
    /// <summary>A clash between two items; Distance is negative for a penetration, in document units.</summary>
    public class ClashResult
    {
        public string DisplayName { get; set; } = string.Empty;
        public ClashResultStatus Status { get; set; } = ClashResultStatus.New;
        public ModelItem Item1 { get; set; }
        public ModelItem Item2 { get; set; }
        public double Distance { get; set; }
        public Guid Guid { get; set; } = Guid.NewGuid();
    }
}
