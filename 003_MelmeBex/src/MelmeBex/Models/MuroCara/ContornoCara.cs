/*
 * Keeps its own copy of a closed polygon and answers geometric questions about it. It can tell
 * whether a point is inside, using the even-odd crossing rule, and how far a point is from the
 * nearest edge. It checks whether a piece fits with a given clearance, and finds the inside spans
 * along a row or column. It also tests for a near-rectangle and computes the signed area. Every
 * loop pairs vertex i with the previous vertex j, starting with j at the last vertex, so the
 * last-to-first edge closes the polygon. The Suave flag is ignored here, so all vertices are
 * joined by straight segments.
 */
using System;
using System.Collections.Generic;
using MelmeBex.Models.PatronMuro;

namespace MelmeBex.Models.MuroCara;

/// <summary>
/// Contorno exterior de una cara del muro, en el plano de su panel.
/// Una cara no tiene por qué ser un rectángulo: recortar contra esta forma es lo que permite
/// que el patrón siga el contorno real de la pared.
/// </summary>
public sealed class ContornoCara
{
    private readonly PuntoUV[] _puntos;

    public ContornoCara(IReadOnlyList<PuntoUV> puntos)
    {
        if (puntos == null || puntos.Count < 3)
            throw new System.ArgumentException("El contorno necesita al menos 3 puntos.", nameof(puntos));
        // Copying into a private array means later changes to the caller's list do not affect the
        // outline.
        _puntos = new PuntoUV[puntos.Count];
        for (int i = 0; i < puntos.Count; i++) _puntos[i] = puntos[i];
    }

    public IReadOnlyList<PuntoUV> Puntos => _puntos;

    /// <summary>Si un punto cae dentro del contorno.</summary>
    public bool Contiene(double u, double v)
    {
        bool dentro = false;
        // j trails i by one vertex, so each pass looks at one edge, ending with the closing edge.
        for (int i = 0, j = _puntos.Length - 1; i < _puntos.Length; j = i++)
        {
            var a = _puntos[i]; var b = _puntos[j];
            // The half-open test skips horizontal edges and keeps the division defined. For the
            // unit square and the point (0.5, 0.5), only the right edge crosses to its right,
            // giving one crossing, so the point is inside. Points exactly on an edge can come out
            // either way.
            if (((a.V > v) != (b.V > v)) && (u < (b.U - a.U) * (v - a.V) / (b.V - a.V) + a.U))
                dentro = !dentro;
        }
        return dentro;
    }

    /// <summary>Distancia desde un punto a la arista más cercana del contorno.</summary>
    public double Distancia(double u, double v)
    {
        // With at least three points this start value is always replaced.
        double mejor = double.MaxValue;
        for (int i = 0, j = _puntos.Length - 1; i < _puntos.Length; j = i++)
            mejor = Math.Min(mejor, DistanciaATramo(u, v, _puntos[j], _puntos[i]));
        return mejor;
    }

    /// <summary>Si un polígono entero cabe dentro: todos sus vértices quedan dentro con holgura y ningún vértice del contorno cae dentro de él.</summary>
    public bool ContienePoligono(IReadOnlyList<PuntoUV> poligono, double holgura)
    {
        if (poligono == null || poligono.Count == 0) return false;
        // Every vertex of the piece must be inside and at least holgura from every edge.
        foreach (var v in poligono)
            if (!Contiene(v.U, v.V) || Distancia(v.U, v.V) < holgura) return false;
        // This rejects corners of the outline that poke into the piece, such as a notch between
        // two of its vertices.
        foreach (var a in _puntos)
            if (DentroDe(poligono, a.U, a.V)) return false;
        return true;
    }

    /// <summary>Tramos del panel (pares de valores del eje usado) que caen dentro del contorno, en la fila o columna indicada.</summary>
    public List<double[]> Tramos(bool vertical, double pos)
    {
        // Eje1 es el que se compara con la posición: en una columna es U, en una fila es V.
        var cortes = new List<double>();
        for (int i = 0, j = _puntos.Length - 1; i < _puntos.Length; j = i++)
        {
            var a = _puntos[j]; var b = _puntos[i];
            double e1a = vertical ? a.U : a.V, e1b = vertical ? b.U : b.V;
            // The half-open comparison counts each vertex once and means e1a never equals e1b in
            // the division below.
            if ((e1a > pos) == (e1b > pos)) continue;        // la arista no cruza la posición
            double t = (pos - e1a) / (e1b - e1a);
            double e2a = vertical ? a.V : a.U, e2b = vertical ? b.V : b.U;
            cortes.Add(e2a + t * (e2b - e2a));
        }
        // Once sorted, consecutive pairs of cuts bound the inside spans under the even-odd rule.
        // Take a 2 by 1 rectangle and the column at U = 1. The cuts are V = 0 and V = 1, which
        // gives the span [0, 1].
        cortes.Sort();

        var tramos = new List<double[]>();
        // The loop stops at i + 1 < Count, so an unpaired last cut is left out. Spans of 1e-9 or
        // less are dropped.
        for (int i = 0; i + 1 < cortes.Count; i += 2)
            if (cortes[i + 1] - cortes[i] > 1e-9)
                tramos.Add(new[] { cortes[i], cortes[i + 1] });
        return tramos;
    }

    /// <summary>Si el contorno es (casi) un rectángulo del tamaño dado.</summary>
    public bool EsRectangulo(double anchoM, double altoM, double tolerancia = 0.005)
    {
        double area = Math.Abs(Area());
        // The allowed area error grows with the larger side: for a 4 by 3 m panel with tolerancia
        // 0.005, it is 0.02 m².
        if (Math.Abs(area - anchoM * altoM) > tolerancia * Math.Max(anchoM, altoM)) return false;
        // Extra vertices along the sides still pass, as long as every point stays within the box
        // widened by the tolerance.
        foreach (var p in _puntos)
            if (p.U < -tolerancia || p.U > anchoM + tolerancia || p.V < -tolerancia || p.V > altoM + tolerancia)
                return false;
        return true;
    }

    /// <summary>
    /// Shoelace formula over the edges from j to i. The result is positive for counterclockwise
    /// vertices and negative for clockwise ones, which is why EsRectangulo takes the absolute
    /// value.
    /// </summary>
    public double Area()
    {
        double suma = 0;
        for (int i = 0, j = _puntos.Length - 1; i < _puntos.Length; j = i++)
            suma += _puntos[j].U * _puntos[i].V - _puntos[i].U * _puntos[j].V;
        return suma / 2;
    }

    /// <summary>
    /// Uses the same even-odd test as Contiene, but on any list. An empty list gives false because
    /// the loop never runs.
    /// </summary>
    private static bool DentroDe(IReadOnlyList<PuntoUV> pol, double u, double v)
    {
        bool dentro = false;
        for (int i = 0, j = pol.Count - 1; i < pol.Count; j = i++)
        {
            var a = pol[i]; var b = pol[j];
            if (((a.V > v) != (b.V > v)) && (u < (b.U - a.U) * (v - a.V) / (b.V - a.V) + a.U))
                dentro = !dentro;
        }
        return dentro;
    }

    private static double DistanciaATramo(double u, double v, PuntoUV a, PuntoUV b)
    {
        double dx = b.U - a.U, dy = b.V - a.V;
        double len2 = dx * dx + dy * dy;
        // The projection is clamped to the segment. A segment of almost zero length is measured
        // from a.
        double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((u - a.U) * dx + (v - a.V) * dy) / len2));
        double ex = a.U + t * dx - u, ey = a.V + t * dy - v;
        return Math.Sqrt(ex * ex + ey * ey);
    }
}
