/*
 * Adds fixed supports to base points and diaphragms to horizontal slabs in the connected model,
 * and returns how many of each it assigned. The first block reads every point's global Z into
 * planta and fully restrains unrestrained points at the base elevation. The second block uses
 * planta again, so a failure partway through the first block leaves the second with fewer points.
 * Each block has its own catch, which logs a warning and keeps the counts reached so far, so a
 * support failure does not stop diaphragm assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Helpers.RevitETABS;
using Evvilin.Bridge;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        // ========================================================================
        //                  APOYOS BASE + DIAFRAGMAS AUTOMaTICOS
        // ========================================================================
        public (int apoyos, int diafragmas) AsignarApoyosYDiafragmas(IReadOnlyCollection<string> losas)
        {
            // Confirms the model connection before any _sapModel call.
            EnsureConnected();
            int apoyos = 0;
            int diafragmas = 0;
            var planta = new List<(string Punto, double Cota)>();
            try
            {
                int pc = 0;
                string[] pn = Array.Empty<string>();
                // Only a zero return with a non-null name list fills planta; otherwise planta
                // stays empty for both blocks.
                dynamic pr = _sapModel.PointObj.GetNameList(ref pc, ref pn);
                if ((bool)(pr == 0) && pn != null)
                {
                    foreach (string p in pn)
                    {
                        double cx = 0, cy = 0, cz = 0;
                        if ((bool)(_sapModel.PointObj.GetCoordCartesian(p, ref cx, ref cy, ref cz, "Global") == 0)) planta.Add((p, cz));
                    }
                }
                double cotaBase = ApoyosDiafragmas.CotaBase(planta.Select(p => p.Cota));
                foreach (string p in ApoyosDiafragmas.EnCota(planta, cotaBase))
                {
                    bool[] restr = new bool[6];
                    dynamic rr = _sapModel.PointObj.GetRestraint(p, ref restr);
                    // A point is skipped only when its restraints were read successfully and at
                    // least one of the six is set; a failed read leads to overwriting.
                    if (!(bool)(rr == 0 && (restr ?? Array.Empty<bool>()).Any(v => v)))
                    {
                        // All six degrees of freedom are fixed, and only a successful SetRestraint
                        // increments apoyos.
                        bool[] nuevo = { true, true, true, true, true, true };
                        if ((bool)(_sapModel.PointObj.SetRestraint(p, ref nuevo, 0) == 0)) apoyos++;
                    }
                }
            }
            catch (Exception ex) { RevitETABSLogger.Warn("Apoyos automáticos: " + ex.Message); }

            try
            {
                // Pairs each horizontal slab with the average Z of its readable corner points.
                var losaCota = new List<(string Losa, double Cota)>();
                foreach (string l in losas ?? Array.Empty<string>())
                {
                    int nPts = 0;
                    string[] pts = Array.Empty<string>();
                    dynamic r = _sapModel.AreaObj.GetPoints(l, ref nPts, ref pts);
                    // Slabs whose points cannot be read are skipped without being counted.
                    if ((bool)(r != 0) || pts == null) continue;
                    var cotas = new List<double>();
                    foreach (string p in pts)
                    {
                        double cx = 0, cy = 0, cz = 0;
                        if ((bool)(_sapModel.PointObj.GetCoordCartesian(p, ref cx, ref cy, ref cz, "Global") == 0)) cotas.Add(cz);
                    }
                    if (ApoyosDiafragmas.EsHorizontal(cotas)) losaCota.Add((l, cotas.Average()));
                }
                // With no horizontal slabs, the supports already assigned are still returned.
                if (losaCota.Count == 0) return (apoyos, 0);
                if (_producto.TienePisos)
                {
                    const string diaRigido = "D1";
                    int diaCountPisos = 0;
                    string[] diaListPisos = Array.Empty<string>();
                    _sapModel.Diaphragm.GetNameList(ref diaCountPisos, ref diaListPisos);
                    // The shared rigid diaphragm is created only if no diaphragm with that name
                    // exists, ignoring case.
                    if (diaListPisos == null || !diaListPisos.Contains(diaRigido, StringComparer.OrdinalIgnoreCase))
                    {
                        bool existeRigido = false;
                        _sapModel.Diaphragm.SetDiaphragm(diaRigido, ref existeRigido);
                    }
                    foreach ((string Losa, double Cota) lc in losaCota)
                    {
                        string asignada = string.Empty;
                        dynamic r = _sapModel.AreaObj.GetDiaphragm(lc.Losa, ref asignada);
                        // A slab that already has a diaphragm other than "None" keeps it and is
                        // not counted; a failed read counts as unassigned.
                        if (!(bool)(r == 0 && !string.IsNullOrEmpty(asignada) && !string.Equals(asignada, "None", StringComparison.OrdinalIgnoreCase)))
                        {
                            if ((bool)(_sapModel.AreaObj.SetDiaphragm(lc.Losa, diaRigido) == 0)) diafragmas++;
                        }
                    }
                }
                else
                {
                    // Each slab is passed as three copies of its average elevation, so
                    // CotasDeLosas receives one list of elevations per slab.
                    foreach (double cota in ApoyosDiafragmas.CotasDeLosas(losaCota.Select(lc => (IReadOnlyList<double>)new[] { lc.Cota, lc.Cota, lc.Cota })))
                    {
                        string diaNombre = ApoyosDiafragmas.NombreDiafragmaSap(cota);
                        _sapModel.ConstraintDef.SetDiaphragm(diaNombre, 3, "Global");
                        // Every point in planta at this elevation receives the constraint,
                        // including points that belong to no slab.
                        foreach (string p in ApoyosDiafragmas.EnCota(planta, cota))
                        {
                            string nombre = diaNombre;
                            _sapModel.PointObj.SetConstraint(p, ref nombre, 0, true);
                        }
                        // Counts the slabs within 0.01 of this elevation, so a slab at 3.004
                        // counts toward 3.00 because 0.004 ≤ 0.01.
                        diafragmas += losaCota.Count(lc => Math.Abs(lc.Cota - cota) <= 0.01);
                    }
                }
            }
            catch (Exception ex) { RevitETABSLogger.Warn("Diafragmas automáticos: " + ex.Message); }
            return (apoyos, diafragmas);
        }
    }
}
