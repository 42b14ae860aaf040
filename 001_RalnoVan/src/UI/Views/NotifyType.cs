/*
 * The kind of a notice shown inside a panel: information, success, warning or error.
 */
namespace RalnoVan.UI.Views
{
    public enum NotifyType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
