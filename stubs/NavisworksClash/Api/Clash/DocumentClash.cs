// Stand-in for the Navisworks host API, Clash Detective (see README, 'Stand-ins'): only what the plug-in reads.
namespace Autodesk.Navisworks.Api.Clash
{
    public class DocumentClash
    {
        public DocumentClashTests TestsData { get; } = new DocumentClashTests();
    }
}
