/*
 * Collects the totals of one generation run: counts of pipe runs, resolved fixtures, and elbows
 * created or failed, plus the ids of created elements, error messages and sizing records. Callers
 * change the counters through the setters and add to the lists directly.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace DrainVent;

/// <summary>
/// Acumula los resultados de una generacion: tramos, codos y avisos.
/// </summary>
public sealed class PipeBuildResult
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int _tramosCreados;

	public int TramosCreados
	{
		get => _tramosCreados;
		set => _tramosCreados = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int _aparatosResueltos;

	public int AparatosResueltos
	{
		get => _aparatosResueltos;
		set => _aparatosResueltos = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int _codosCreados;

	public int CodosCreados
	{
		get => _codosCreados;
		set => _codosCreados = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int _codosFallidos;

	public int CodosFallidos
	{
		get => _codosFallidos;
		set => _codosFallidos = value;
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly List<ElementId> _creados = new List<ElementId>();

	/// <summary>
	/// The list is created once and never replaced, so a reference taken early still sees later
	/// additions; the same holds for Errores and Diametros.
	/// </summary>
	public List<ElementId> Creados => _creados;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly List<string> _errores = new List<string>();

	public List<string> Errores => _errores;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly List<SizingRecord> _diametros = new List<SizingRecord>();

	public List<SizingRecord> Diametros => _diametros;

	/// <summary>
	/// True only when at least one run was created; elbows or resolved fixtures alone do not count.
	/// </summary>
	public bool Hubo => TramosCreados > 0;
}
