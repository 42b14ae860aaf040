using System.Threading.Tasks;

namespace Licensing
{
    /// <summary>
    /// Stand-in for the release feed (see README, 'Stand-ins'): the code names no feed address, so
    /// it reports no newer release and UpdateManager shows nothing.
    /// </summary>
    internal static class UpdateChecker
    {
        public static Task<ReleaseInfo?> FetchLatestReleaseAsync() => Task.FromResult<ReleaseInfo?>(null);
    }
}
