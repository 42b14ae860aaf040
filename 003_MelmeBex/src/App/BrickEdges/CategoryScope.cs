/*
 * Which elements a wall or purge operation takes: the whole model, a manual list, the user's selection or the whole tip.
 */
namespace App.BrickEdges
{
    public enum CategoryScope
    {
        AllModel,
        Manual,
        ManualSelection,
        WholeTip
    }
}
