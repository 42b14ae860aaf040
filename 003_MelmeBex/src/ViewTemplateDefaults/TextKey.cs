/*
 * Keys of the purge tool's interface texts, looked up through Lang.Get. Each key is its own name.
 */
namespace ViewTemplateDefaults
{
    internal static class TextKey
    {
        public const string PurgeCanceled = nameof(PurgeCanceled);
        public const string PurgeComplete = nameof(PurgeComplete);
        public const string PurgeErrNoCategory = nameof(PurgeErrNoCategory);
        public const string PurgeErrNoDocument = nameof(PurgeErrNoDocument);
        public const string PurgeErrNoOthers = nameof(PurgeErrNoOthers);
        public const string PurgeErrNoWallsIn = nameof(PurgeErrNoWallsIn);
        public const string PurgeHandlerName = nameof(PurgeHandlerName);
        public const string PurgeSelectPrompt = nameof(PurgeSelectPrompt);
        public const string SuitePortalTitle = nameof(SuitePortalTitle);
    }
}
