/*
 * Holds one furniture entry as an immutable record whose init-only values are set through object
 * initializers, with CreaFamilia and Medidas derived from them.
 */
using App.Resources;
using ACA = MelmeBex.Syneno;
#nullable enable
namespace Floorplan {
public sealed record FurnitureItem {
public string Clave { get; init; }
public string Nombre { get; init; }
public ACA.Motor.Forma Forma { get; init; }
public string Categoria { get; init; }
public double Ancho { get; init; }
public double Fondo { get; init; }
public double Alto { get; init; }
public double AlturaBase { get; init; }
public ACA.Motor.Capa Capa { get; init; }
public double ZonaFrente { get; init; }
public double ZonaLados { get; init; }
public double ZonaAtras { get; init; }
public bool LadosAlternativos { get; init; }
public double ZonaFrenteAncho { get; init; }
public double AnchoMaximo { get; init; }
public int Asientos { get; init; }
public byte Red { get; init; }
public byte Green { get; init; }
public byte Blue { get; init; }
public bool CreaFamilia {
get {
// True for every Forma value except the enum's zero member.
return this.Forma != 0;
}
}
public string Medidas {
get {
// Ancho and Fondo are formatted in the current culture, then every comma becomes a dot, so a comma
// decimal separator prints as a dot.
return string.Format(StringTable.GetString6697(), this.Ancho, this.Fondo).Replace(',', '.');
}
}
public override string ToString()
{
return this.Nombre;
}
public FurnitureItem()
{
this.Clave = StringTable.DecodedString195();
this.Nombre = StringTable.DecodedString195();
this.Categoria = StringTable.GetCachedString3935();
this.Capa = ACA.Motor.Capa.Normal;
// Default colour 160, 140, 120 applies unless an initializer sets Red, Green or Blue.
this.Red = 160;
this.Green = 140;
this.Blue = 120;
}
}
}
