using System;
using System.IO;
using Xunit;

namespace Evvilin.Tests.Licensing
{
    /// <summary>
    /// Points the per-user local data folder (licence cache, logs) at a fresh temp folder before any
    /// licensing code runs, so the tests never read or write the real profile.
    /// </summary>
    public sealed class TempProfile
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "evvilin-lic-" + Guid.NewGuid().ToString("N"));

        public TempProfile()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!local.StartsWith(Root, StringComparison.Ordinal))
                throw new InvalidOperationException("local data folder is not the temp folder: " + local);
        }
    }

    [CollectionDefinition("Licensing")]
    public sealed class LicensingCollection : ICollectionFixture<TempProfile> { }
}
