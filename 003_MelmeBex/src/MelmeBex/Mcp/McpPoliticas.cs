/*
 * Reads optional administrator policies from the registry and turns them into typed settings:
 * on/off flags, nullable write ceilings, a set of blocked tools and a refusal reason for each
 * tool. Each property reads its value again through Leer on every access, and nothing is cached.
 * Leer checks the test hook Fuente first, then the machine hive, then the user hive, and stops at
 * the first value it finds. Booleano interprets numeric or text values. Anything it cannot read
 * counts as no policy, and each property then falls back to its own default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace MelmeBex.Mcp;

/// <summary>
/// Políticas de grupo del complemento MCP, leídas del registro:
/// <c>HKLM\SOFTWARE\Policies\Evvilin\MCP</c> (gana) o, si no, <c>HKCU</c>.
/// <para>
/// Todo es <b>opcional</b>: sin claves, el complemento se comporta como lo que ha sido hasta ahora.
///  · Deshabilitar        (DWORD 0/1) : 1 = el MCP no arranca en este equipo.
///  · PermitirEscritura   (DWORD 0/1) : techo de escritura en modelo --0 fuerza solo lectura--.
///  · PermitirCodigo      (DWORD 0/1) : 0 deniega revit_execute_code. Predeterminado: 1 (concedido).
///  · Auditoria           (DWORD 0/1) : 0 desactiva la auditoría. Predeterminado: 1 (activado).
///  · OcultarRutas        (DWORD 0/1) : 1 recorta las rutas en las respuestas MCP.
///  · HerramientasBloqueadas (REG_MULTI_SZ o cadena separada por comas, puntos y comas o saltos de línea): nombres que no se anuncian ni se atienden.
///  · ConfigurarClientes  (DWORD 0/1) : 0 impide escribir la configuración de los clientes. Predeterminado: 1.
///  · PermitirAccesoRemoto (DWORD 0/1): 0 impide a un cliente remoto autenticado usar Revit; el host local sigue usándolo.
///  · PermitirEscrituraRemota (DWORD 0/1): techo de escritura solo para clientes remotos autenticados.
/// </para>
/// </summary>
public static class McpPoliticas
{
    /// <summary>Ruta bajo la que se consulta la política. Pública para documentación y pruebas.</summary>
    public const string RutaRegistro = "SOFTWARE\\Policies\\Evvilin\\MCP";

    /// <summary>Punto de sustitución para pruebas: si no es nula sustituye
    /// a la lectura del registro.</summary>
    public static Func<string, object?>? Fuente { get; set; }

    /// <summary>¿La política prohíbe cargar el MCP en este equipo?</summary>
    public static bool Deshabilitado => Booleano("Deshabilitar") == true;

    /// <summary>Techo de escritura: nulo = sin política. Falso = forzar modo de solo lectura.</summary>
    public static bool? Escritura => Booleano("PermitirEscritura");

    /// <summary>La ejecución de código se concede por defecto.</summary>
    public static bool Codigo => Booleano("PermitirCodigo") ?? true;

    /// <summary>¿Recortar rutas absolutas en las respuestas MCP?</summary>
    public static bool OcultarRutas => Booleano("OcultarRutas") == true;

    /// <summary>El registro de intenciones y errores queda activado por defecto.</summary>
    public static bool Auditoria => Booleano("Auditoria") ?? true;

    /// <summary>Las escrituras de configuración MCP por aplicación quedan concedidas por defecto.</summary>
    public static bool ConfigurarClientes => Booleano("ConfigurarClientes") ?? true;

    /// <summary>Un cliente remoto ya autenticado puede usar Revit salvo política explícita en contrario.</summary>
    public static bool AccesoRemoto => Booleano("PermitirAccesoRemoto") ?? true;

    /// <summary>Techo de escritura para clientes remotos: nulo = sin política.</summary>
    public static bool? EscrituraRemota => Booleano("PermitirEscrituraRemota");

    /// <summary>Nombres normalizados de herramientas prohibidas por política.</summary>
    public static IReadOnlyCollection<string> HerramientasBloqueadas
    {
        // Built again on every access. A REG_MULTI_SZ arrives as a string array, a plain string is
        // split, and any other type gives an empty set.
        get
        {
            var raw = Leer("HerramientasBloqueadas");
            var partes = raw switch
            {
                string[] many => many,
                string one => one.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries),
                _ => Array.Empty<string>(),
            };

            // Splitting "a, b;\r\nc" gives "a", " b", "\r" and "c". Trimming and dropping blanks
            // leaves {a, b, c}. The set ignores case, so "Foo" and "foo" count as one entry.
            return new HashSet<string>(
                partes.Select(n => n.Trim()).Where(n => n.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Devuelve el motivo por el que la política bloquea una herramienta, o nulo si está permitida.</summary>
    public static string? Bloqueo(string herramienta)
    {
        // This check runs first, so revit_execute_code gets the specific message even if it is
        // also on the blocked list. The comparison here is exact-case, while the blocked list
        // ignores case.
        if (herramienta == "revit_execute_code" && !Codigo)
            return "Su organización no permite que la IA ejecute código en Revit.";
        if (HerramientasBloqueadas.Contains(herramienta))
            return $"Su organización bloqueó la herramienta {herramienta}.";
        return null;
    }

    /// <summary>
    /// A DWORD reads as int and a QWORD as long. Text is tried as an integer first, so "0" means
    /// false, and then as true/false in any case. Any other value gives null, so text such as "yes"
    /// leaves the property at its default.
    /// </summary>
    private static bool? Booleano(string nombre) => Leer(nombre) switch
    {
        int i  => i != 0,
        long l => l != 0,
        string s when int.TryParse(s, out var n) => n != 0,
        string s when bool.TryParse(s, out var b) => b,
        _ => (bool?)null
    };

    private static object? Leer(string nombre)
    {
        // When the hook is set, the registry is never read, and the hook's result is used as-is,
        // even when it is null.
        if (Fuente is not null) return Fuente(nombre);
        // HKLM manda sobre HKCU.
        foreach (var raiz in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                // A missing key makes OpenSubKey return null, and the search falls through to the
                // next hive.
                using var clave = raiz.OpenSubKey(RutaRegistro);
                var valor = clave?.GetValue(nombre);
                // Only a present value stops the search. A value under HKLM therefore hides the
                // HKCU one even when Booleano cannot parse it.
                if (valor is not null) return valor;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
            {
            }
        }
        return null;
    }
}
