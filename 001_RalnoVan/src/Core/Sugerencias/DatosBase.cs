namespace RalnoVan;

/// <summary>Datos extraídos del elemento seleccionado que las sugerencias citan.</summary>
public class DatosBase
{
    /// <summary>Recubrimiento del modelo (mm).</summary>
    public double RecubrimientoMm { get; set; }
}
