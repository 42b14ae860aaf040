/*
 * Supplies one certificate with a private key for the local HTTPS listener. Obtener returns a
 * cached instance; otherwise Cargar reads the PFX from the local application data folder, and
 * Crear generates and saves a new one when the file is missing, unreadable or within a day of
 * expiry. Huella hashes the certificate's raw bytes, so the fingerprint changes whenever the
 * certificate is regenerated. Cargar and Crear run only inside Obtener's lock, so concurrent
 * callers never generate two certificates at once.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MelmeBex.Services.SoffIA;

/// <summary>
/// Certificate used by the SoffIA bridge so that mobile apps can connect with HTTPS.
/// A self-signed certificate is generated automatically on first run and stored in
/// the user profile. The mobile app verifies the certificate against its
/// fingerprint (pinning), and the QR code carries the password and the
/// fingerprint, so the whole channel is encrypted and its identity is proven
/// without asking the user to trust anything.
/// </summary>
internal static class SoffIACertificate
{
    private const string ARCHIVO = "soffia-bridge.pfx";
    // Fixed password for the local PFX file (protects only the private key on
    // disk). The bridge's own security is its connection password.
    private const string CLAVE_PFX = "soffia-local";
    /// <summary>
    /// Validity period in years, counted from creation time.
    /// </summary>
    private const int ANIOS = 5;

    private static readonly object _candado = new object();
    /// <summary>
    /// Read and replaced only while holding _candado.
    /// </summary>
    private static X509Certificate2 _cache;

    internal static string Carpeta
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvilin"); }
    }

    private static string Ruta { get { return Path.Combine(Carpeta, ARCHIVO); } }

    /// <summary>
    /// Returns the bridge certificate, loading it from disk or creating it on the
    /// first run. It always contains the private key so the listener can use it.
    /// </summary>
    internal static X509Certificate2 Obtener()
    {
        lock (_candado)
        {
            // A cached certificate that expires within the next day is not reused, and the
            // load-or-create path runs again. Because Cargar applies the same margin to the file,
            // that path ends in Crear.
            if (_cache != null && _cache.NotAfter > DateTime.Now.AddDays(1)) return _cache;

            // Cargar returns null for a missing, unreadable or nearly expired file, and that null
            // falls through to Crear.
            _cache = Cargar() ?? Crear();
            return _cache;
        }
    }

    /// <summary>SHA-256 fingerprint of the certificate, used to pin it from the app.</summary>
    internal static string Huella()
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Hashes RawData, the encoded certificate, giving 32 bytes that are written as 64
            // lowercase hex characters.
            byte[] hash = sha.ComputeHash(Obtener().RawData);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>Loads the saved certificate (with private key) or returns null.</summary>
    private static X509Certificate2 Cargar()
    {
        try
        {
            if (!File.Exists(Ruta)) return null;
            X509Certificate2 cert = Importar(File.ReadAllBytes(Ruta));
            // Same one-day margin as Obtener, so a file this close to expiry is dropped and later
            // overwritten by Crear.
            if (cert.NotAfter <= DateTime.Now.AddDays(1))
            {
                cert.Dispose();
                return null;
            }
            return cert;
        }
        catch (Exception ex)
        {
            // Any failure, such as a corrupt file or a PFX that does not open with CLAVE_PFX,
            // leads the caller to generate a new certificate. The new certificate has a different
            // fingerprint, so apps that pinned the old one must pair again.
            Diagnostics2.ErrorLogger.LogException("SoffIA", "SoffIACertificate.Cargar", "No se pudo leer el certificado guardado; se generará otro", ex);
            return null;
        }
    }

    /// <summary>Creates a self-signed certificate (valid for five years) and saves it.</summary>
    private static X509Certificate2 Crear()
    {
        using (RSA rsa = RSA.Create(2048))
        {
            CertificateRequest req = new CertificateRequest("CN=Evvilin SoffIA Bridge", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // Marks the certificate as an end entity, not a CA, and limits the key to signing and
            // key encipherment plus one enhanced key usage. All three extensions are flagged
            // critical.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, true));

            // Covers localhost and every local IPv4 address of the PC, so the app
            // can reach the bridge regardless of which adapter sits on the LAN.
            SubjectAlternativeNameBuilder sans = new SubjectAlternativeNameBuilder();
            sans.AddDnsName("localhost");
            sans.AddIpAddress(IPAddress.Loopback);
            // Addresses are captured only at creation, so an address the PC gains later is not
            // listed until the certificate is regenerated.
            foreach (IPAddress ip in DireccionesLocales()) sans.AddIpAddress(ip);
            req.CertificateExtensions.Add(sans.Build());

            // Start a little in the past so a couple of minutes' clock skew
            // between the PC and the phone can never invalidate it.
            using (X509Certificate2 signed = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(ANIOS)))
            {
                // Export and re-import so the key set is usable by the listener.
                byte[] pfx = signed.Export(X509ContentType.Pfx, CLAVE_PFX);
                try
                {
                    Directory.CreateDirectory(Carpeta);
                    File.WriteAllBytes(Ruta, pfx);
                }
                catch (Exception ex)
                {
                    // Non-fatal: the certificate still works for this session, it will
                    // just be regenerated (and the fingerprint changed) on the next run.
                    Diagnostics2.ErrorLogger.LogException("SoffIA", "SoffIACertificate.Crear", "El certificado no se pudo guardar; se regenerará en cada arranque", ex);
                }

                // Returns a fresh import rather than signed, which the using block disposes. Its
                // bytes equal the saved file, so the fingerprint stays the same on later runs that
                // load that file.
                return Importar(pfx);
            }
        }
    }

    private static X509Certificate2 Importar(byte[] pfx)
    {
        // Keys go to the user key set, stay exportable and are kept only for the lifetime of this
        // object.
        return new X509Certificate2(
            pfx,
            CLAVE_PFX,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Text that does not parse as an address is skipped. If an exception occurs, the list gathered
    /// so far, possibly empty, is returned, so creation still goes ahead with only localhost and
    /// loopback.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<IPAddress> DireccionesLocales()
    {
        var lista = new System.Collections.Generic.List<IPAddress>();
        try
        {
            foreach (string texto in SoffIABridgeServer.GetLocalIPv4Addresses())
            {
                IPAddress ip;
                if (IPAddress.TryParse(texto, out ip)) lista.Add(ip);
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException("SoffIA", "SoffIACertificate.DireccionesLocales", ex);
        }
        return lista;
    }
}
