/*
 * Reads from and writes to the connected analysis model through the shared _sapModel field,
 * treating any nonzero API return code as failure. GetAllShellLabels and CreateRectangularSection
 * call EnsureConnected first, while Seleccionar and LeerSeleccion just return when _sapModel is
 * null. Exceptions never escape these methods: they become empty results, false, or a log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.RevitETABS;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        /// <summary>
        /// Retrieves the area object names from the current ETABS model.
        /// </summary>
        /// <returns>Array of area name strings</returns>
        public string[] GetAllShellLabels()
        {
            EnsureConnected();

            try
            {
                int numberNames = 0;
                string[] areaNames = Array.Empty<string>();
                // A nonzero return or a null array gives an empty array, never null, so callers
                // can iterate without checks.
                int ret = _sapModel!.AreaObj.GetNameList(ref numberNames, ref areaNames);
                if (ret != 0) return Array.Empty<string>();
                return areaNames ?? Array.Empty<string>();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Selects the specified frame and shell elements in ETABS and refreshes the view.
        /// </summary>
        public void Seleccionar(IEnumerable<string> barras, IEnumerable<string> areas)
        {
            if (_sapModel == null) return;

            try
            {
                // Clearing first makes the given names the whole selection rather than adding them
                // to what was already selected.
                _sapModel.SelectObj.ClearSelection();

                foreach (var b in barras)
                {
                    _sapModel.FrameObj.SetSelected(b, true, 0);
                }

                foreach (var a in areas)
                {
                    _sapModel.AreaObj.SetSelected(a, true, 0);
                }

                // The refresh runs only after every name is set, so an exception partway keeps the
                // earlier selections and skips the refresh.
                _sapModel.View.RefreshView(0, false);
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Debug($"Seleccionar: {ex.Message}");
            }
        }

        public CsiSeleccion LeerSeleccion()
        {
            var resultado = new CsiSeleccion();
            if (_sapModel == null) return resultado;

            try
            {
                int numberItems = 0;
                int[] objectTypes = Array.Empty<int>();
                string[] objectNames = Array.Empty<string>();
                int ret = _sapModel.SelectObj.GetSelected(ref numberItems, ref objectTypes, ref objectNames);
                if (ret != 0 || objectNames == null || objectTypes == null) return resultado;

                // The bound is the smallest of the reported count and both array lengths, so a
                // count of 4 with 3 names reads only 3 items.
                for (int i = 0; i < Math.Min(numberItems, Math.Min(objectNames.Length, objectTypes.Length)); i++)
                {
                    // Type code 2 goes to Barras and 5 to Areas; any other code is dropped.
                    if (objectTypes[i] == 2) resultado.Barras.Add(objectNames[i]);
                    else if (objectTypes[i] == 5) resultado.Areas.Add(objectNames[i]);
                }
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Debug($"LeerSeleccion: {ex.Message}");
            }

            return resultado;
        }

        public bool CreateRectangularSection(string name, double depthM, double widthM, string materialName)
        {
            EnsureConnected();
            try
            {
                // Depth is passed before width; only a zero return counts as success.
                int ret = _sapModel!.PropFrame.SetRectangle(name, materialName, depthM, widthM);
                return ret == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"CreateRectangularSection '{name}' error: {ex.Message}");
                return false;
            }
        }
    }
}
