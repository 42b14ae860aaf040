namespace Evvilin.Core.Services.Models
{
    /// <summary>
    /// Estado de la cuenta en el servidor. Pending is first, so an unset state (default) never
    /// counts as Active.
    /// </summary>
    public enum ServiceState
    {
        Pending,
        Active,
        Suspended,
        Denied,
        Removed
    }
}
