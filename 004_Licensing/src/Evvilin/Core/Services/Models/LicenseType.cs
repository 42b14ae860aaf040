namespace Evvilin.Core.Services.Models
{
    /// <summary>Tipo de licencia; Unknown when the server's value is not recognised.</summary>
    public enum LicenseType
    {
        Unknown,
        Demo,
        Monthly,
        Quarterly,
        Annual,
        Enterprise,
        Perpetual
    }
}
