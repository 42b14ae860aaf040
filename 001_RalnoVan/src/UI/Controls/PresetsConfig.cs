/*
 * Stores the presets of each configuration type as JSON files, one per preset, in a per-user
 * folder named after the type. Nombres lists them newest first; Guardar, Cargar, Renombrar and
 * Eliminar report failure (false or null) instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RalnoVan.UI.Controls;

internal static class PresetsConfig
{
    /// <summary>
    /// Presets live under the per-user roaming application data folder, and each type's subfolder
    /// takes only the type's short Name, so two types with the same name in different namespaces
    /// share one folder.
    /// </summary>
    private static readonly string Raiz = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalnoVan", "presets");

    private static readonly JsonSerializerOptions Opciones = new JsonSerializerOptions { WriteIndented = true };

    private static string Carpeta(Type tipo) => Path.Combine(Raiz, tipo.Name);

    /// <summary>
    /// The name goes into the path unchanged, so characters that are invalid in a file name make
    /// the file calls below throw; their catch blocks turn that into false or null.
    /// </summary>
    private static string Archivo(Type tipo, string nombre) => Path.Combine(Carpeta(tipo), nombre + ".json");

    public static List<string> Nombres(Type tipo)
    {
        var carpeta = new DirectoryInfo(Carpeta(tipo));
        if (!carpeta.Exists) return new List<string>();
        // Sorting by last write time means that saving again over an existing preset moves it to
        // the top.
        return carpeta.GetFiles("*.json")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => Path.GetFileNameWithoutExtension(f.Name))
            .ToList();
    }

    public static bool Guardar(object configuracion, Type tipo, string nombre)
    {
        try
        {
            Directory.CreateDirectory(Carpeta(tipo));
            // An existing preset of the same name is overwritten. Serializing with tipo rather
            // than the object's runtime type writes only the members tipo declares.
            File.WriteAllText(Archivo(tipo, nombre), JsonSerializer.Serialize(configuracion, tipo, Opciones));
            return true;
        }
        catch (Exception ex)
        {
            Helpers.Log.Warn("PresetsConfig.Guardar: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    public static object? Cargar(Type tipo, string nombre)
    {
        try
        {
            string archivo = Archivo(tipo, nombre);
            // A missing file gives null without a log entry, while malformed JSON throws and is
            // logged; callers get null either way.
            return File.Exists(archivo) ? JsonSerializer.Deserialize(File.ReadAllText(archivo), tipo, Opciones) : null;
        }
        catch (Exception ex)
        {
            Helpers.Log.Warn("PresetsConfig.Cargar: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    public static bool Renombrar(Type tipo, string viejo, string nuevo)
    {
        try
        {
            string origen = Archivo(tipo, viejo), destino = Archivo(tipo, nuevo);
            // A rename onto an existing name, including the old name itself, returns false without
            // logging.
            if (!File.Exists(origen) || File.Exists(destino)) return false;
            File.Move(origen, destino);
            return true;
        }
        catch (Exception ex)
        {
            Helpers.Log.Warn("PresetsConfig.Renombrar: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    public static bool Eliminar(Type tipo, string nombre)
    {
        try
        {
            string archivo = Archivo(tipo, nombre);
            if (!File.Exists(archivo)) return false;
            File.Delete(archivo);
            return true;
        }
        catch (Exception ex)
        {
            Helpers.Log.Warn("PresetsConfig.Eliminar: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }
}
