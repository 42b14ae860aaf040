/*
 * Model size classes that TemplateAnalyzer gives by element count.
 */
namespace App.BrickEdges
{
    public enum ComplexityTier
    {
        Small,
        Medium,
        Large,
        Enterprise
    }
}
