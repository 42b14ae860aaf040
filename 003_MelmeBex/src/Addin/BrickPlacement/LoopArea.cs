/*
 * Written from SlabCreationHandler's caller: pairs a loop with its unsigned area so the loops can
 * be ordered by size.
 */
namespace Addin.BrickPlacement
{
    internal sealed class LoopArea<TLoop, TArea>
    {
        public LoopArea(TLoop loop, TArea area)
        {
            Loop = loop;
            Area = area;
        }

        public TLoop Loop { get; }
        public TArea Area { get; }
    }
}
