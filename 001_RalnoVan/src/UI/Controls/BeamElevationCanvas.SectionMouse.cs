/*
 * Handles mouse work in the beam's section view: finding bars and ties at the current cut, then
 * selecting, dragging, shift-copying, box-selecting, adding and deleting bars, and creating or
 * removing ties. The handlers share state: _selBarras holds (run index, bar index) pairs, and
 * _selGrapa holds the selected tie or -1. The flags _moviendo, _copiando, _movidoSec and
 * _bandeando, the points _inicioSec and _puntoSec, and the _origenMov snapshot carry a gesture
 * from SeccionAbajo through SeccionMover to SeccionArriba. Edits change BeamPreviewData in place,
 * then invoke SeleccionCambiada and/or TramosCambiados and repaint with InvalidateVisual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Controls
{
    public sealed partial class BeamElevationCanvas : FrameworkElement
    {
        /// <summary>
        /// Clamps valor to [min, max]; callers order the bounds themselves (see the
        /// Math.Min/Math.Max pairs below).
        /// </summary>
        private static double Acotar(double valor, double min, double max) =>
            valor < min ? min : valor > max ? max : valor;

        /// <summary>
        /// Converts a click into a new bar's model position and target run, chosen by relative
        /// height in the section among the runs visible at the current cut. For example, with
        /// Abajo 0, Arriba 2 and u 1.5, rel is 0.75, which is above 0.62, so the first non-removed
        /// Top run is chosen. Below 0.38 the bottom main run is chosen; the middle band falls back
        /// to a Side run.
        /// </summary>
        private (double Lat, double U, BeamBarRun Tramo) DestinoBarraNueva(
            BeamPreviewData d, BeamSpanSection sec, Point p)
        {
            double lat = AModeloX(p.X);
            // Screen Y grows downward, so height is measured up from _origen.Y.
            double u = (_origen.Y - p.Y) / _scaleY;
            // Math.Max keeps a zero-height section from dividing by zero.
            double rel = (u - sec.Abajo) / Math.Max(1e-6, sec.Arriba - sec.Abajo);
            int vano = VanoSeccion(d);
            double xc = XCorte(d, vano);
            BeamBarRun t = rel > 0.62
                ? d.Tramos.FirstOrDefault(t0 => t0.Clase == BeamRunKind.TopMain && !t0.Quitada && VisibleEnCorte(t0, vano, xc))
                : rel < 0.38
                    ? d.Tramos.FirstOrDefault(t0 => t0.Clase == BeamRunKind.BotMain && !t0.Quitada && VisibleEnCorte(t0, vano, xc))
                    : null;
            // This fallback does not skip removed runs and can still yield null, in which case
            // AnadirBarra creates a new Side run.
            t ??= d.Tramos.FirstOrDefault(t0 => t0.Clase == BeamRunKind.Side && VisibleEnCorte(t0, vano, xc));
            // The clamp radius comes from the target run, or from DiametroNuevo when there is no
            // run.
            double rad = (t?.DiametroFt ?? DiametroDe(d, DiametroNuevo)) / 2;
            // Half-width minus cover, stirrup and radius, floored at zero so that a too-narrow
            // section pins the bar to the centre line.
            double maxLat = Math.Max(0, sec.Ancho / 2 - d.CoverFt - d.EstriboDiametroFt - rad);
            double abajo = sec.Abajo + d.CoverFt + d.EstriboDiametroFt + rad, arriba = sec.Arriba - d.CoverFt - d.EstriboDiametroFt - rad;
            double grid = 0.016404199475065617;
            // Snapping happens before clamping, so a bar pressed against a limit may sit off the
            // grid.
            lat = Acotar(Math.Round(lat / grid) * grid, -maxLat, maxLat);
            // In a too-shallow section abajo can exceed arriba, so the bounds are ordered before
            // clamping.
            u = Acotar(Math.Round(u / grid) * grid, Math.Min(abajo, arriba), Math.Max(abajo, arriba));
            return (lat, u, t);
        }

        /// <summary>
        /// Draws the section title and three cut pills, storing each pill's rectangle in _pildoras
        /// so SeccionAbajo and SeccionMover can hit-test them. The pill at index _corte is drawn
        /// white and bold on the selection brush.
        /// </summary>
        private void Encabezado(DrawingContext dc, int v)
        {
            // v is zero-based, so the title shows v + 1.
            var titulo = Formato(string.Format(Lang.Get("Beam_SectionTitle"), v + 1), 11.5, TextBrush, true);
            dc.DrawText(titulo, new Point(10, 8));
            string[] cortes = { Lang.Get("Beam_CutLeft"), Lang.Get("Beam_CutCenter"), Lang.Get("Beam_CutRight") };
            double x = 10 + titulo.Width + 12;
            for (int c = 0; c < 3; c++)
            {
                bool sel = c == _corte;
                var pil = Formato(cortes[c], 10, sel ? Brushes.White : TextBrush, sel);
                var rect = new Rect(x, 8, pil.Width + 16, pil.Height + 4);
                dc.DrawRoundedRectangle(sel ? SeleccionBrush : PildoraFondo, null, rect, rect.Height / 2, rect.Height / 2);
                dc.DrawText(pil, new Point(rect.X + 8, rect.Y + 2));
                _pildoras[c] = rect;
                // The next pill starts 5 px right of this one.
                x = rect.Right + 5;
            }
        }

        /// <summary>
        /// Returns the bar nearest p within its pick radius across all runs visible at the cut,
        /// including removed runs. The radius is max(7, screen radius + 3); for example, a 0.1 ft
        /// bar at _scale 100 gives 5 + 3 = 8 px. Because the test is strict, an equally near later
        /// bar does not replace the first one found.
        /// </summary>
        private (int Clase, int Indice)? BarraSeccionEn(BeamPreviewData d, Point p)
        {
            int vano = VanoSeccion(d);
            double xc = XCorte(d, vano);
            (int, int)? mejor = null;
            double mejorD = double.MaxValue;
            for (int ti = 0; ti < d.Tramos.Count; ti++)
            {
                var t = d.Tramos[ti];
                if (!VisibleEnCorte(t, vano, xc)) continue;
                var pos = BarrasDe(d, t);
                double umbral = Math.Max(7, t.DiametroFt / 2 * _scale + 3);
                for (int k = 0; k < pos.Count; k++)
                {
                    // A bar's height at the cut is its run's height there plus its own Dz offset.
                    double dist = (p - APantalla(pos[k].Lat, AlturaEn(t, xc) + pos[k].Dz)).Length;
                    if (dist > umbral || dist >= mejorD) continue;
                    mejorD = dist;
                    mejor = (ti, k);
                }
            }
            return mejor;
        }

        /// <summary>
        /// Scans ties from last to first, so the most recently added tie wins when ties overlap.
        /// Returns -1 on a miss.
        /// </summary>
        private int GrapaEn(BeamPreviewData d, Point p)
        {
            int vano = VanoSeccion(d);
            double xc = XCorte(d, vano);
            for (int gi = d.Grapas.Count - 1; gi >= 0; gi--)
            {
                var g = d.Grapas[gi];
                var pts = PuntosGrapa(d, g, vano, xc);
                // A null result means the tie does not appear at this cut.
                if (pts is null) continue;
                if (g.Tipo == TieType.ClosedStirrup)
                {
                    var rect = RectGrapa(pts, DiametroGrapa(d, g));
                    // A closed stirrup is picked only near its outline, within 5 px; clicks inside
                    // the rectangle do not count.
                    double dist = Math.Min(Math.Min(DistanciaSegmento(p, rect.TopLeft, rect.TopRight),
                        DistanciaSegmento(p, rect.TopRight, rect.BottomRight)),
                        Math.Min(DistanciaSegmento(p, rect.BottomRight, rect.BottomLeft),
                        DistanciaSegmento(p, rect.BottomLeft, rect.TopLeft)));
                    if (dist <= 5) return gi;
                }
                else if (DistanciaSegmento(p, APantalla(pts[0].Lat, pts[0].Alt),
                    APantalla(pts[1].Lat, pts[1].Alt)) <= 5)
                    return gi;
            }
            return -1;
        }

        /// <summary>
        /// Handles a left press with this precedence: a cut pill, panning when joins are disabled,
        /// placing a bar with the Barra tool on empty space, toggling bars for the tie tools,
        /// pressing a bar to select, move or copy it, picking a tie, and otherwise starting a box
        /// selection.
        /// </summary>
        private void SeccionAbajo(BeamPreviewData d, Point p)
        {
            for (int i = 0; i < _pildoras.Length; i++)
            {
                if (!_pildoras[i].Contains(p)) continue;
                // Changing the cut invalidates the indices of everything selected, so the
                // selection is cleared.
                _corte = i;
                _selBarras.Clear();
                _selGrapa = -1;
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
                return;
            }
            if (!PermitirUniones) { IniciarPaneo(p); return; }
            var hit = BarraSeccionEn(d, p);
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (Herramienta == BeamSectionTool.Barra && hit is null)
            {
                AnadirBarra(d, p);
                return;
            }
            if (Herramienta is BeamSectionTool.Estribo or BeamSectionTool.Omega or BeamSectionTool.Cerrado or BeamSectionTool.Angulo && hit is (int hti, int hbi))
            {
                if (d.Tramos[hti].Quitada) return;
                // Remove returns false when the pair is absent, which makes this a toggle.
                if (!_selBarras.Remove((hti, hbi))) _selBarras.Add((hti, hbi));
                _selGrapa = -1;
                // Other tie tools create the tie once two bars are picked; Cerrado keeps
                // collecting bars until AnadirEstriboCerrado is called.
                if (Herramienta != BeamSectionTool.Cerrado && _selBarras.Count == 2)
                    CrearGrapa(d, TipoDeHerramienta());
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
                return;
            }
            if (hit is (int ti, int bi))
            {
                _selGrapa = -1;
                if (ctrl)
                {
                    if (!_selBarras.Remove((ti, bi))) _selBarras.Add((ti, bi));
                    SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                    InvalidateVisual();
                    return;
                }
                // Pressing a bar that is already selected keeps the multi-selection, so the whole
                // group drags together.
                if (!_selBarras.Contains((ti, bi)))
                {
                    _selBarras.Clear();
                    _selBarras.Add((ti, bi));
                }
                // A removed run can be selected but not dragged.
                if (d.Tramos[ti].Quitada) { SeleccionCambiada?.Invoke(this, EventArgs.Empty); InvalidateVisual(); return; }
                _selBarras.RemoveAll(s => d.Tramos[s.Tramo].Quitada);
                // Materializar runs before RecordarOrigen reads t.Barras, which skips indices past
                // the list.
                foreach (var (tj, _) in _selBarras) Materializar(d, d.Tramos[tj]);
                // Shift duplicates the selection first, so the drag moves the copies and leaves
                // the originals in place.
                if (shift) CopiarSeleccion(d);
                _copiando = shift;
                _moviendo = true;
                _movidoSec = false;
                _inicioSec = _puntoSec = p;
                // Taken after copying so that the snapshot refers to the copies.
                RecordarOrigen(d);
                CaptureMouse();
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
                return;
            }
            int gh = GrapaEn(d, p);
            if (gh >= 0)
            {
                _selGrapa = gh;
                _selBarras.Clear();
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
                return;
            }
            // Ctrl keeps the current selection so the box adds to it.
            if (!ctrl) _selBarras.Clear();
            _selGrapa = -1;
            _bandeando = true;
            _inicioSec = _puntoSec = p;
            CaptureMouse();
            SeleccionCambiada?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>
        /// Records each selected bar's starting Lat and Dz. DesplazarSeleccion applies the total
        /// drag offset to these values rather than to the current ones, so snapping never
        /// accumulates.
        /// </summary>
        private void RecordarOrigen(BeamPreviewData d)
        {
            _origenMov.Clear();
            foreach (var (ti, bi) in _selBarras)
            {
                var t = d.Tramos[ti];
                if (bi < t.Barras.Count) _origenMov.Add((ti, bi, t.Barras[bi].Lat, t.Barras[bi].Dz));
            }
        }

        private void SeccionMover(BeamPreviewData d, Point p)
        {
            _puntoSec = p;
            if (_moviendo)
            {
                var total = p - _inicioSec;
                // A 3 px dead zone keeps a plain click from moving bars; once crossed, every later
                // move applies.
                if (!_movidoSec && total.Length < 3) return;
                _movidoSec = true;
                // Screen Y is inverted to get a height change.
                DesplazarSeleccion(d, total.X / _scale, -total.Y / _scaleY, true);
                return;
            }
            if (_bandeando) { InvalidateVisual(); return; }
            var bajo = PermitirUniones ? BarraSeccionEn(d, p) : null;
            bool sobrePildora = _pildoras.Any(r => r.Contains(p));
            var prev = _sobre;
            _sobre = bajo;
            // The cursor shows SizeAll over a bar for the select and move tools, Hand over pills,
            // bars with other tools, and ties, and Cross for placing bars.
            Cursor = sobrePildora ? Cursors.Hand
                : !PermitirUniones ? Cursors.Arrow
                : bajo is not null
                    ? Herramienta is BeamSectionTool.Seleccion or BeamSectionTool.Mover ? Cursors.SizeAll : Cursors.Hand
                    : Herramienta == BeamSectionTool.Barra ? Cursors.Cross
                    : GrapaEn(d, p) < 0 ? Cursors.Arrow : Cursors.Hand;
            // With the Barra tool every move repaints, so the drawing follows the pointer.
            if (bajo != prev || Herramienta == BeamSectionTool.Barra) InvalidateVisual();
        }

        private void SeccionArriba(BeamPreviewData d, Point p, MouseButton boton)
        {
            // A right release only opens the section menu, and only when joins are enabled.
            if (boton == MouseButton.Right) { if (PermitirUniones) MenuSeccion(d, p); return; }
            if (_moviendo)
            {
                _moviendo = false;
                // A shift-press without a drag discards its copies without invoking TramosCambiados; otherwise
                // TramosCambiados fires when something moved or was copied.
                if (_copiando && !_movidoSec) QuitarCopias(d);
                else if (_movidoSec || _copiando) TramosCambiados?.Invoke(this, EventArgs.Empty);
                _copiando = false;
                _movidoSec = false;
                InvalidateVisual();
                return;
            }
            if (_bandeando)
            {
                _bandeando = false;
                var rect = new Rect(_inicioSec, p);
                // A box under 3 px in both directions adds nothing, leaving whatever the press
                // left selected.
                if (rect.Width > 3 || rect.Height > 3)
                {
                    int vano = VanoSeccion(d);
                    double xc = XCorte(d, vano);
                    for (int ti = 0; ti < d.Tramos.Count; ti++)
                    {
                        var t = d.Tramos[ti];
                        if (t.Quitada || !VisibleEnCorte(t, vano, xc)) continue;
                        var pos = BarrasDe(d, t);
                        for (int k = 0; k < pos.Count; k++)
                            if (rect.Contains(APantalla(pos[k].Lat, AlturaEn(t, xc) + pos[k].Dz))
                                && !_selBarras.Contains((ti, k))) _selBarras.Add((ti, k));
                    }
                }
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
            }
        }
        /// <summary>
        /// Moves each snapshotted bar to its origin plus (dLat, dU), optionally snapping to the
        /// grid, and clamps it within cover, stirrup and radius as in DestinoBarraNueva. Dz is
        /// stored relative to the run's height at the cut. For example, lat0 0.10 with dLat 0.05
        /// gives 0.15, which is then snapped and clamped to ±maxLat. Entries whose run or bar no
        /// longer exists are skipped.
        /// </summary>
        private void DesplazarSeleccion(BeamPreviewData d, double dLat, double dU, bool rejilla)
        {
            int vano = VanoSeccion(d);
            var sec = SeccionDe(d, vano);
            double xc = XCorte(d, vano), grid = 0.016404199475065617;
            foreach (var (ti, bi, lat0, dz0) in _origenMov)
            {
                if (ti >= d.Tramos.Count) continue;
                var t = d.Tramos[ti];
                if (bi >= t.Barras.Count) continue;
                double rad = t.DiametroFt / 2;
                double maxLat = Math.Max(0, sec.Ancho / 2 - d.CoverFt - d.EstriboDiametroFt - rad);
                double baseZ = AlturaEn(t, xc);
                double abajo = sec.Abajo + d.CoverFt + d.EstriboDiametroFt + rad;
                double arriba = sec.Arriba - d.CoverFt - d.EstriboDiametroFt - rad;
                double lat = lat0 + dLat, u = baseZ + dz0 + dU;
                if (rejilla) { lat = Math.Round(lat / grid) * grid; u = Math.Round(u / grid) * grid; }
                t.Barras[bi].Lat = Acotar(lat, -maxLat, maxLat);
                t.Barras[bi].Dz = Acotar(u, Math.Min(abajo, arriba), Math.Max(abajo, arriba)) - baseZ;
                t.Editada = true;
            }
            InvalidateVisual();
        }

        private void CopiarSeleccion(BeamPreviewData d)
        {
            var nuevo = new List<(int, int)>();
            foreach (var (ti, bi) in _selBarras)
            {
                var t = d.Tramos[ti];
                Materializar(d, t);
                if (bi >= t.Barras.Count) continue;
                // Copies go at the end of the list, so the indices of existing bars and ties stay
                // valid.
                t.Barras.Add(t.Barras[bi].Copia());
                t.Cuantas = t.Barras.Count;
                t.Editada = true;
                nuevo.Add((ti, t.Barras.Count - 1));
            }
            _selBarras.Clear();
            // The selection now points at the copies, not the originals.
            _selBarras.AddRange(nuevo);
        }
        private void QuitarCopias(BeamPreviewData d)
        {
            // Highest indices are removed first, so earlier removals do not shift the indices
            // still pending.
            foreach (var (ti, bi) in _selBarras.OrderByDescending(s => s.Indice).ToList())
            {
                var t = d.Tramos[ti];
                if (bi < t.Barras.Count) t.Barras.RemoveAt(bi);
                t.Cuantas = t.Barras.Count;
            }
            _selBarras.Clear();
            SeleccionCambiada?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds one bar at the snapped click position and selects it. When no run qualifies, it
        /// creates a full-length Side run with Vano -1, using DiametroNuevo or the first TiposBarra
        /// entry, at the mid-height of span 0's section.
        /// </summary>
        private void AnadirBarra(BeamPreviewData d, Point p)
        {
            int vano = VanoSeccion(d);
            var sec = SeccionDe(d, vano);
            double xc = XCorte(d, vano);
            var (lat, u, destino) = DestinoBarraNueva(d, sec, p);
            BeamBarRun t = destino;
            if (t is null)
            {
                string dia = string.IsNullOrWhiteSpace(DiametroNuevo)
                    ? TiposBarra.FirstOrDefault() ?? "" : DiametroNuevo;
                var sec0 = SeccionDe(d, 0);
                t = new BeamBarRun
                {
                    Clase = BeamRunKind.Side, Vano = -1, Desde = 0, Hasta = d.Largo,
                    Tipo = dia, DiametroFt = DiametroDe(d, dia), Altura = (sec0.Abajo + sec0.Arriba) / 2,
                    Editada = true
                };
                // The new run goes right after the last span-less run, or at index 0 if there is
                // none. This shifts later run indices, so the selections that hold them are
                // cleared.
                d.Tramos.Insert(d.Tramos.FindLastIndex(u0 => u0.Vano < 0) + 1, t);
                _seleccion = null;
                _barraSel = -1;
                _selGrapa = -1;
            }
            // Adding a bar to a removed run brings the run back.
            t.Quitada = false;
            Materializar(d, t);
            t.Barras.Add(new BeamBarPos { Lat = lat, Dz = u - AlturaEn(t, xc) });
            t.Editada = true;
            t.Cuantas = t.Barras.Count;
            _selBarras.Clear();
            _selBarras.Add((d.Tramos.IndexOf(t), t.Barras.Count - 1));
            SeleccionCambiada?.Invoke(this, EventArgs.Empty);
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>
        /// Builds a tie from the selected bars, referring to them by Clase, Vano and Indice rather
        /// than by run index. Ties other than closed stirrups use only the first two bars, and
        /// fewer than two bars creates nothing. The new tie becomes the selection.
        /// </summary>
        private void CrearGrapa(BeamPreviewData d, TieType tipo)
        {
            var refs = _selBarras.Select(s => new BeamBarRefDef
                { Clase = d.Tramos[s.Tramo].Clase, Vano = d.Tramos[s.Tramo].Vano, Indice = s.Indice }).ToList();
            if (tipo != TieType.ClosedStirrup) refs = refs.Take(2).ToList();
            if (refs.Count < 2) return;
            d.Grapas.Add(new BeamTieDef
            {
                Tipo = tipo, Vano = VanoSeccion(d),
                TodosLosTramos = GrapaEnTodos && refs.All(r => r.Vano < 0),
                Diametro = DiametroNuevo, Barras = refs
            });
            _selBarras.Clear();
            _selGrapa = d.Grapas.Count - 1;
            SeleccionCambiada?.Invoke(this, EventArgs.Empty);
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>
        /// Returns false unless the view is in section mode and at least two selected bars still
        /// exist. It also returns false when all those bars coincide within 1e-3 in both lateral
        /// position and height. Two bars at the same Lat but different heights are accepted.
        /// </summary>
        public bool AnadirEstriboCerrado()
        {
            if (Data is not { } d || Modo != BeamViewMode.Section || _selBarras.Count < 2) return false;
            int vano = VanoSeccion(d);
            double x = XCorte(d, vano);
            var pts = _selBarras.Where(s => s.Tramo < d.Tramos.Count && s.Indice < BarrasDe(d, d.Tramos[s.Tramo]).Count)
                .Select(s => (Lat: BarrasDe(d, d.Tramos[s.Tramo])[s.Indice].Lat,
                    V: AlturaEn(d.Tramos[s.Tramo], x) + BarrasDe(d, d.Tramos[s.Tramo])[s.Indice].Dz)).ToList();
            if (pts.Count < 2) return false;
            double eps = 1e-3;
            if (pts.Max(q => q.Lat) - pts.Min(q => q.Lat) < eps
                && pts.Max(q => q.V) - pts.Min(q => q.V) < eps) return false;
            CrearGrapa(d, TieType.ClosedStirrup);
            return true;
        }

        public void QuitarRefuerzoAdicional()
        {
            // Removes every tie; when there are none it does nothing and raises no events.
            if (Data is not { } d || d.Grapas.Count == 0) return;
            d.Grapas.Clear();
            _selGrapa = -1;
            SeleccionCambiada?.Invoke(this, EventArgs.Empty);
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        private void BorrarSeleccionSeccion(BeamPreviewData d)
        {
            // A selected tie is deleted in preference to any selected bars.
            if (_selGrapa >= 0 && _selGrapa < d.Grapas.Count)
            {
                d.Grapas.RemoveAt(_selGrapa);
                _selGrapa = -1;
                SeleccionCambiada?.Invoke(this, EventArgs.Empty);
                TramosCambiados?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
                return;
            }
            if (_selBarras.Count == 0) return;
            foreach (var grupo in _selBarras.GroupBy(s => s.Tramo).ToList())
            {
                if (grupo.Key >= d.Tramos.Count) continue;
                var t = d.Tramos[grupo.Key];
                Materializar(d, t);
                // Deletes from high index to low, so the indices still to be processed stay valid
                // while AjustarGrapas renumbers the ties.
                foreach (int k in grupo.Select(s => s.Indice).OrderByDescending(k => k))
                {
                    if (k >= t.Barras.Count) continue;
                    t.Barras.RemoveAt(k);
                    AjustarGrapas(d, t, k);
                }
                // A main run left empty is marked removed; an empty Side run stays as an edited
                // run with no bars.
                if (t.Barras.Count == 0 && t.Clase != BeamRunKind.Side)
                {
                    t.Quitada = true;
                    t.Editada = false;
                }
                else
                    t.Editada = true;
                t.Cuantas = t.Barras.Count;
            }
            _selBarras.Clear();
            SeleccionCambiada?.Invoke(this, EventArgs.Empty);
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>
        /// Drops every tie that referenced the deleted bar k and shifts down tie references above k
        /// in runs with the same Clase and Vano. For example, a reference to index 3 becomes 2 when
        /// k is 1.
        /// </summary>
        private static void AjustarGrapas(BeamPreviewData d, BeamBarRun t, int k)
        {
            d.Grapas.RemoveAll(g => g.Barras.Any(
                b => b.Clase == t.Clase && b.Vano == t.Vano && b.Indice == k));
            foreach (var g in d.Grapas)
                foreach (var b in g.Barras)
                    if (b.Clase == t.Clase && b.Vano == t.Vano && b.Indice > k) b.Indice--;
        }

        /// <summary>
        /// Clears the run's explicit bars and edited flag, and drops every tie that touches any bar
        /// of the same Clase and Vano.
        /// </summary>
        private void RestablecerReparto(BeamPreviewData d, BeamBarRun t)
        {
            t.Editada = false;
            t.Barras.Clear();
            d.Grapas.RemoveAll(g => g.Barras.Any(b => b.Clase == t.Clase && b.Vano == t.Vano));
            _selBarras.Clear();
            _selGrapa = -1;
            SeleccionCambiada?.Invoke(this, EventArgs.Empty);
            TramosCambiados?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }
    }
}
