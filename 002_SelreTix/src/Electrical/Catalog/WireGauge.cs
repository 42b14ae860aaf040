/*
 * Stores one wire-gauge catalog row: a designation, a diameter in millimetres and one integer for
 * each AWG size 14, 12, 10 and 8. ForGauge picks among these by size.
 */
using System.Diagnostics;
using App.Text;

namespace Electrical.Catalog;

public sealed class WireGauge
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string designacion = StringTable.GetString56();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double diametroMm;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int awg14;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int awg12;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int awg10;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int awg8;

	public string Designacion
	{
		get
		{
			return designacion;
		}
		set
		{
			designacion = value;
		}
	}

	public double DiametroMm
	{
		get
		{
			return diametroMm;
		}
		set
		{
			diametroMm = value;
		}
	}

	public int Awg14
	{
		get
		{
			return awg14;
		}
		set
		{
			awg14 = value;
		}
	}

	public int Awg12
	{
		get
		{
			return awg12;
		}
		set
		{
			awg12 = value;
		}
	}

	public int Awg10
	{
		get
		{
			return awg10;
		}
		set
		{
			awg10 = value;
		}
	}

	public int Awg8
	{
		get
		{
			return awg8;
		}
		set
		{
			awg8 = value;
		}
	}

	/// <summary>
	/// Maps the four gauges to their fields and returns 0 for any other value. For example,
	/// ForGauge(6) returns 0, which cannot be told apart from a stored zero.
	/// </summary>
	public int ForGauge(int awg)
	{
		return awg switch
		{
			14 => Awg14, 
			12 => Awg12, 
			10 => Awg10, 
			8 => Awg8, 
			_ => 0, 
		};
	}
}
