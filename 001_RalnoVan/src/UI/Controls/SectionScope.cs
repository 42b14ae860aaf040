/*
 * What IrregularSectionCanvas edits: the column section or the footing outline under it. The scope
 * combo lists the column first and the footing second.
 */
namespace RalnoVan.UI.Controls
{
    public enum SectionScope
    {
        Column,
        Footing
    }
}
