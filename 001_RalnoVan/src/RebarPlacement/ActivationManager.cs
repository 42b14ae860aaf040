/*
 * Checks, stores and reloads a license key for the plugin, and tracks whether it is currently
 * usable. Activate normalises the key, checks its layout and its mod-36 check character, then
 * writes a JSON record tied to a hash of the machine. TryLoad reads that record back and compares
 * it with the current machine hash and the expiry. Deactivate deletes the file. All three update a
 * single shared instance whose state, key and expiry are read through the public getters.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Text;

namespace RebarPlacement;

/// <summary>
/// Gestiona la verificación de licencias del plugin.
/// </summary>
public sealed class ActivationManager
{
    /// <summary>
    /// Created on first call to GetInstance; the private constructor means this is the only
    /// instance.
    /// </summary>
    private static ActivationManager? _instance;

    private static readonly string LicenseDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        StringTable.GetStringResource5());

    private static readonly string LicenseFilePath = Path.Combine(
        LicenseDirectory,
        StringTable.GetStringResource214());

    private LoadStage _state = LoadStage.None;
    private DateTime? _expiry;

    public static ActivationManager GetInstance() => _instance ??= new ActivationManager();

    public LoadStage GetState() => _state;

    private void SetState(LoadStage value) => _state = value;

    public string? ActivationKey { get; private set; }

    public DateTime? GetExpiry() => _expiry;

    private void SetExpiry(DateTime? value) => _expiry = value;

    /// <summary>
    /// Only Valid counts as activated, so None, Invalid and Expired all return false.
    /// </summary>
    public bool IsActivated() => GetState() == LoadStage.Valid;

    private ActivationManager()
    {
    }

    /// <summary>
    /// Valida y activa la clave de licencia proporcionada.
    /// </summary>
    public LicenseValidationResult Activate(string licenseKey)
    {
        // Fail stores the status on the instance, so a rejected key also replaces an earlier Valid
        // state with Invalid.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return Fail(LoadStage.Invalid, StringTable.GetStringResource198());

        // Trimming and uppercasing come first, so lowercase input passes and CharValue only has to
        // map A–Z and digits.
        licenseKey = licenseKey.Trim().ToUpperInvariant();

        if (!IsValidFormat(licenseKey))
            return Fail(LoadStage.Invalid, StringTable.GetStringResource199());

        if (!VerifyChecksum(licenseKey))
            return Fail(LoadStage.Invalid, StringTable.GetStringResource200());

        // PersistLicense logs write errors instead of throwing, so the key still becomes Valid for
        // this session even if the file could not be written.
        var machineId = GetMachineFingerprint();
        PersistLicense(licenseKey, machineId);

        ActivationKey = licenseKey;
        SetState(LoadStage.Valid);
        SetExpiry(null);

        RebarLogger.LogInfo(StringTable.GetStringResource201() + MaskKey(licenseKey));
        return new LicenseValidationResult(true, StringTable.GetStringResource202());
    }

    /// <summary>
    /// Intenta cargar la licencia desde el almacenamiento persistente.
    /// </summary>
    public bool TryLoad()
    {
        try
        {
            // A missing file or a null or keyless payload returns false without changing the
            // current state; only a machine mismatch or an expiry sets a new state.
            if (!File.Exists(LicenseFilePath)) return false;

            var json = File.ReadAllText(LicenseFilePath);
            var payload = JsonSerializer.Deserialize<ActivationRecord>(json);

            if (payload is null || string.IsNullOrEmpty(payload.GetKey())) return false;

            var machineId = GetMachineFingerprint();
            // Changing the machine name, the user name or the processor count changes the
            // fingerprint, so a stored record then loads as Invalid.
            if (payload.GetMachineId() != machineId)
            {
                RebarLogger.LogWarning(StringTable.GetStringResource203());
                SetState(LoadStage.Invalid);
                return false;
            }

            // Expiry is compared with UtcNow; records written by PersistLicense always have a null
            // expiry, so this branch only fires when the file carries an expiry from elsewhere.
            if (payload.GetExpiry().HasValue && payload.GetExpiry()!.Value < DateTime.UtcNow)
            {
                RebarLogger.LogWarning(StringTable.GetStringResource204());
                SetState(LoadStage.Expired);
                return false;
            }

            ActivationKey = payload.GetKey();
            SetExpiry(payload.GetExpiry());
            SetState(LoadStage.Valid);

            RebarLogger.LogInfo(StringTable.GetStringResource205() + MaskKey(payload.GetKey()));
            return true;
        }
        catch (Exception ex)
        {
            // Read and JSON errors are logged and reported as false, and the state is left as it
            // was.
            RebarLogger.LogExceptionWithContext(StringTable.GetStringResource206(), ex);
            return false;
        }
    }

    /// <summary>
    /// Elimina la licencia almacenada en el disco.
    /// </summary>
    public void Deactivate()
    {
        try
        {
            if (File.Exists(LicenseFilePath)) File.Delete(LicenseFilePath);
        }
        catch (Exception ex)
        {
            RebarLogger.LogExceptionWithContext(StringTable.GetStringResource207(), ex);
        }

        // The reset runs even when the delete threw, so the instance returns to None either way.
        ActivationKey = null;
        SetExpiry(null);
        SetState(LoadStage.None);
        RebarLogger.LogInfo(StringTable.GetStringResource208());
    }

    /// <summary>
    /// Verifica si la clave tiene un formato válido (XXXXX-XXXXX-XXXXX-XXXXX-XXXXX).
    /// </summary>
    private static bool IsValidFormat(string key)
    {
        // 29 characters is five groups of five plus four separators.
        if (key.Length != 29) return false;

        var parts = key.Split('-');
        if (parts.Length != 5) return false;

        foreach (var part in parts)
            if (part.Length != 5 || !part.All(char.IsLetterOrDigit))
                return false;

        return true;
    }

    /// <summary>
    /// Verifica el dígito de comprobación (suma de valores módulo 36).
    /// </summary>
    private static bool VerifyChecksum(string key)
    {
        // After the replacement the key must be exactly 25 characters: 24 data characters followed
        // by one check character.
        string raw = key.Replace(StringTable.GetStringResource209(), StringTable.GetStringResource166());

        if (raw.Length != 25) return false;

        int sum = 0;
        for (int i = 0; i < 24; i++)
            sum += CharValue(raw[i]);

        // Example: if the first 24 characters are all 'A' (10 each), sum is 240 and 240 % 36 = 24,
        // so the last character must be 'O'.
        int checkDigit = sum % 36;
        return CharValue(raw[24]) == checkDigit;
    }

    /// <summary>
    /// Convierte un carácter alfanumérico a su valor numérico (0-35).
    /// </summary>
    private static int CharValue(char c)
    {
        // Letters outside A–Z that pass char.IsLetterOrDigit map to 0 here.
        return c switch
        {
            >= 'A' and <= 'Z' => c - 'A' + 10,
            >= '0' and <= '9' => c - '0',
            _ => 0
        };
    }

    /// <summary>
    /// Genera una huella digital determinista del equipo.
    /// </summary>
    private static string GetMachineFingerprint()
    {
        var raw = $"{Environment.MachineName}{StringTable.GetStringResource210()}{Environment.UserName}{StringTable.GetStringResource210()}{Environment.ProcessorCount}";

        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        // SHA-256 gives 32 bytes, or 64 hex characters; only the first 16 are kept as the machine
        // id.
        return string.Concat(bytes.Select(b => b.ToString("X2")))[..16];
    }

    /// <summary>
    /// Guarda el payload de la licencia en el disco.
    /// </summary>
    private static void PersistLicense(string key, string machineId)
    {
        try
        {
            Directory.CreateDirectory(LicenseDirectory);

            var payload = new ActivationRecord();
            payload.SetKey(key);
            payload.SetMachineId(machineId);
            payload.SetTimestamp(DateTime.UtcNow);
            payload.SetExpiry(null);

            // With no naming policy set, the JSON property names are the private field names of
            // ActivationRecord.
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(LicenseFilePath, json);
        }
        catch (Exception ex)
        {
            RebarLogger.LogExceptionWithContext(StringTable.GetStringResource211(), ex);
        }
    }

    private LicenseValidationResult Fail(LoadStage status, string message)
    {
        SetState(status);
        return new LicenseValidationResult(false, message);
    }

    private static string MaskKey(string key)
    {
        // For a 29-character key, the first five and last five characters stay visible and
        // resource 213 replaces the middle.
        if (key.Length < 10) return StringTable.GetStringResource212();
        return key[..5] + StringTable.GetStringResource213() + key[^5..];
    }

    /// <summary>
    /// Estructura de datos para serializar la licencia en disco.
    /// </summary>
    private sealed class ActivationRecord
    {
        /// <summary>
        /// JsonInclude lets System.Text.Json read and write these private fields, which is how
        /// TryLoad gets back what PersistLicense wrote.
        /// </summary>
        [JsonInclude]
        private string _key = StringTable.GetStringResource166();
        [JsonInclude]
        private string _machineId = StringTable.GetStringResource166();
        [JsonInclude]
        private DateTime _timestamp;
        [JsonInclude]
        private DateTime? _expiry;

        public string GetKey() => _key;

        public void SetKey(string value) => _key = value;

        public string GetMachineId() => _machineId;

        public void SetMachineId(string value) => _machineId = value;

        public DateTime GetTimestamp() => _timestamp;

        public void SetTimestamp(DateTime value) => _timestamp = value;

        public DateTime? GetExpiry() => _expiry;

        public void SetExpiry(DateTime? value) => _expiry = value;
    }
}
