/*
 * Splits a face's extent along one axis of an affine frame into intervals, maps each interval back
 * to a project-space box, clips spans to intervals and computes offsets that stack boxes with a
 * gap. It also stores snapshots of element keys as plain text through an IMemorySlotStore.
 * BuildIntervals runs its cuts through FilterCuts, and the intervals it returns are the input type
 * of OrientIntervals and ProjectIntervalBounds. Save, SaveCounting and Delete all normalize the
 * name first, so they address the same stored entry.
 */
using App.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Marco afín: un origen y dos ejes expresados en pies del proyecto.
    /// </summary>
    public readonly struct AffineFrame
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double originX;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double originY;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double uAxisX;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double uAxisY;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double vAxisX;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double vAxisY;

        /// <summary>
        /// Arguments are positional: origin (a,b), U axis (c,d), V axis (e,f). Nothing is checked
        /// here, and Inverse divides by the determinant, so a frame whose EsValido is false gives
        /// infinite or NaN coordinates.
        /// </summary>
        public AffineFrame(double a, double b, double c, double d, double e, double f)
        {
            this.originX = a;
            this.originY = b;
            this.uAxisX = c;
            this.uAxisY = d;
            this.vAxisX = e;
            this.vAxisY = f;
        }

        public double OriginX => this.originX;
        public double OriginY => this.originY;

        public double UAxisX => this.uAxisX;
        public double UAxisY => this.uAxisY;

        public double VAxisX => this.vAxisX;
        public double VAxisY => this.vAxisY;

        /// <summary>
        /// Cross product of the two axes: U=(1,0) and V=(0,2) give 2. Zero means the axes are
        /// parallel or one of them is null.
        /// </summary>
        private double Determinante => this.UAxisX * this.VAxisY - this.UAxisY * this.VAxisX;

        /// <summary>Falso cuando ambos ejes quedan alineados o alguno es nulo.</summary>
        public bool EsValido => Math.Abs(this.Determinante) > 1e-12;

        /// <summary>Paso de (a,b) en ejes del marco a pies del proyecto.</summary>
        public (double X, double Y) Apply(double a, double b)
            => (this.OriginX + a * this.UAxisX + b * this.VAxisX, this.OriginY + a * this.UAxisY + b * this.VAxisY);

        /// <summary>Inverso de <see cref="Apply"/>. Regla de Cramer.</summary>
        public (double A, double B) Inverse(double x, double y)
        {
            // Example: origin (10,0), U (2,0), V (0,1) and point (14,3) give ex=4, ey=3, det=2, so
            // A=(4·1−3·0)/2=2 and B=(2·3−0·4)/2=3; Apply(2,3) returns (14,3).
            double det = this.Determinante;
            double ex = x - this.OriginX;
            double ey = y - this.OriginY;
            return ((ex * this.VAxisY - ey * this.VAxisX) / det, (this.UAxisX * ey - this.UAxisY * ex) / det);
        }

        /// <summary>Largo del eje 0 o 1 en pies.</summary>
        public double AxisLength(int eje) => eje == 0
            ? Math.Sqrt(this.UAxisX * this.UAxisX + this.UAxisY * this.UAxisY)
            : Math.Sqrt(this.VAxisX * this.VAxisX + this.VAxisY * this.VAxisY);
    }

    /// <summary>Tramo sobre un eje, de <see cref="Desde"/> a <see cref="Hasta"/>.</summary>
    public readonly struct Interval
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double desde;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double hasta;

        public Interval(double desde, double hasta)
        {
            this.desde = desde;
            this.hasta = hasta;
        }

        public double Desde => this.desde;
        public double Hasta => this.hasta;
        /// <summary>
        /// Negative when Hasta is below Desde, because the constructor does not reorder the ends.
        /// </summary>
        public double Largo => this.Hasta - this.Desde;
    }

    /// <summary>
    /// Caja alineada con los ejes. Se puede unir con otra y desplazar.
    /// </summary>
    public readonly struct Bounds
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double minX;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double minY;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double maxX;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly double maxY;

        /// <summary>
        /// Corners may come in any order because each axis is sorted into min and max, so MinX ≤
        /// MaxX and MinY ≤ MaxY hold for every constructed box.
        /// </summary>
        public Bounds(double ax, double ay, double bx, double by)
        {
            this.minX = Math.Min(ax, bx);
            this.minY = Math.Min(ay, by);
            this.maxX = Math.Max(ax, bx);
            this.maxY = Math.Max(ay, by);
        }

        public double MinX => this.minX;
        public double MinY => this.minY;

        public double MaxX => this.maxX;
        public double MaxY => this.maxY;

        /// <summary>
        /// Smallest box that contains both boxes.
        /// </summary>
        public Bounds Union(Bounds x) => new Bounds(
            Math.Min(this.MinX, x.MinX), Math.Min(this.MinY, x.MinY),
            Math.Max(this.MaxX, x.MaxX), Math.Max(this.MaxY, x.MaxY));

        public Bounds Translate(double dx, double dy) =>
            new Bounds(this.MinX + dx, this.MinY + dy, this.MaxX + dx, this.MaxY + dy);

        public static Bounds FromPoints(IEnumerable<(double X, double Y)> puntos)
        {
            // The list is built once so the four Min/Max passes don't enumerate the source again.
            // An empty sequence makes Min throw InvalidOperationException.
            List<(double X, double Y)> lista = puntos.ToList();
            return new Bounds(
                lista.Min(p => p.X), lista.Min(p => p.Y),
                lista.Max(p => p.X), lista.Max(p => p.Y));
        }
    }

    /// <summary>
    /// Cantidad de partes, ubicación de los cortes y cajas de cada tramo sobre un marco.
    /// </summary>
    public static class AxisMath
    {
        /// <summary>Ningún vano se parte en menos de dos tramos.</summary>
        public const int MinPartes = 2;

        /// <summary>Máximo de tramos en que se parte un vano.</summary>
        public const int MaxPartes = 20;

        /// <summary>Separación entre las partes, en pies.</summary>
        public const double SeparacionPartes = 0.01968503937007874;

        /// <summary>Holgura de cada corte, en pies.</summary>
        public const double HolguraCorte = 0.006561679790026247;

        /// <summary>
        /// Keeps a requested count within MinPartes..MaxPartes: 1 becomes 2, 25 becomes 20 and 7
        /// stays 7.
        /// </summary>
        public static int ClampPartCount(int cantidad)
            => Math.Max(MinPartes, Math.Min(MaxPartes, cantidad));

        // ---- Geometría en ejes del marco -------------------------------------------------

        /// <summary>
        /// Eje del marco que domina en la orientación dada: 0 o 1. Cada componente se compara
        /// contra el largo de su propio eje.
        /// </summary>
        public static int DominantAxis(AffineFrame mapa, SplitOrientation normal)
        {
            // The default orientation compares the X components of both axes; any other
            // orientation compares the Y components.
            double u = normal == default(SplitOrientation) ? mapa.UAxisX : mapa.UAxisY;
            double v = normal == default(SplitOrientation) ? mapa.VAxisX : mapa.VAxisY;

            // Dividing by each axis length makes the test depend only on direction. U=(3,0) and
            // V=(1,1) give fu=1 and fv≈0.707, so axis 0 wins. The 1e-12 floor avoids dividing by
            // zero for a null axis.
            double fu = Math.Abs(u) / Math.Max(mapa.AxisLength(0), 1e-12);
            double fv = Math.Abs(v) / Math.Max(mapa.AxisLength(1), 1e-12);

            // Ties go to axis 0.
            return fu >= fv ? 0 : 1;
        }

        /// <summary>Coordenada en el eje 0 o 1 del marco de un punto en pies del proyecto.</summary>
        public static double TransformedCoordinate(AffineFrame mapa, int vano, double x, double y)
        {
            (double a, double b) = mapa.Inverse(x, y);
            // Any vano other than 0 returns the second frame coordinate.
            return vano == 0 ? a : b;
        }

        /// <summary>
        /// Verdadero si el corte cae dentro del tramo, con holgura a ambos extremos, y lejos
        /// de los demás cortes.
        /// </summary>
        public static bool IsValidCut(double corte, double desde, double hasta, IEnumerable<double> cortes, double holgura)
            => !double.IsNaN(corte) && corte > desde + holgura && corte < hasta - holgura
               && (cortes ?? Enumerable.Empty<double>()).All(c => Math.Abs(c - corte) >= holgura);

        /// <summary>Cortes ordenados y limpios, listos para <see cref="BuildIntervals"/>.</summary>
        public static List<double> FilterCuts(IEnumerable<double> cortes, double desde, double hasta, double min)
        {
            List<double> orden = new List<double>();

            // NaN cuts are dropped and the rest are sorted ascending, so the spacing check only
            // needs to compare against the last kept cut. A null sequence yields an empty list.
            foreach (double c in (cortes ?? Enumerable.Empty<double>()).Where(c => !double.IsNaN(c)).OrderBy(c => c))
            {
                // Cuts within min of either end are skipped. With desde=0, hasta=10 and min=0.5,
                // cuts at 0.3 and 9.6 are dropped.
                if (c <= desde + min || c >= hasta - min) continue;
                // A cut closer than min to the previously kept cut is dropped, and the earlier cut
                // wins: with min 0.5, of 4.0 and 4.2 only 4.0 stays.
                if (orden.Count > 0 && c - orden[orden.Count - 1] < min) continue;
                orden.Add(c);
            }

            return orden;
        }

        // ---- Tramos ----------------------------------------------------------------------

        /// <summary>Tramos entre cortes consecutivos, empezando en <paramref name="desde"/>.</summary>
        public static List<Interval> BuildIntervals(double desde, double hasta, IEnumerable<double> cortes, double min = 0)
        {
            List<Interval> salida = new List<Interval>();
            // An empty or reversed range, or one with a NaN end, yields no intervals at all.
            if (!(hasta > desde)) return salida;

            // Intervals tile the range without gaps because each starts where the previous one
            // ended. Cuts 3 and 7 on 0..10 give [0,3], [3,7] and [7,10]; with no surviving cut, a
            // single interval covers the whole range.
            double anterior = desde;
            foreach (double corte in FilterCuts(cortes, desde, hasta, min))
            {
                salida.Add(new Interval(anterior, corte));
                anterior = corte;
            }
            salida.Add(new Interval(anterior, hasta));
            return salida;
        }

        /// <summary>Tramos en el orden en que avanza el eje del marco en la orientación dada.</summary>
        public static List<Interval> OrientIntervals(IReadOnlyList<Interval> tramos, AffineFrame mapa, int eje, SplitOrientation hostNormal)
        {
            // Takes the X component of the chosen axis for the default orientation, otherwise its
            // Y component.
            double u = hostNormal == default(SplitOrientation) ? (eje == 0 ? mapa.UAxisX : mapa.VAxisX) : (eje == 0 ? mapa.UAxisY : mapa.VAxisY);
            // The default orientation keeps the order when the component is non-negative; the
            // other orientation keeps it when the component is non-positive, so the same axis
            // direction is read oppositely in the two cases.
            bool adentros = hostNormal == default(SplitOrientation) ? u >= 0 : u <= 0;

            // The intervals are copied, so the caller's list is never reversed in place.
            List<Interval> salida = tramos.ToList();
            if (!adentros) salida.Reverse();
            return salida;
        }

        /// <summary>
        /// Builds the frame rectangle spanned by the interval along axis vano and by fila0..fila1
        /// across it. All four corners are mapped to project feet and enclosed, because a rotated
        /// or skewed frame turns the rectangle into a parallelogram whose extremes can be any
        /// corner.
        /// </summary>
        public static Bounds ProjectIntervalBounds(AffineFrame mapa, int vano, Interval tramo, double fila0, double fila1)
        {
            (double ax, double ay) = vano == 0 ? (tramo.Desde, fila0) : (fila0, tramo.Desde);
            (double bx, double by) = vano == 0 ? (tramo.Hasta, fila1) : (fila1, tramo.Hasta);
            (double axy, double byy) = mapa.Apply(ax, ay);
            (double cxy, double dyy) = mapa.Apply(bx, by);

            return Bounds.FromPoints(new[] { (axy, byy), (cxy, dyy), mapa.Apply(ax, by), mapa.Apply(bx, ay) });
        }

        public static (double A0, double A1)? ClipToInterval(double x0, double x1, double clavoDesde, double clavoHasta, Interval tramo)
        {
            double a = Math.Min(x0, x1);
            double b = Math.Max(x0, x1);
            // Returns null only when the span misses the interval; touching an end still counts as
            // overlap.
            if (b < tramo.Desde || a > tramo.Hasta) return null;

            // A span that starts before the interval is cut at Desde, then pushed further out by
            // how far its start passes clavoDesde. With interval 2..8, clavoDesde 1 and a start at
            // 0, the result is 2−(1−0)=1. When clavoDesde is at or before the start, the result is
            // exactly Desde.
            double ak = a < tramo.Desde ? tramo.Desde - Math.Max(0, clavoDesde - a) : a;
            // Same rule at the far end, measured against clavoHasta.
            double zk = b > tramo.Hasta ? tramo.Hasta + Math.Max(0, b - clavoHasta) : b;
            // The input direction is kept: a span given with x0 > x1 comes back with its ends in
            // that same order.
            return x0 <= x1 ? (ak, zk) : (zk, ak);
        }

        /// <summary>Borde de la caja que corresponde a la orientación: MinX o MaxY.</summary>
        public static double EdgeCoordinate(Bounds caja, SplitOrientation normal)
            => normal == default(SplitOrientation) ? caja.MinX : caja.MaxY;

        /// <summary>Desplazamiento de cada caja para apilarla tras la anterior con la holgura dada.</summary>
        public static List<(double DX, double DY)> ComputeOffsets(IReadOnlyList<Bounds> stack, IReadOnlyList<double> alturas, SplitOrientation normal, double holgura)
        {
            List<(double, double)> salida = new List<(double, double)>();
            // Null inputs give an empty list. Only the first min(count) boxes are processed, so
            // extra boxes or alturas entries are ignored.
            if (stack == null || alturas == null) return salida;

            int n = Math.Min(stack.Count, alturas.Count);
            for (int i = 0; i < n; i++)
            {
                // The first box is the anchor and never moves.
                if (i == 0) { salida.Add((0, 0)); continue; }

                // Each offset builds on the previous box's offset, so boxes chain one after
                // another instead of each being placed against the anchor.
                Bounds prev = stack[i - 1];
                (double dx, double dy) = salida[i - 1];
                if (normal == SplitOrientation.Vertical)
                {
                    double off = alturas[0] - alturas[i];
                    // The box goes below the previous one, with its top holgura under the previous
                    // box's moved bottom. For example, prev MinY 0, dy 0, holgura 0.1 and MaxY 5
                    // give −5.1, so the top lands at −0.1. X shifts by alturas[0] minus this box's
                    // entry.
                    double ay = prev.MinY + dy - holgura - stack[i].MaxY;
                    salida.Add((off, ay));
                }
                else
                {
                    double off = alturas[0] - alturas[i];
                    // The box goes to the right of the previous one. For example, prev MaxX 4, dx
                    // 0, holgura 0.1 and MinX 0 give 4.1. Y shifts by alturas[0] minus this box's
                    // entry.
                    double ax = prev.MaxX + dx + holgura - stack[i].MinX;
                    salida.Add((ax, off));
                }
            }
            return salida;
        }
    }

    /// <summary>
    /// Instantánea guardada: un nombre, la hora en que se guardó y sus sellos.
    /// </summary>
    public sealed class Snapshot
    {
        public string Nombre { get; set; } = string.Empty;

        /// <summary>Hora en que quedó guardada.</summary>
        public DateTime Guardada { get; set; }

        /// <summary>
        /// The list has no setter, so callers add to it; insertion order is kept and Serialize
        /// writes keys in that order.
        /// </summary>
        public List<string> Sellos { get; } = new List<string>();

        public int Cantidad => this.Sellos.Count;
    }

    /// <summary>
    /// Nombres de ranura y formato plano de las instantáneas: un encabezado, la hora en UTC
    /// y cada sello en su propia línea.
    /// </summary>
    public static class SlotNaming
    {
        /// <summary>
        /// Caracteres que no pueden ir en un nombre: los de ruta de Windows más las marcas de renglón.
        /// </summary>
        private static readonly char[] Prohibidos = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '\n', '\r', '\t' };

        public const string RanuraPorDefecto = "1";
        /// <summary>
        /// NextFreeSlot tries the names "1" to this number.
        /// </summary>
        public const int MaxRanuras = 20;

        /// <summary>
        /// NormalizeName cuts longer names to this many characters.
        /// </summary>
        public const int MaxLargoNombre = 40;

        public static string NormalizeName(string nombre)
        {
            // Null or blank names fall back to a fixed name from StringTable; NextFreeSlot uses
            // the same fallback.
            if (nombre == null || nombre.Trim().Length == 0) return StringTable.GetCachedString934();

            // Trims, removes Prohibidos and control characters, then trims again because removal
            // can expose spaces: " a/ b " becomes "a b".
            string sano = new string(nombre.Trim().Where(c => Array.IndexOf(Prohibidos, c) < 0 && !char.IsControl(c)).ToArray()).Trim();
            if (sano.Length == 0) return StringTable.GetCachedString934();
            return sano.Length > MaxLargoNombre ? sano.Substring(0, MaxLargoNombre) : sano;
        }

        public static string Serialize(Snapshot patron)
        {
            // A null snapshot serializes to an empty string.
            if (patron == null) return string.Empty;

            List<string> lineas = new List<string> { StringTable.GetString4702() };
            // The time is converted to UTC and formatted with the invariant culture, so the text
            // does not depend on the machine's culture.
            lineas.Add(StringTable.GetString4703() + patron.Guardada.ToUniversalTime().ToString(StringTable.DecodedString169(), System.Globalization.CultureInfo.InvariantCulture));
            List<string> lineas1 = lineas;
            // Blank keys are left out.
            lineas1.AddRange(patron.Sellos.Where(s => !string.IsNullOrWhiteSpace(s)));
            return string.Join(StringTable.DecodedString175(), lineas1);
        }

        public static Snapshot Deserialize(string nombre, string contenido)
        {
            // Nombre comes from the caller, not from the content. Null or empty content gives a
            // snapshot with no keys and the default time.
            Snapshot salida = new Snapshot { Nombre = nombre ?? string.Empty };
            if (contenido == null || contenido.Length == 0) return salida;

            // Lines are split on '\n' and stripped of '\r', spaces and tabs, so both LF and CRLF
            // text parse.
            foreach (string bruto in contenido.Split(new[] { '\n' }))
            {
                string linea = bruto.Trim(new[] { '\r', ' ', '\t' });
                if (linea.Length == 0) continue;

                // A line with the time prefix is never taken as a key. If the time can't be
                // parsed, Guardada keeps its previous value.
                if (linea.StartsWith(StringTable.GetString4703(), System.StringComparison.Ordinal))
                {
                    if (DateTime.TryParse(linea.Substring(10), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime hora)) salida.Guardada = hora;
                    continue;
                }
                // Lines starting with '#' are skipped.
                if (linea[0] == '#') continue;
                // Repeated keys are dropped using an ordinal comparison, so "A" and "a" are both
                // kept.
                if (!salida.Sellos.Contains(linea, StringComparer.Ordinal)) salida.Sellos.Add(linea);
            }
            return salida;
        }

        /// <summary>Más reciente primero; a igual hora, por nombre.</summary>
        public static List<Snapshot> ListAll(IMemorySlotStore ini)
        {
            List<Snapshot> salida = new List<Snapshot>();
            if (ini == null) return salida;

            foreach (string nombre in ini.ListKeys())
            {
                // Entries with null or empty names are skipped.
                if (string.IsNullOrEmpty(nombre)) continue;

                salida.Add(Deserialize(nombre, ini.Load(nombre)));
            }

            // Newest first; snapshots with equal times are ordered by name, ignoring case under
            // the current culture.
            return salida.OrderByDescending(p => p.Guardada).ThenBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static Snapshot Save(IMemorySlotStore ini, string nombre, IEnumerable<string> sellos, DateTime guardada)
        {
            // Stored keys are not read first, unlike in SaveCounting, so only the given keys are
            // written. Fusionar trims them and drops blanks and repeats.
            Snapshot patron = new Snapshot { Nombre = NormalizeName(nombre), Guardada = guardada };
            Fusionar(patron, sellos);

            // With a null store, the snapshot is still built and returned but nothing is written.
            if (ini != null) ini.Save(patron.Nombre, Serialize(patron));
            return patron;
        }

        /// <summary>
        /// Fusiona los sellos dentro de la instantánea que ya estaba guardada con ese nombre
        /// y devuelve cuántos sellos nuevos entraron.
        /// </summary>
        public static Snapshot SaveCounting(IMemorySlotStore ini, string nombre, IEnumerable<string> sellos, DateTime guardada, out int sellosNuevos)
        {
            string nombreLimpio = NormalizeName(nombre);
            // A null or empty lookup result gives an empty snapshot to merge into.
            Snapshot patron = Deserialize(nombreLimpio, ini != null ? ini.Load(nombreLimpio) : null);
            patron.Nombre = nombreLimpio;

            int antes = patron.Sellos.Count;
            Fusionar(patron, sellos);
            // The count works because Fusionar only appends. With 3 stored keys and input {b, x,
            // x}, where b is already stored, the result is 4−3=1.
            sellosNuevos = patron.Sellos.Count - antes;
            // The new save time replaces the stored one even when no key was added.
            patron.Guardada = guardada;
            if (ini != null) ini.Save(nombreLimpio, Serialize(patron));
            return patron;
        }

        public static bool Delete(IMemorySlotStore ini, string nombre)
        {
            string nombreLimpio = NormalizeName(nombre);
            // Returns false and removes nothing when the store is null or the lookup for the
            // normalized name returns null.
            if (ini == null || ini.Load(nombreLimpio) == null) return false;

            ini.DeleteFile(nombreLimpio);
            return true;
        }

        public static string NextFreeSlot(IMemorySlotStore ini)
        {
            // Existing names are compared ignoring case. With "1" and "2" in use, the result is
            // "3".
            HashSet<string> usados = new HashSet<string>((ini != null ? ini.ListKeys() : null) ?? Enumerable.Empty<string>(), StringComparer.CurrentCultureIgnoreCase);
            for (int n = 1; n <= MaxRanuras; n++)
            {
                string nombre = n.ToString(CultureInfo.InvariantCulture);
                if (!usados.Contains(nombre)) return nombre;
            }
            // Reached only when all MaxRanuras numbered names are taken.
            return StringTable.GetCachedString934();
        }

        /// <summary>
        /// Joins unico and the id with a StringTable separator; a null unico becomes empty text.
        /// </summary>
        public static string BuildKey(string unico, long id)
            => (unico ?? string.Empty) + StringTable.GetString547() + id.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Acepta "unico|id", "unico" y un id solo.
        /// </summary>
        public static bool ParseKey(string sello, out string unico, out long id)
        {
            unico = string.Empty;
            id = 0;
            if (sello == null || sello.Trim().Length == 0) return false;

            string[] partes = sello.Split(new[] { '|' });
            // With more than one part, a numeric last part becomes the id. "abc|42" gives unico
            // "abc" and id 42, and "a|b|42" keeps only "a".
            unico = partes[0].Trim();
            if (partes.Length > 1 && long.TryParse(partes[partes.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long deSello)) id = deSello;
            else if (long.TryParse(unico, NumberStyles.Integer, CultureInfo.InvariantCulture, out long soloId))
            {
                // A lone number, or a number before a non-numeric last part, is taken as the id:
                // "42" gives id 42 and an empty unico.
                id = soloId;
                unico = string.Empty;
            }
            // Succeeds when either part was found, so "0" alone returns false.
            return unico.Length > 0 || id != 0;
        }

        /// <summary>
        /// Appends trimmed, non-blank keys that are not already present (ordinal comparison) and
        /// keeps first-seen order. A null sequence changes nothing.
        /// </summary>
        private static void Fusionar(Snapshot patron, IEnumerable<string> sellos)
        {
            if (sellos == null) return;
            foreach (string s in sellos)
            {
                if (string.IsNullOrWhiteSpace(s)) continue;
                string ok = s.Trim();
                if (!patron.Sellos.Contains(ok, StringComparer.Ordinal)) patron.Sellos.Add(ok);
            }
        }
    }
}
