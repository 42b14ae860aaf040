/*
 * Exports the document for coordination by trying NWC, then IFC, then FBX, and returns the first
 * format that leaves a newly written, non-empty file on disk. Each attempt writes folder/fileName plus its
 * extension, checks the file size and times itself. It turns any exception into a failed result,
 * so only a bad folder argument or a failure to create the folder escapes Export. Ok and Fail
 * build the two result shapes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.RevitNavisworks;

namespace MelmeBex.Services.RevitNavisworks
{
    /// <summary>
    /// In-process model conversion pipeline using direct Revit API calls
    /// with a priority chain:
    ///   1. NWC — best fidelity for Navisworks when the export assembly is available
    ///   2. IFC — universal fallback (Revit 2025 native Document.Export overload)
    ///   3. FBX — last resort, exported from the first non-template 3D view
    /// </summary>
    public sealed class NavisworksExportService
    {
        private readonly Document _doc;

        public NavisworksExportService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Last write time of the file, or DateTime.MinValue when there is none, so a file left by
        /// an earlier run does not count as the output of this one.
        /// </summary>
        private static DateTime Escrito(string path) =>
            File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

        private static string SanitizeFileName(string name)
        {
            // Each invalid file-name character becomes '_', so "A:B" becomes "A_B", and
            // surrounding spaces are trimmed.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        public NavisExportResult Export(
            string outputFolder, string fileName,
            bool includeLinks, bool exportElementIds)
        {
            if (string.IsNullOrWhiteSpace(outputFolder))
                throw new ArgumentException("Output folder is required.", nameof(outputFolder));

            // Creates the folder if it is missing and does nothing if it already exists.
            Directory.CreateDirectory(outputFolder);
            // The name comes from the caller, otherwise from the document title, otherwise
            // "model". Its extension is removed, so "Tower.rvt" gives "Tower".
            fileName = SanitizeFileName(Path.GetFileNameWithoutExtension(
                string.IsNullOrWhiteSpace(fileName)
                    ? (string.IsNullOrEmpty(_doc.Title) ? "model" : _doc.Title)
                    : fileName));
            // Guards names that end up empty: ".nwc", for example, loses its extension and leaves
            // nothing.
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "model";

            // A later format is tried only when the earlier one fails. Earlier failure messages
            // are not passed on, and only the final generic message reaches the caller.
            var nwc = TryExportNwc(outputFolder, fileName, includeLinks, exportElementIds);
            if (nwc.Success) return nwc;

            var ifc = TryExportIfc(outputFolder, fileName);
            if (ifc.Success) return ifc;

            var fbx = TryExportFbx(outputFolder, fileName);
            if (fbx.Success) return fbx;

            return Fail(Localization.Lang.Get("NAV_MsgSinFormato"));
        }

        // --- 1. NWC ---
        private NavisExportResult TryExportNwc(string folder, string fileName,
            bool includeLinks, bool exportElementIds)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Exports the whole model in shared coordinates, split by level, with all
                // parameters and element properties. Links and element ids follow the caller's
                // flags.
                var opts = new NavisworksExportOptions
                {
                    ExportScope = NavisworksExportScope.Model,
                    Coordinates = NavisworksCoordinates.Shared,
                    ExportLinks = includeLinks,
                    ExportElementIds = exportElementIds,
                    ConvertElementProperties = true,
                    ExportRoomGeometry = false,
                    ExportRoomAsAttribute = true,
                    ExportUrls = false,
                    ExportParts = false,
                    ConvertLights = false,
                    FindMissingMaterials = false,
                    DivideFileIntoLevels = true,
                    Parameters = NavisworksParameters.All
                };
                string outputPath = Path.Combine(folder, fileName + ".nwc");
                var antes = Escrito(outputPath);
                _doc.Export(folder, fileName, opts);
                sw.Stop();

                // Success is judged by the file on disk, because the export call can return
                // without writing one. A missing or zero-byte file, or one left unchanged by an
                // earlier run, moves on to IFC.
                long size = Escrito(outputPath) != antes ? new FileInfo(outputPath).Length : 0;
                if (size == 0)
                {
                    Helpers.RevitNavisworks.RevitNavisworksLogger.Info(
                        "NWC no disponible (exportador ausente) — se probará IFC/FBX.");
                    return Fail("NWC exporter not available");
                }

                Helpers.RevitNavisworks.RevitNavisworksLogger.Info(
                    $"NWC exported: {outputPath} ({size} bytes, {sw.ElapsedMilliseconds}ms)");
                return Ok(outputPath, size, sw.Elapsed);
            }
            catch (Exception ex)
            {
                Helpers.RevitNavisworks.RevitNavisworksLogger.Info(
                    $"NWC no disponible ({ex.Message}) — se probará IFC/FBX.");
                return Fail("NWC: " + ex.Message);
            }
        }

        // --- 2. IFC ---
        private NavisExportResult TryExportIfc(string folder, string fileName)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Writes IFC 2x3 Coordination View 2.0 with base quantities.
                var opts = new IFCExportOptions
                {
                    FileVersion = IFCVersion.IFC2x3CV2,
                    ExportBaseQuantities = true
                };
                string outputPath = Path.Combine(folder, fileName + ".ifc");
                var antes = Escrito(outputPath);
                _doc.Export(folder, fileName, opts);
                sw.Stop();

                long size = Escrito(outputPath) != antes ? new FileInfo(outputPath).Length : 0;
                // Same on-disk check as for NWC. A zero size falls through to FBX.
                if (size == 0) return Fail("IFC produced no file");

                Helpers.RevitNavisworks.RevitNavisworksLogger.Info(
                    $"IFC exported: {outputPath} ({size} bytes, {sw.ElapsedMilliseconds}ms)");
                return Ok(outputPath, size, sw.Elapsed);
            }
            catch (Exception ex)
            {
                Helpers.RevitNavisworks.RevitNavisworksLogger.Error("IFC export failed", ex);
                return Fail("IFC: " + ex.Message);
            }
        }

        // --- 3. FBX ---
        private NavisExportResult TryExportFbx(string folder, string fileName)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // FBX export requires a 3D view to export from
                var view3d = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => v != null && !v.IsTemplate);

                if (view3d == null)
                    return Fail("No hay una vista 3D disponible para exportar FBX.");

                var viewSet = new ViewSet();
                viewSet.Insert(view3d);

                var opts = new FBXExportOptions();
                string outputPath = Path.Combine(folder, fileName + ".fbx");
                var antes = Escrito(outputPath);
                // The FBX export needs a view set, so this overload receives the single view.
                _doc.Export(folder, fileName, viewSet, opts);
                sw.Stop();

                long size = Escrito(outputPath) != antes ? new FileInfo(outputPath).Length : 0;
                // An empty or missing FBX file leads Export to its generic failure message.
                if (size == 0) return Fail("FBX produced no file");

                Helpers.RevitNavisworks.RevitNavisworksLogger.Info(
                    $"FBX exported: {outputPath} ({size} bytes, {sw.ElapsedMilliseconds}ms)");
                return Ok(outputPath, size, sw.Elapsed);
            }
            catch (Exception ex)
            {
                Helpers.RevitNavisworks.RevitNavisworksLogger.Error("FBX export failed", ex);
                return Fail("FBX: " + ex.Message);
            }
        }

        /// <summary>
        /// A success result leaves ErrorMessage unset. A failure result leaves Duration at its
        /// default.
        /// </summary>
        private static NavisExportResult Ok(string path, long size, TimeSpan dur) => new NavisExportResult
        {
            Success = true, OutputPath = path, FileSizeBytes = size, Duration = dur
        };

        private static NavisExportResult Fail(string message) => new NavisExportResult
        {
            Success = false, OutputPath = "", FileSizeBytes = 0, ErrorMessage = message
        };
    }
}
