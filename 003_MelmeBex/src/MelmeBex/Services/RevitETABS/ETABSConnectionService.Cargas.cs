/*
 * Makes sure the CM and CV load patterns exist, then applies each named load as a distributed
 * frame load or a uniform area load, and returns how many calls succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvilin.Bridge;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        public int AplicarCargas(IReadOnlyCollection<(string etiqueta, CargaPuente carga)> cargas)
        {
            EnsureConnected();
            if (cargas == null || cargas.Count == 0) return 0;
            int aplicadas = 0;
            try
            {
                int numPat = 0;
                string[]? existentes = Array.Empty<string>();
                _sapModel!.LoadPatterns.GetNameList(ref numPat, ref existentes);
                // Names are compared ignoring case, so an existing "cm" also counts as CM.
                var pats = new HashSet<string>(existentes ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                if (!pats.Contains("CM")) _sapModel!.LoadPatterns.Add("CM", 2, 0d, true);
                if (!pats.Contains("CV")) _sapModel!.LoadPatterns.Add("CV", 3, 0d, true);

                var aplicado = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (elemName, carga) in cargas)
                {
                    // Loads with a blank name or a value of zero or less are skipped and not
                    // counted.
                    if (string.IsNullOrEmpty(elemName) || carga.Valor <= 0) continue;
                    string clave = elemName + "|" + carga.Patron;
                    // True only for the first load on each element and pattern pair: the first CM
                    // load on B1 replaces older loads, and a second one adds to it.
                    bool replace = aplicado.Add(clave);
                    int ret = carga.EsLineal
                        ? (int)_sapModel!.FrameObj.SetLoadDistributed(elemName, carga.Patron, 1, 10,
                            carga.Desde, carga.Hasta, carga.Valor, carga.Valor, "Global", true, replace, 0)
                        : (int)_sapModel!.AreaObj.SetLoadUniform(elemName, carga.Patron, carga.Valor, 10,
                            replace, "Global", 0);
                    // Only a return code of zero counts as applied.
                    if (ret == 0) aplicadas++;
                }
            }
            catch (Exception ex) { Helpers.RevitETABS.RevitETABSLogger.Warn("Cargas desde Revit: " + ex.Message); }
            // After an exception, the count covers only the loads applied before it.
            return aplicadas;
        }
    }
}
