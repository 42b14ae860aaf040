/*
 * Wraps four frame-object calls on the connected analysis model, each checking the connection
 * first and turning the call's status code into a bool: zero means success, and any exception
 * becomes false after logging.
 */
using MelmeBex.Helpers.RevitETABS;
using System;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        public bool SetFrameSection(string label, string sectionName)
        {
            // Called outside the try, so a failure to connect reaches the caller instead of
            // becoming false.
            EnsureConnected();
            try
            {
                return (int)_sapModel.FrameObj.SetSection(label, sectionName, 0, 0.0, 0.0) == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"SetFrameSection '{label}' error: {ex.Message}");
                return false;
            }
        }

        public bool SetFrameAngle(string label, double grados)
        {
            EnsureConnected();
            try
            {
                return (int)_sapModel.FrameObj.SetLocalAxes(label, grados, 0) == 0;
            }
            catch (Exception ex)
            {
                // Failures here are logged at debug level only, unlike the other edits.
                RevitETABSLogger.Debug($"SetFrameAngle '{label}': {ex.Message}");
                return false;
            }
        }

        public bool DeleteFrame(string label)
        {
            EnsureConnected();
            try
            {
                return (int)_sapModel.FrameObj.Delete(label, 0) == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"DeleteFrame '{label}' error: {ex.Message}");
                return false;
            }
        }

        public bool FrameExists(string label)
        {
            EnsureConnected();
            try
            {
                // Existence is judged by whether reading the end points succeeds; the point names
                // are thrown away.
                string p1 = "", p2 = "";
                return (int)_sapModel.FrameObj.GetPoints(label, ref p1, ref p2) == 0;
            }
            catch { return false; }
        }
    }
}
