/*
 * Wraps a colour group as a bindable list row; the tick and brush raise change notifications
 * through Cambiar, and Pintar stores a colour on the group and swaps in a matching brush.
 */
using System;
using System.Windows.Media;

namespace RalnoVan.UI.Views;

/// <summary>Fila de la lista de grupos del heurístico.</summary>
public sealed class FilaColor : Notificable
{
	internal FilaColor(Heuristico.GrupoColor grupo) => Grupo = grupo;

	internal Heuristico.GrupoColor Grupo { get; }
	public string Texto => Grupo.Texto;
	public int Cantidad => Grupo.Ids.Count;
	public string CantidadTexto => Heuristico.Formato.Numero(Cantidad);

	public IComparable Orden => Grupo.Orden;

	/// <summary>
	/// Every row starts ticked.
	/// </summary>
	bool _marcado = true;
	public bool Marcado { get => _marcado; set => Cambiar(ref _marcado, value); }

	SolidColorBrush _pincel = Brushes.Transparent;
	public SolidColorBrush Pincel { get => _pincel; private set => Cambiar(ref _pincel, value); }

	internal void Pintar((byte R, byte G, byte B) c)
	{
		Grupo.Color = c;
		var p = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
		// A frozen brush cannot be modified and can be used from other threads.
		p.Freeze();
		Pincel = p;
	}
}
