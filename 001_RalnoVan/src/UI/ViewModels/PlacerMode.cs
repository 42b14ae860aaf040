/*
 * What the smart column placer is editing: the columns, or the footings under them.
 */
namespace RalnoVan.UI.ViewModels
{
    public enum PlacerMode
    {
        Column,
        Footing
    }
}
