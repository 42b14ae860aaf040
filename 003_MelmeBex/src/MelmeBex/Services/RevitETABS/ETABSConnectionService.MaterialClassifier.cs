/*
 * Defines steel materials in the connected analysis model and looks up its material names,
 * reporting any failure as false or an empty string instead of throwing.
 */
using System;
using System.Linq;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS;

public sealed partial class ETABSConnectionService
{
    public bool CreateSteelMaterial(string name, double fyKPa, double unitWeightKNm3, double eKPa, double poisson)
    {
        EnsureConnected();
        try
        {
            // Only a failure to create the material stops here; the property calls below run only
            // for positive inputs, and their return codes are ignored.
            if (((dynamic)_sapModel).PropMaterial.SetMaterial(name, 1) != 0) return false;
            if (unitWeightKNm3 > 0) ((dynamic)_sapModel).PropMaterial.SetWeightAndMass(name, 1, unitWeightKNm3);
            if (eKPa > 0) ((dynamic)_sapModel).PropMaterial.SetMPIsotropic(name, eKPa, poisson > 0 ? poisson : 0.30, 0.0000117);
            if (fyKPa > 0)
            {
                // For fy 250000 kPa, fu is 325000, and the next two values are 1.10 times each:
                // 275000 and 357500.
                double fu = fyKPa * 1.30;
                ((dynamic)_sapModel).PropMaterial.SetOSteel_1(name, fyKPa, fu, fyKPa * 1.10, fu * 1.10, 1, 1, 0.02, 0.10, 0.20, -0.10);
            }
            return true;
        }
        catch (Exception ex)
        {
            RevitETABSLogger.Error($"CreateSteelMaterial '{name}' error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Matching ignores case, so "s355" finds "S355"; any API error counts as not found.
    /// </summary>
    public bool MaterialExists(string name) => EnLista(name, () => { int n = 0; string[] v = Array.Empty<string>(); ((dynamic)_sapModel).PropMaterial.GetNameList(ref n, ref v); return v; });

    public string MaterialDeTipo(int tipo)
    {
        EnsureConnected();
        // Returns the first name the type filter yields, or empty when none match or the call
        // throws.
        try { int n = 0; string[] v = Array.Empty<string>(); ((dynamic)_sapModel).PropMaterial.GetNameList(ref n, ref v, tipo); return v != null && v.Length > 0 ? v[0] : string.Empty; }
        catch { return string.Empty; }
    }

    private bool EnLista(string name, Func<string[]?> leer)
    {
        EnsureConnected();
        try { return (leer() ?? Array.Empty<string>()).Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)); }
        catch { return false; }
    }
}
