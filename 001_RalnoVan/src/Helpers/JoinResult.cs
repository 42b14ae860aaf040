/*
 * Tally of a batch of geometry joins.
 */
namespace RalnoVan.Helpers
{
    public sealed class JoinResult
    {
        /// <summary>Pairs joined in this batch.</summary>
        public int Unidos { get; set; }
        /// <summary>Pairs the host refused to join.</summary>
        public int Fallidos { get; set; }
    }
}
