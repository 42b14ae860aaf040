// Stand-in for the Navisworks host API, Clash Detective (see README, 'Stand-ins'): only what the plug-in reads.
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api.Clash
{
    /// <summary>The clash tests of a document, as the host keeps them after they run.</summary>
    public class DocumentClashTests
    {
        public Collection<ClashTest> Tests { get; } = new Collection<ClashTest>();
    }
}
