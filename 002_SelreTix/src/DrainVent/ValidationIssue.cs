/*
 * Represents one row of the results table, either a found element or a connection problem, with
 * text columns and a severity brush for WPF binding. Rows are built through FromElement or
 * FromRecord. Every text column starts at the same StringTable default, so an unset column
 * displays that default rather than null. Severity brushes are shared static instances, and
 * NombreOSinNombre supplies a localized placeholder for blank names.
 */
using Autodesk.Revit.DB;
using System.Diagnostics;
using System.Windows.Media;
using App.Text;
using CompletenessCheck;

namespace DrainVent;

/// <summary>
/// Fila de la tabla de resultados del dashboard (elemento encontrado o problema de conexion).
/// </summary>
public sealed class ValidationIssue
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private ElementId _elementId = ElementId.InvalidElementId;

	public ElementId ElementId
	{
		get => _elementId;
		set => _elementId = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _nombre = StringTable.GetString56();

	public string Nombre
	{
		get => _nombre;
		set => _nombre = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _categoria = StringTable.GetString56();

	public string Categoria
	{
		get => _categoria;
		set => _categoria = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _nivel = StringTable.GetString56();

	public string Nivel
	{
		get => _nivel;
		set => _nivel = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _detalle = StringTable.GetString56();

	public string Detalle
	{
		get => _detalle;
		set => _detalle = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _grupo = StringTable.GetString56();

	public string Grupo
	{
		get => _grupo;
		set => _grupo = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _severidad = StringTable.GetString56();

	public string Severidad
	{
		get => _severidad;
		set => _severidad = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _extremos = StringTable.GetString56();

	public string Extremos
	{
		get => _extremos;
		set => _extremos = value;
	}

	/// <summary>
	/// Transparent by default, so rows made by FromElement show no severity colour.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Brush _colorSeveridad = Brushes.Transparent;

	public Brush ColorSeveridad
	{
		get => _colorSeveridad;
		set => _colorSeveridad = value;
	}

	private static readonly Brush Rojo = CreateFrozenBrush(StringTable.geg());

	private static readonly Brush Ambar = CreateFrozenBrush(StringTable.geh());

	private static readonly Brush Gris = CreateFrozenBrush(StringTable.gei());

	/// <summary>
	/// Freezing makes the brush immutable, which lets one instance be shared by every row and used
	/// from any thread.
	/// </summary>
	private static Brush CreateFrozenBrush(string color)
	{
		SolidColorBrush solidColorBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(color));
		solidColorBrush.Freeze();
		return solidColorBrush;
	}

	/// <summary>
	/// Category and group both take the category name, falling back to the default text when the
	/// element has no category; detail, severity and count keep their defaults.
	/// </summary>
	public static ValidationIssue FromElement(Element element, string nivel)
		=> new ValidationIssue
		{
			ElementId = element.Id,
			Nombre = element.Name,
			Categoria = element.Category?.Name ?? StringTable.GetString56(),
			Nivel = nivel,
			Grupo = element.Category?.Name ?? StringTable.GetString56()
		};

	/// <summary>
	/// The count column is filled only when the count is above 1: Conteo 3 shows "3", while 1
	/// leaves the default. Any severity other than Error or Aviso gets the grey brush.
	/// </summary>
	public static ValidationIssue FromRecord(ValidationFinding finding)
		=> new ValidationIssue
		{
			ElementId = finding.Id,
			Nombre = finding.Nombre,
			Categoria = finding.Categoria,
			Nivel = finding.Nivel,
			Detalle = finding.Detalle,
			Grupo = finding.Grupo,
			Severidad = finding.SeveridadTexto,
			Extremos = finding.Conteo > 1 ? finding.Conteo.ToString() : StringTable.GetString56(),
			ColorSeveridad = finding.Severidad switch
			{
				IssueSeverity.Error => Rojo,
				IssueSeverity.Aviso => Ambar,
				_ => Gris,
			}
		};

	/// <summary>
	/// Blank or whitespace names are replaced by the text Lang.Get returns, so the placeholder
	/// follows the language chosen in Lang.Init.
	/// </summary>
	public string NombreOSinNombre
		=> string.IsNullOrWhiteSpace(Nombre)
			? SelreTix.Localization.Lang.Get(StringTable.gef())
			: Nombre;
}
