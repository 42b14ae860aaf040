/*
 * Reads three kinds of analysis results from the connected model (story drifts, base reactions,
 * and frame forces at stations along one frame) and turns each row into a model object. All three
 * methods follow the same sequence: they call EnsureConnected, call SetupResults with the load
 * case, make one results query that fills arrays through ref parameters, and then copy each row
 * into a result array. A nonzero return code gives an empty array and is not logged. Any exception
 * thrown inside the try block is logged and also gives an empty array.
 */
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;
using System;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        // ─────────────────────────────────────────────────────────────────────
        // Derivas de entrepiso
        // ─────────────────────────────────────────────────────────────────────

        public StoryDriftResult[] GetStoryDrifts(string loadCase)
        {
            // EnsureConnected runs before the try block, so any exception it throws is not caught
            // here and goes to the caller.
            EnsureConnected();
            // When TienePisos is false, the method returns early, before SetupResults or any
            // results query runs.
            if (!_producto.TienePisos) return Array.Empty<StoryDriftResult>();

            try
            {
                // SetupResults runs inside the try block, right before the query, so any exception
                // it throws is logged and produces an empty array.
                SetupResults(loadCase);

                int    ret  = 0;
                int    numR = 0;
                // Each output array starts as an empty array rather than null, which gives the ref
                // parameters a valid starting value. The loop below depends on the query filling
                // every array with at least numR entries.
                string[] stories   = Array.Empty<string>();
                string[] labels    = Array.Empty<string>();
                string[] stepTypes = Array.Empty<string>();
                double[] stepNums  = Array.Empty<double>();
                string[] dirs      = Array.Empty<string>();
                string[] locs      = Array.Empty<string>();
                double[] drifts    = Array.Empty<double>();
                double[] disps     = Array.Empty<double>();

                // The query reports its status in its return value instead of throwing, so a zero
                // return is the only path to the copy loop.
                ret = (int)_sapModel.Results.StoryDrifts(
                    ref numR, ref stories, ref labels,
                    ref stepTypes, ref stepNums, ref dirs,
                    ref drifts, ref locs, ref disps);

                if (ret != 0) return Array.Empty<StoryDriftResult>();

                // numR sets the length of the result array. For example, numR = 3 builds rows from
                // indexes 0, 1 and 2. If numR = 0, the method returns an empty array.
                var results = new StoryDriftResult[numR];
                for (int i = 0; i < numR; i++)
                {
                    // LoadCase comes from the returned labels column, not from the loadCase
                    // argument. stepTypes and stepNums are received but not copied into the
                    // result.
                    results[i] = new StoryDriftResult
                    {
                        StoryName     = stories[i],
                        LoadCase      = labels[i],
                        Direction     = dirs[i],
                        DriftRatio    = drifts[i],
                        DisplacementM = disps[i],
                        Location      = locs[i]
                    };
                }
                return results;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"GetStoryDrifts error: {ex.Message}");
                return Array.Empty<StoryDriftResult>();
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Reacciones en la base
        // ─────────────────────────────────────────────────────────────────────

        public BaseReaction[] GetBaseReactions(string loadCase)
        {
            EnsureConnected();
            try
            {
                // This call has no TienePisos check, so reactions are queried even where
                // GetStoryDrifts would return early.
                SetupResults(loadCase);

                int    nR = 0;
                string[] cases = Array.Empty<string>();
                string[] steps = Array.Empty<string>();
                double[] stepNums = Array.Empty<double>();
                double[] fx = Array.Empty<double>();
                double[] fy = Array.Empty<double>();
                double[] fz = Array.Empty<double>();
                double[] mxR = Array.Empty<double>();
                double[] myR = Array.Empty<double>();
                double[] mzR = Array.Empty<double>();
                double gx = 0d;
                double gy = 0d;
                double gz = 0d;

                int ret = (int)_sapModel.Results.BaseReact(
                    ref nR, ref cases, ref steps, ref stepNums,
                    ref fx, ref fy, ref fz,
                    ref mxR, ref myR, ref mzR,
                    ref gx, ref gy, ref gz);

                // The values in fx through mzR are copied as returned, with no unit conversion,
                // even though the target fields are named KN and KNm.
                if (ret != 0) return Array.Empty<BaseReaction>();

                var results = new BaseReaction[nR];
                for (int i = 0; i < nR; i++)
                {
                    results[i] = new BaseReaction
                    {
                        LoadCase = cases[i],
                        FxKN     = fx[i],
                        FyKN     = fy[i],
                        FzKN     = fz[i],
                        MxKNm    = mxR[i],
                        MyKNm    = myR[i],
                        MzKNm    = mzR[i]
                    };
                }
                return results;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"GetBaseReactions error: {ex.Message}");
                return Array.Empty<BaseReaction>();
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Fuerzas de frame
        // ─────────────────────────────────────────────────────────────────────

        public MemberForceResult[] GetMemberForces(string frameLabel, string loadCase)
        {
            EnsureConnected();
            try
            {
                SetupResults(loadCase);

                int nR = 0;
                string[] objects     = Array.Empty<string>();
                string[] elmLabels   = Array.Empty<string>();
                double[] objStations = Array.Empty<double>();
                double[] elmStations = Array.Empty<double>();
                string[] cases       = Array.Empty<string>();
                string[] steps       = Array.Empty<string>();
                double[] stepNums    = Array.Empty<double>();
                double[] p           = Array.Empty<double>();
                double[] v2          = Array.Empty<double>();
                double[] v3          = Array.Empty<double>();
                double[] t           = Array.Empty<double>();
                double[] m2          = Array.Empty<double>();
                double[] m3          = Array.Empty<double>();

                // frameLabel is passed to the query together with the literal 0. Each returned row
                // is one station along the frame for one case and step.
                int ret = (int)_sapModel.Results.FrameForce(
                    frameLabel, 0, ref nR, ref objects, ref objStations,
                    ref elmLabels, ref elmStations, ref cases, ref steps, ref stepNums,
                    ref p, ref v2, ref v3, ref t, ref m2, ref m3);

                if (ret != 0) return Array.Empty<MemberForceResult>();

                var results = new MemberForceResult[nR];
                for (int i = 0; i < nR; i++)
                {
                    // FrameLabel is set to the argument on every row, while objects and elmLabels
                    // are ignored. Station uses the object stations, not the element stations.
                    results[i] = new MemberForceResult
                    {
                        FrameLabel   = frameLabel,
                        LoadCase     = cases[i],
                        Station      = objStations[i],
                        AxialPKN     = p [i],
                        ShearV2KN    = v2[i],
                        ShearV3KN    = v3[i],
                        TorsionKNm   = t [i],
                        MomentM2KNm  = m2[i],
                        MomentM3KNm  = m3[i]
                    };
                }
                return results;
            }
            catch (Exception ex)
            {
                // The log message includes the frame label, so failures for different frames can
                // be told apart.
                RevitETABSLogger.Error($"GetMemberForces '{frameLabel}' error: {ex.Message}");
                return Array.Empty<MemberForceResult>();
            }
        }
    }
}
