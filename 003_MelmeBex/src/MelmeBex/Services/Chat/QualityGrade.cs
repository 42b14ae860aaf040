/*
 * Ordered best to worst: Excellent is 0 and Poor is 5, so a higher number means lower quality.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Niveles de calidad BIM con categorizaciones profesionales
    /// </summary>
    public enum QualityGrade
    {
        Excellent,
        VeryGood,
        Good,
        Acceptable,
        NeedsImprovement,
        Poor
    }
}
