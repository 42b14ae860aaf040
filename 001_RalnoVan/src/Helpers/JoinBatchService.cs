/*
 * Joins the geometry of a set of elements pair by pair (every pair of the set, as a matrix), skipping
 * pairs already joined and, when asked, pairs whose boxes do not touch. After each join the cutting
 * order follows the rules. Failures are counted, not raised. Needs an open transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public static class JoinBatchService
    {
        /// <summary>Boxes closer than this (about 3 mm) count as touching.</summary>
        private const double Holgura = 0.01;

        public static void JoinFamiliesMatrixGpt(Document doc, IList<Element> elementos, bool joinGeometry, JoinRules reglas,
            JoinResult resultado, Action<int, int>? progreso, bool soloSiSeTocan)
        {
            if (!joinGeometry) return;
            for (int i = 0; i < elementos.Count; i++)
            {
                for (int j = i + 1; j < elementos.Count; j++)
                {
                    var a = elementos[i]; var b = elementos[j];
                    if (soloSiSeTocan && !SeTocan(a.get_BoundingBox(null), b.get_BoundingBox(null))) continue;
                    try
                    {
                        if (!JoinGeometryUtils.AreElementsJoined(doc, a, b))
                        {
                            JoinGeometryUtils.JoinGeometry(doc, a, b);
                            resultado.Unidos++;
                        }
                        if (reglas.DebeCortar(b, a) && JoinGeometryUtils.IsCuttingElementInJoin(doc, a, b))
                            JoinGeometryUtils.SwitchJoinOrder(doc, a, b);
                    }
                    catch (Exception ex)
                    {
                        resultado.Fallidos++;
                        Log.Debug($"JoinBatchService: {a.Id}/{b.Id}: {ex.Message}");
                    }
                }
                progreso?.Invoke(i + 1, elementos.Count);
            }
        }

        /// <summary>Boxes the host has not given (null) count as touching, so the host decides.</summary>
        private static bool SeTocan(BoundingBoxXYZ? a, BoundingBoxXYZ? b)
        {
            if (a?.Min == null || a.Max == null || b?.Min == null || b.Max == null) return true;
            return a.Min.X <= b.Max.X + Holgura && b.Min.X <= a.Max.X + Holgura
                && a.Min.Y <= b.Max.Y + Holgura && b.Min.Y <= a.Max.Y + Holgura
                && a.Min.Z <= b.Max.Z + Holgura && b.Min.Z <= a.Max.Z + Holgura;
        }
    }
}
