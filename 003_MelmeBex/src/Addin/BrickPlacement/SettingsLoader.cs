/*
 * Reads saved settings from a JSON file and copies them into the blank fields of an export
 * configuration. LoadSettings never throws: a missing file, a null result or a read or parse
 * error, which is logged, all yield a fresh AppSettings.
 */
using System;
using App.Resources;
using MelmeBex.Models.Cuantificacion;
using MelmeBex.Models.Metrados;
using Diagnostics2;
using Newtonsoft.Json;

namespace Addin.BrickPlacement
{
    public static class SettingsLoader
    {
        public static AppSettings LoadSettings()
        {
            try
            {
                if (System.IO.File.Exists(Constants.SETTINGS_FILE))
                {
                    var s = JsonConvert.DeserializeObject<AppSettings>(
                        System.IO.File.ReadAllText(Constants.SETTINGS_FILE));
                    if (s != null) return s;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString4933(), ex);
            }
            return new AppSettings();
        }

        public static void FillExportDefaults(ConfiguracionExportacionDto cfg)
        {
            if (cfg == null) return;
            // Settings are read from disk again on every call.
            var s = LoadSettings();

            // Empresa is also replaced when it equals the DecodedString164 value, which is treated
            // as blank. If no company name is saved, it gets that value.
            if (string.IsNullOrWhiteSpace(cfg.Empresa) || cfg.Empresa == StringTable.DecodedString164())
                cfg.Empresa = string.IsNullOrWhiteSpace(s.EmpresaNombre) ? StringTable.DecodedString164() : s.EmpresaNombre;
            // The other fields are filled only when blank; null settings become "", so none of
            // them is left null.
            if (string.IsNullOrWhiteSpace(cfg.LogoPath))      cfg.LogoPath      = s.LogoPath        ?? "";
            if (string.IsNullOrWhiteSpace(cfg.Cliente))       cfg.Cliente       = s.ClienteNombre   ?? "";
            if (string.IsNullOrWhiteSpace(cfg.CodigoProyecto)) cfg.CodigoProyecto = s.CodigoProyecto  ?? "";
            if (string.IsNullOrWhiteSpace(cfg.Ubicacion))     cfg.Ubicacion     = s.Ubicacion        ?? "";
            if (string.IsNullOrWhiteSpace(cfg.Revision))      cfg.Revision      = s.Revision        ?? "";
            if (string.IsNullOrWhiteSpace(cfg.Revisado))      cfg.Revisado      = s.RevisadoPor     ?? "";
            if (string.IsNullOrWhiteSpace(cfg.Aprobado))      cfg.Aprobado      = s.AprobadoPor     ?? "";
            // ElaboradoPor siempre viene de AppSettings cuando hay especialista configurado
            if (!string.IsNullOrWhiteSpace(s.Especialista))   cfg.ElaboradoPor  = s.Especialista;
        }
    }
}
