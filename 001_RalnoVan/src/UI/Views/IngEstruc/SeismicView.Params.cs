/*
 * Keeps the seismic parameters of each project in the JSON file ParamsPath names: SaveParams writes
 * what the form holds, LoadParams puts a saved set back into the form (a missing or unreadable file
 * leaves the form as it is), and ActualizarRCompuesto shows the reduction factor R = R0 · Ia · Ip.
 */
#nullable enable
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using RalnoVan.Helpers;
using RalnoVan.Services.IngEstruc;

namespace RalnoVan.UI.Views.IngEstruc
{
    public partial class SeismicView
    {
        private void LoadParams()
        {
            try
            {
                var ruta = ParamsPath();
                var p = File.Exists(ruta) ? JsonConvert.DeserializeObject<SeismicParams>(File.ReadAllText(ruta)) : null;
                if (p != null)
                {
                    CmbZona.SelectedIndex = Math.Max(0, Math.Min(CmbZona.Items.Count - 1, p.Zone - 1));
                    CmbSuelo.SelectedIndex = Math.Min(CmbSuelo.Items.Count - 1, (int)p.Soil);
                    CmbUso.SelectedIndex = Math.Min(CmbUso.Items.Count - 1, (int)p.Use);
                    CmbSistema.SelectedIndex = Math.Min(CmbSistema.Items.Count - 1, (int)p.System);
                    TxtHn.Text = p.Hn > 0 ? p.Hn.ToString("F2", CultureInfo.InvariantCulture) : string.Empty;
                    SeleccionarFactor(CmbIa, p.Ia);
                    SeleccionarFactor(CmbIp, p.Ip);
                }
            }
            catch (Exception ex) { Log.Debug($"SeismicView.LoadParams: {ex.GetType().Name}: {ex.Message}"); }
            ActualizarRCompuesto();
        }

        private void SaveParams()
        {
            try { File.WriteAllText(ParamsPath(), JsonConvert.SerializeObject(CurrentParams(), Formatting.Indented)); }
            catch (Exception ex) { Log.Debug($"SeismicView.SaveParams: {ex.GetType().Name}: {ex.Message}"); }
        }

        private void ActualizarRCompuesto()
        {
            var p = CurrentParams();
            TxtRCompuesto.Text = string.Format(CultureInfo.InvariantCulture, "R = {0:F2} · {1:F2} · {2:F2} = {3:F2}",
                p.R0, p.Ia, p.Ip, p.R);
        }
    }
}
