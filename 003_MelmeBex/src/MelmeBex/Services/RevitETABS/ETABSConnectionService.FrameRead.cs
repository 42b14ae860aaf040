/*
 * Reads one frame member from the connected analysis model and packs its label, section name and
 * the global coordinates of both end points into a bar record. Any nonzero code from the point or
 * coordinate lookups, or any exception, gives null.
 */
using System;
using Evvilin.Core.Services;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        public CsiBarra? GetFrame(string label)
        {
            EnsureConnected();
            try
            {
                string pi = string.Empty, pj = string.Empty;
                // A nonzero code stops the method before any coordinates are read.
                if (_sapModel.FrameObj.GetPoints(label, ref pi, ref pj) != 0) return null;

                double xi = 0, yi = 0, zi = 0, xj = 0, yj = 0, zj = 0;
                if (_sapModel.PointObj.GetCoordCartesian(pi, ref xi, ref yi, ref zi, "Global") != 0) return null;
                if (_sapModel.PointObj.GetCoordCartesian(pj, ref xj, ref yj, ref zj, "Global") != 0) return null;

                string seccion = string.Empty, material = string.Empty;
                // The material is read here but not kept in the record.
                _sapModel.FrameObj.GetSection(label, ref seccion, ref material);

                return new CsiBarra(label, seccion, xi, yi, zi, xj, yj, zj);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the caller sees just null.
                RevitETABSLogger.Error($"GetFrame '{label}' error: {ex.Message}");
                return null;
            }
        }
    }
}
