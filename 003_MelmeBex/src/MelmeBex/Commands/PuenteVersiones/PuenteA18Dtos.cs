/*
 * CabezaDto gathers a symbol head's curves, filled regions and text labels; every list and string
 * starts non-null, so readers see an empty list or "" rather than null when nothing was set.
 */
#nullable enable
using System.Collections.Generic;

namespace MelmeBex.Commands.PuenteVersiones;

public sealed class RegionCabezaDto
{
	/// <summary>
	/// Nullable, so a region may carry no colour at all.
	/// </summary>
	public byte[]? Color { get; set; }

	/// <summary>
	/// Each inner list is one outline loop, so a region can hold several loops.
	/// </summary>
	public List<List<CurvaDto>> Bucles { get; set; } = new List<List<CurvaDto>>();

}
public sealed class TextoCabezaDto
{
	public string? Rol { get; set; }

	public string Texto { get; set; } = "";

	/// <summary>
	/// Holds three coordinates, which all start at zero.
	/// </summary>
	public double[] Pos { get; set; } = new double[3];

	public double Ancho { get; set; }

	public int Alineacion { get; set; }

	public string? Fuente { get; set; }

	public double Tam { get; set; }

	public int Negrita { get; set; }

	public int Cursiva { get; set; }

	/// <summary>
	/// Starts at 1.0 rather than zero.
	/// </summary>
	public double FactorAncho { get; set; } = 1.0;


	public int Color { get; set; }

	public int Fondo { get; set; }

	public string Prefijo { get; set; } = "";

	public string Sufijo { get; set; } = "";

}
public sealed class CabezaDto
{
	public int CategoriaId { get; set; }

	public string Familia { get; set; } = "";


	public string Simbolo { get; set; } = "";


	public List<CurvaDto> Curvas { get; set; } = new List<CurvaDto>();


	public List<RegionCabezaDto> Regiones { get; set; } = new List<RegionCabezaDto>();


	public List<TextoCabezaDto> Textos { get; set; } = new List<TextoCabezaDto>();

}
