/*
 * Derives two workstation values from the same sources and caches each one for the life of the
 * process. GetMachineId hashes the registry value read by LeerMachineGuid with SHA-256. When that
 * value is empty, it hashes the joined WMI identifiers plus the machine name instead, and on an
 * exception it hashes machine plus user name. GetSeed returns raw, unhashed source text.
 * BuildSystemInfo separately assembles a short JSON-style profile that includes
 * UsageTracker.VersionRevit.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using App.Text;

namespace Licensing
{
    /// <summary>
    /// Recopila una huella de la máquina (nombre PC, usuario, hardware, OS, Revit)
    /// y calcula el Seed para generar/verificar licencias.
    /// </summary>
    internal static class MachineFingerprint
    {
        /// <summary>
        /// Number of registry read attempts made by LeerMotherBoard.
        /// </summary>
        private const int IntentosRegistro = 3;

        /// <summary>
        /// ExecutionAndPublication runs Build at most once, even when several threads ask at the
        /// same moment. Hardware or registry changes are therefore not seen until the process
        /// restarts.
        /// </summary>
        private static readonly Lazy<string> _lazyId = new Lazy<string>(Build, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        internal static string GetMachineId() => _lazyId.Value;

        /// <summary>
        /// Only the first non-empty source is hashed. The readers catch and log their own errors,
        /// so this catch is reached only by failures outside them.
        /// </summary>
        private static string Build()
        {
            try
            {
                var mb = LeerMotherBoard();

                if (!InputChecks.IsNullOrEmpty(mb))
                    return GetIdMaquina(mb);

                // The append order is part of the hashed input (BIOS, board product, hardware
                // serial, machine name), so reordering it yields a different id.
                var sb = new StringBuilder();
                sb.Append(LeerBiosSerial());
                sb.Append(LeerBoardProduct());
                sb.Append(LeerHardwareSerial());
                sb.Append(Environment.MachineName);

                return GetIdMaquina(sb.ToString());
            }
            catch
            {
                return GetIdMaquina(Environment.MachineName + Environment.UserName);
            }
        }

        /// <summary>
        /// Returns the LeerMachineGuid value, retrying up to IntentosRegistro times and keeping the
        /// first non-empty result; otherwise it returns the GetString170 default.
        /// </summary>
        private static string LeerMotherBoard()
        {
            for (int i = 0; i < IntentosRegistro; i++)
            {
                string val = LeerMachineGuid();
                if (!InputChecks.IsNullOrEmpty(val))
                    return val;
            }
            return StringTable.GetString170();
        }

        internal static string GetShortId()
        {
            string full = GetMachineId();
            // Keeps the first 16 characters of the id, or the whole id if it is shorter.
            return full.Length >= 16 ? full.Substring(0, 16) : full;
        }

        private static readonly Lazy<string> _lazySeed = new Lazy<string>(BuildSeed, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        internal static string GetSeed() => _lazySeed.Value;

        /// <summary>
        /// Unlike Build, the result is not hashed, the WMI values are joined as board product,
        /// hardware serial, BIOS without the machine name, and there is no catch, so an exception
        /// reaches the caller of GetSeed.
        /// </summary>
        private static string BuildSeed()
        {
            string mb = LeerMotherBoard();
            if (!InputChecks.IsNullOrEmpty(mb))
                return mb;

            // Fase 1: hardware; si no se encuentra -> Fase 2: máquina/usuario
            string hw = LeerBoardProduct() + LeerHardwareSerial() + LeerBiosSerial();
            // Machine name followed by user name is used only when all three WMI readers return
            // empty.
            if (InputChecks.IsNullOrEmpty(hw))
                return Environment.MachineName + Environment.UserName;

            return hw;
        }

        internal static string BuildSystemInfo()
        {
            try
            {
                string perfil =
                    Campo(StringTable.StringAt769(), Environment.MachineName) +
                    Campo(StringTable.StringAt770(), Environment.UserName) +
                    Campo(StringTable.StringAt771(), ObtenerVersionOs()) +
                    Campo(StringTable.StringAt772(), UsageTracker.VersionRevit) +
                    Campo(StringTable.StringAt773(), StringTable.StringAt550());

                // TrimEnd(',') strips any trailing commas from the last fragment before the
                // closing text is added. Any failure returns the fixed StringAt776 text instead.
                return StringTable.StringAt774() + perfil.TrimEnd(',') + StringTable.StringAt775();
            }
            catch
            {
                return StringTable.StringAt776();
            }
        }

        // ---------------------------------------------------------------
        // Helpers internos
        // ---------------------------------------------------------------

        /// <summary>Genera un campo JSON escapando caracteres problemáticos.</summary>
        private static string Campo(string clave, string valor)
        {
            // Null becomes the default entry and an empty value returns early. Values are cut to
            // 60 characters before escaping, so the output can reach 120 characters when every
            // character needs a backslash.
            string v = (valor ?? StringTable.GetString170()).Trim();
            if (v.Length == 0)
                return StringTable.GetString170();
            if (v.Length > 60)
                v = v.Substring(0, 60);

            // Sanitizar manualmente: quitar caracteres de control y escapar comillas y barras
            var sb = new StringBuilder();
            // Characters below space and DEL (127) become spaces, which the final Trim removes at
            // the ends. Quote and backslash gain a leading backslash, so a"b\ becomes a\"b\\.
            foreach (char c in v)
            {
                if (c < ' ' || c == 127)
                    sb.Append(' ');
                else
                {
                    if (c == '"' || c == '\\')
                        sb.Append('\\');
                    sb.Append(c);
                }
            }

            return StringTable.GetString184() + clave + StringTable.StringAt777() + sb.ToString().Trim() + StringTable.StringAt778();
        }

        /// <summary>
        /// Reads two values from one registry key, and when the second parses as an integer of at
        /// least 22000, one substring of the name is replaced. A non-numeric second value is still
        /// appended without the replacement. An empty result or an exception yields
        /// Environment.OSVersion.VersionString.
        /// </summary>
        private static string ObtenerVersionOs()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(StringTable.StringAt779(), false))
                {
                    string nombre = key?.GetValue(StringTable.StringAt780())?.ToString() ?? StringTable.GetString170();
                    string idValue = key?.GetValue(StringTable.StringAt781())?.ToString() ?? StringTable.GetString170();

                    if (int.TryParse(idValue, out int revision) && revision >= 22000)
                        nombre = nombre.Replace(StringTable.StringAt782(), StringTable.StringAt783());

                    string resultado = (nombre + (idValue.Length > 0 ? StringTable.StringAt784() + idValue + StringTable.GetString350() : StringTable.GetString170())).Trim();
                    return resultado.Length > 0 ? resultado : Environment.OSVersion.VersionString;
                }
            }
            catch
            {
                return Environment.OSVersion.VersionString;
            }
        }

        /// <summary>
        /// Returns the property of the first WMI object even when it is empty, whereas the board
        /// and hardware readers skip such values. Errors are logged through Logger.LogThrottled and
        /// yield the default entry.
        /// </summary>
        private static string LeerBiosSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(StringTable.StringAt785()))
                    foreach (ManagementBaseObject obj in searcher.Get())
                        return obj[StringTable.StringAt786()]?.ToString() ?? StringTable.GetString170();
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt787(), ex); }
            return StringTable.GetString170();
        }

        /// <summary>
        /// Returns the first trimmed value that is non-empty and differs from StringAt790, so a
        /// placeholder on one object does not hide a real value on a later one.
        /// </summary>
        private static string LeerBoardProduct()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(StringTable.StringAt788()))
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        string val = obj[StringTable.StringAt789()]?.ToString()?.Trim();
                        if (!InputChecks.IsNullOrEmpty(val) && val != StringTable.StringAt790()) return val;
                    }
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt791(), ex); }
            return StringTable.GetString170();
        }

        private static string LeerHardwareSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(StringTable.StringAt792()))
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        string val = obj[StringTable.StringAt789()]?.ToString()?.Trim();
                        if (!InputChecks.IsNullOrEmpty(val) && val != StringTable.StringAt790()) return val;
                    }
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt793(), ex); }
            return StringTable.GetString170();
        }

        /// <summary>
        /// Opens the key read-only. A missing key or value yields the default entry, and an access
        /// error is logged and yields it too.
        /// </summary>
        private static string LeerMachineGuid()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringTable.StringAt794(), false))
                    return key?.GetValue(StringTable.StringAt795())?.ToString() ?? StringTable.GetString170();
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt796(), ex); }
            return StringTable.GetString170();
        }

        /// <summary>
        /// Each byte is formatted with StringAt797 and the whole string is upper-cased, so the same
        /// profile text always gives the same id.
        /// </summary>
        private static string GetIdMaquina(string Perfil)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(Perfil));
                var sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString(StringTable.StringAt797()));
                return sb.ToString().ToUpper();
            }
        }
    }
}
