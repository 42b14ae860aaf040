/*
 * Holds company, engineer and project details for report headers, including an optional logo and
 * an optional signature image as raw bytes.
 */
namespace RalnoVan.Models.IngEstruc;

/// <summary>
/// Información de la empresa para la cabecera de todos los reportes.
/// </summary>
public sealed class EmpresaInfo
{
    public string  NombreEmpresa     { get; set; } = "";
    public string  Direccion         { get; set; } = "";
    public string  Ciudad            { get; set; } = "";
    public string  Telefono          { get; set; } = "";
    public string  Email             { get; set; } = "";
    public byte[]? LogoBytes         { get; set; }   // null = sin logo
    public byte[]? FirmaBytes        { get; set; }   // firma digitalizada, null = sin firma
    public string  NombreIngeniero   { get; set; } = "";
    public string  TituloIngeniero   { get; set; } = "Ingeniero Civil";
    public string  NumeroLicencia    { get; set; } = "";
    public string  NombreProyecto    { get; set; } = "";
    public string  UbicacionProyecto { get; set; } = "";
    public string  NumeroProyecto    { get; set; } = "";
    public string  Cliente           { get; set; } = "";
    /// <summary>
    /// Defaults to the local date and time at which the object is constructed.
    /// </summary>
    public DateTime Fecha            { get; set; } = DateTime.Now;
    public string  NormaDiseno       { get; set; } = "E.020 · E.030-2018 · E.060 · ACI 318-19";
    public string  Revision          { get; set; } = "Rev. 0";

    /// <summary>
    /// True only when the array is non-null and holds at least one byte, so an empty array counts
    /// as no logo, just as null does; HasFirma applies the same test to the signature.
    /// </summary>
    public bool HasLogo  => LogoBytes  is { Length: > 0 };
    public bool HasFirma => FirmaBytes is { Length: > 0 };
}
