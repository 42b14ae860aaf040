/*
 * Checks for and creates frame and area section properties in the connected model through its COM
 * API. Creation methods call EnsureConnected first and report failure as false instead of
 * throwing.
 */
using System;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Gestiona la conexión con el programa ETABS vía COM.
    /// </summary>
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        public bool CreateSteelSection(string name, string shapeName, string materialName)
        {
            EnsureConnected();
            // The order of Catalogos sets precedence: the first catalogue whose import returns 0
            // wins, and later ones are never tried.
            foreach (string catalogo in Catalogos)
            {
                try
                {
                    // ImportProp(Name, MatProp, FileName, PropName)
                    int nRet = _sapModel!.PropFrame.ImportProp(
                        name, materialName, catalogo, shapeName);
                    if (nRet == 0) return true;
                }
                catch (Exception ex)
                {
                    // A failing catalogue is only logged, so the loop moves on; false comes back
                    // only after every catalogue fails.
                    Diagnostics2.ErrorLogger.LogException(
                        "RevitETABS", "ETABSConnectionService.CreateSteelSection", ex);
                }
            }
            return false;
        }

        /// <summary>
        /// The name-fetching lambda is handed to EnLista, and GetNameList fills the names array by
        /// ref.
        /// </summary>
        public bool SectionExists(string name) => EnLista(name,
            () => { int n = 0; string[] names = Array.Empty<string>();
                    _sapModel!.PropFrame.GetNameList(ref n, ref names); return names; });

        public bool AreaSectionExists(string name) => EnLista(name,
            () => { int n = 0; string[] names = Array.Empty<string>();
                    _sapModel!.PropArea.GetNameList(ref n, ref names); return names; });

        public bool CreateAreaSection(string name, bool muro, double espesorM, string materialName)
        {
            EnsureConnected();
            try
            {
                // When TienePisos is false, muro is ignored and one shell gets espesorM for both
                // of its thickness arguments.
                if (!_producto.TienePisos)
                {
                    // Shell uniforme por espesor total (valores en m).
                    return _sapModel!.PropArea.SetShell_1(name, 1, true, materialName, 0.0, espesorM, espesorM) == 0;
                }
                return muro
                    ? _sapModel!.PropArea.SetWall(name, 1, 1, materialName, espesorM) == 0
                    : _sapModel!.PropArea.SetSlab(name, 0, 1, materialName, espesorM) == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"CreateAreaSection '{name}' error: {ex.Message}");
                return false;
            }
        }
    }
}
