/*
 * Holds support code for sectorization that does not depend on Revit's geometry: a queue that runs
 * actions on Revit's API thread, a plain RGB colour type, and pure functions for colour ramps,
 * banding, sector labels, natural sorting and CSV text. Other threads call Run on the handler, and
 * Revit later calls Execute, which empties the queue in order. The colour functions are meant to
 * be chained: Normalizar turns a value into 0..1, then Interpolar picks a colour on a ramp from
 * Degradado, or Banda maps the value to a class.
 */
namespace MelmeBex.Helpers.Sectorizar
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Autodesk.Revit.UI;
	using Diagnostics2;

	/// <summary>
	/// Ejecuta acciones sobre el proceso de Revit (único hilo válido) en ventana de
	/// inactividad, manteniendo viva la UI durante el marcado por lotes.
	/// </summary>
	public sealed class SectorizarEventHandler : IExternalEventHandler
	{
		private readonly ExternalEvent _event;
		private readonly ConcurrentQueue<Action<UIApplication>> _queue = new ConcurrentQueue<Action<UIApplication>>();

		public SectorizarEventHandler()
		{
			// The ExternalEvent is bound to this handler once, and every Raise reuses it.
			_event = ExternalEvent.Create(this);
		}

		public void Run(Action<UIApplication> action)
		{
			// Several calls to Run before Revit responds still all run: the event may fire only
			// once, but Execute drains the whole queue.
			_queue.Enqueue(action);
			_event.Raise();
		}

		public void Execute(UIApplication app)
		{
			using (ExecutionScope.Begin(null, false, 250, false, false))
			{
				while (_queue.TryDequeue(out Action<UIApplication> action))
				{
					// Each action is guarded separately, so one failure is logged and the actions
					// queued after it still run.
					try { action(app); }
					catch (Exception ex) { ErrorLogger.LogException("Sectorizar", "SectorizarEventHandler.Execute", ex); }
				}
			}
		}

		public string GetName() => "MelmeBex.Sectorizar";
	}

	/// <summary>Color RGB libre de dependencias de la API gráfica.</summary>
	public readonly record struct Rgb(byte R, byte G, byte B)
	{
		/// <summary>
		/// Formats the colour as two uppercase hex digits per channel, for example (31, 115, 173)
		/// gives "#1F73AD".
		/// </summary>
		public string Hex => $"#{R:X2}{G:X2}{B:X2}";

		public static bool TryParse(string hex, out Rgb color)
		{
			color = default;
			// Null or blank input and an optional leading '#' are accepted; only exactly six hex
			// digits parse.
			string s = (hex ?? "").Trim().TrimStart('#');
			if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v))
				return false;
			// The top byte is red, the middle byte green and the low byte blue.
			color = new Rgb((byte)((v >> 16) & 255), (byte)((v >> 8) & 255), (byte)(v & 255));
			return true;
		}
	}

	/// <summary>Operaciones puras de color, bandas y etiquetado (sin utilidades de Revit).</summary>
	public static class SectorizarMath
	{
		/// <summary>
		/// Number of colour ramps, indexed 0 to 5.
		/// </summary>
		public const int Degradados = 6;

		/// <summary>Paradas de color del degradado (Azul, Verde, Rojo, Morado, Ámbar y el divergente clásico).</summary>
		public static IReadOnlyList<Rgb> Degradado(int indice)
		{
			// Any index outside 1 to 5, including 0, negative values and 6, returns the blue ramp.
			switch (indice)
			{
				case 1: return new[] { new Rgb(229, 245, 224), new Rgb(27, 120, 55) };   // Verde
				case 2: return new[] { new Rgb(254, 229, 217), new Rgb(165, 15, 21) };   // Rojo
				case 3: return new[] { new Rgb(239, 237, 245), new Rgb(84, 39, 143) };   // Morado
				case 4: return new[] { new Rgb(255, 247, 188), new Rgb(204, 76, 2) };    // Ámbar
				case 5: return new[] { new Rgb(49, 54, 149), new Rgb(116, 173, 209), new Rgb(255, 255, 191),
										new Rgb(244, 109, 67), new Rgb(165, 0, 38) };    // Divergente RdBu
				default: return new[] { new Rgb(222, 235, 247), new Rgb(8, 69, 148) };   // Azul
			}
		}

		/// <summary>Color en t∈[0,1] interpolado entre las paradas.</summary>
		public static Rgb Interpolar(IReadOnlyList<Rgb> paradas, double t)
		{
			// An empty stop list returns the neutral SinValor, and NaN returns the first stop.
			if (paradas.Count == 0) return SinValor;
			if (paradas.Count == 1 || double.IsNaN(t)) return paradas[0];
			t = Math.Max(0, Math.Min(1, t));
			double pos = t * (paradas.Count - 1);
			// Clamping i to Count − 2 makes t = 1 land on the last segment with f = 1, giving the
			// last stop; with 5 stops, t = 0.6 gives pos 2.4, so the colour lies 40 % of the way
			// from stop 2 to stop 3.
			int i = Math.Min((int)Math.Floor(pos), paradas.Count - 2);
			double f = pos - i;
			var a = paradas[i]; var b = paradas[i + 1];
			return new Rgb(Mezcla(a.R, b.R, f), Mezcla(a.G, b.G, f), Mezcla(a.B, b.B, f));
		}

		/// <summary>
		/// Rounds to the nearest whole value; blending 0 and 255 at 0.5 gives 128.
		/// </summary>
		private static byte Mezcla(byte a, byte b, double f) => (byte)Math.Round(a + (b - a) * f);

		/// <summary>Normaliza un valor al rango [0,1]; un rango degenerado da el punto medio.</summary>
		public static double Normalizar(double valor, double min, double max) =>
			max - min < 1e-12 ? 0.5 : Math.Max(0.0, Math.Min(1.0, (valor - min) / (max - min)));

		/// <summary>Paleta reordenada con semilla fija y reproducible (0 = orden original).</summary>
		public static Rgb[] PaletaOrdenada(int semilla)
		{
			// Returns a copy, so callers can change the array without altering the shared Paleta.
			if (semilla == 0) return (Rgb[])Paleta.Clone();
			var rng = new Random(semilla);
			// The fixed seed makes the same value give the same shuffled order on every call.
			return Paleta.OrderBy(_ => rng.Next()).ToArray();
		}

		/// <summary>Índice de banda (0..cortes) de una posición normalizada.</summary>
		public static int Banda(double posicion, IReadOnlyList<double> cortesOrdenados)
		{
			int n = 0;
			// Cuts must be in ascending order, because counting stops at the first cut above the
			// position; with cuts {0.25, 0.5, 0.75}, a position of 0.6 gives band 2, and a
			// position of exactly 0.5 also gives 2.
			foreach (double c in cortesOrdenados)
			{
				if (posicion >= c) n++; else break;
			}
			return n;
		}

		/// <summary>Nombre "Prefijo1..n" tipo rejilla tabular: 1 arriba-izquierda, sentido de lectura.</summary>
		public static string NombreSector(string prefijo, int columna, int columnas, int filaDesdeAbajo, int filas)
		{
			// Turns the row counted from the bottom into a row counted from the top; with 3 rows
			// and 4 columns, bottom row 0 and column 1 give row 2 and the name prefix + 10.
			int fila = Math.Max(0, filas - 1 - filaDesdeAbajo); // de arriba abajo
			return $"{prefijo}{fila * Math.Max(1, columnas) + columna + 1}";
		}

		/// <summary>Comparación humana: "Planta 2" &lt; "Planta 10" y sin distinguir mayúsculas según la cultura del usuario.</summary>
		public static int CompararNatural(string a, string b)
		{
			a = a ?? ""; b = b ?? "";
			int i = 0, j = 0;
			while (i < a.Length && j < b.Length)
			{
				// Runs of digits are compared as numbers: leading zeros are dropped, then the
				// longer run is the larger, so "2" comes before "10" and "007" equals "7".
				if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
				{
					int ai = i, bj = j;
					while (ai < a.Length && char.IsDigit(a[ai])) ai++;
					while (bj < b.Length && char.IsDigit(b[bj])) bj++;
					string da = a.Substring(i, ai - i).TrimStart('0');
					string db = b.Substring(j, bj - j).TrimStart('0');
					int cmpNum = da.Length != db.Length ? da.Length.CompareTo(db.Length) : string.CompareOrdinal(da, db);
					if (cmpNum != 0) return cmpNum;
					i = ai; j = bj;
				}
				else
				{
					// Other characters are compared one at a time, using the current culture and
					// ignoring case.
					int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
					if (c != 0) return c;
					i++; j++;
				}
			}
			// When one string ends first, the one with fewer remaining characters sorts first, so
			// a prefix comes before the longer string.
			return (a.Length - i).CompareTo(b.Length - j);
		}

		/// <summary>Porcentaje acumulado (0..100) de una serie de valores.</summary>
		public static double[] PorcentajeAcumulado(IReadOnlyList<double> valores)
		{
			var res = new double[valores.Count];
			double total = valores.Sum();
			double acum = 0;
			for (int i = 0; i < valores.Count; i++)
			{
				acum += valores[i];
				// For {2, 3, 5} the total is 10 and the result is 20, 50, 100; a total of zero or
				// less gives all zeros.
				res[i] = total > 0 ? acum / total * 100.0 : 0.0;
			}
			return res;
		}

		/// <summary>CSV con campos entrecomillados y comillas escapadas, separador configurable.</summary>
		public static string Csv(IEnumerable<IReadOnlyList<string>> filas, string separador)
		{
			var b = new System.Text.StringBuilder();
			foreach (var fila in filas)
				b.AppendLine(string.Join(separador, fila.Select(CampoCsv)));
			return b.ToString();
		}

		/// <summary>
		/// Quotes are doubled and null becomes an empty quoted field, so a"b is written as "a""b".
		/// </summary>
		private static string CampoCsv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

		/// <summary>Paleta tipo tableau.</summary>
		public static readonly Rgb[] Paleta =
		{
			new Rgb(0x1f, 0x77, 0xb4), new Rgb(0xff, 0x7f, 0x0e), new Rgb(0x2c, 0xa0, 0x2c), new Rgb(0xd6, 0x27, 0x28),
			new Rgb(0x94, 0x67, 0xbd), new Rgb(0x8c, 0x56, 0x4b), new Rgb(0xe3, 0x77, 0xc2), new Rgb(0xbc, 0xbd, 0x22), new Rgb(0x17, 0xbe, 0xcf), new Rgb(0x7f, 0x7f, 0x7f),
			new Rgb(0xae, 0xc7, 0xe8), new Rgb(0xff, 0xbb, 0x78), new Rgb(0x98, 0xdf, 0x8a), new Rgb(0xff, 0x98, 0x96), new Rgb(0xc5, 0xb0, 0xd5), new Rgb(0xc4, 0x9c, 0x94), new Rgb(0xf7, 0xb6, 0xd2), new Rgb(0xdb, 0xdb, 0x8d), new Rgb(0x9e, 0xda, 0xe5), new Rgb(0x39, 0x3b, 0x79)
		};

		/// <summary>
		/// Neutral grey returned when there are no colour stops.
		/// </summary>
		public static readonly Rgb SinValor = new Rgb(176, 183, 195);
	}
}
