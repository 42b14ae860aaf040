/*
 * One family made from a SketchUp file, as the processed-families catalogue keeps it: the family
 * name, its saved .rfa, the category shown on its card, the thumbnail beside the .rfa and the .skp
 * it came from.
 */
namespace MelmeBex.Services.Skp
{
    public class ProcessedFamilyItem
    {
        public string FamilyName { get; set; } = "";
        public string RfaPath { get; set; } = "";
        public string Category { get; set; } = "";
        public string ThumbPath { get; set; } = "";
        public string SkpPath { get; set; } = "";
    }
}
