/*
 * One story of a column stack in the elevation preview: its name, base and top elevation in feet,
 * its height in metres, and how many bars and stirrups it holds. ColumnViewCanvas draws a level
 * line with these figures at the base of each story.
 */
namespace RalnoVan.UI.Controls
{
    public sealed class ColumnStory
    {
        public string Name { get; set; } = string.Empty;
        public double ZBottom { get; set; }
        public double ZTop { get; set; }
        public double HeightM { get; set; }
        public int BarCount { get; set; }
        public int StirrupCount { get; set; }
    }
}
