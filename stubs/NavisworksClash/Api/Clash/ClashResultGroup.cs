// Stand-in for the Navisworks host API, Clash Detective (see README, 'Stand-ins'): only what the plug-in reads.
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api.Clash
{
    public class ClashResultGroup
    {
        public string DisplayName { get; set; } = string.Empty;
        public Collection<object> Children { get; } = new Collection<object>();
    }
}
