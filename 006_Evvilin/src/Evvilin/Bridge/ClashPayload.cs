/*
 * Stores a list of clash records as a pipe-separated text file in the channel's payload folder and
 * reads it back. Save writes a V| line with ProtocolVersion, then one K| line per clash, and
 * returns the new path. Load opens that path with shared access and hands the text to Deserialize,
 * which rebuilds the records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Evvilin.Bridge
{
 public sealed class ChoqueNavis
 {
 public string Prueba = string.Empty;
 public string Nombre = string.Empty;
 public string Estado = string.Empty;
 public double DistanciaM;
 public long IdA;
 public long IdB;
 public string Guid = string.Empty;
 }

 // Lectura y escritura del payload de choques en la carpeta payload del canal.
 // Cada archivo lleva un nombre unico, asi varias sesiones no se pisan.
 public static class ClashPayload
 {
 public const int ProtocolVersion = 1;
 public const string Prefijo = "choques";

 // Escribe el payload y devuelve la ruta. Ante cualquier fallo devuelve
 // string.Empty.
 public static string Save(IEnumerable<ChoqueNavis> choques)
 {
 try
 {
 string carpeta = Path.Combine(BridgeChannel.RootFolder, "payload");
 Directory.CreateDirectory(carpeta);
 // Each call gets a fresh 32-hex-digit name, so no two saves target the same file.
 string ruta = Path.Combine(carpeta, "choques_" + Guid.NewGuid().ToString("N") + ".txt");
 // UTF-8 without a byte-order mark, so the text starts directly with V|.
 File.WriteAllText(ruta, Serialize(choques), new UTF8Encoding(false));
 return ruta;
 }
 catch { return string.Empty; }
 }

 // Lee un payload escrito por Save. Devuelve null si no existe
 // o si no se puede leer.
 public static List<ChoqueNavis> Load(string ruta)
 {
 try
 {
 if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return null;
 string texto;
 // Other processes can keep writing to the file or delete it while it is being read.
 using (FileStream fs = new FileStream(ruta, FileMode.Open, FileAccess.Read,
 FileShare.Read | FileShare.Write | FileShare.Delete))
 using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
 texto = sr.ReadToEnd();
 return Deserialize(texto);
 }
 catch { return null; }
 }

 // --- Serializacion a mano: campos separados por tubo, protocolo versionado ---

 public static string Serialize(IEnumerable<ChoqueNavis> choques)
 {
 StringBuilder sb = new StringBuilder();
 sb.Append("V|").Append(ProtocolVersion).Append("\r\n");
 foreach (ChoqueNavis c in choques)
 sb.Append("K|")
 .Append(S(c.Prueba)).Append('|')
 .Append(S(c.Nombre)).Append('|')
 .Append(S(c.Estado)).Append('|')
 .Append(c.DistanciaM.ToString("0.######", CultureInfo.InvariantCulture)).Append('|')
 .Append(c.IdA.ToString(CultureInfo.InvariantCulture)).Append('|')
 .Append(c.IdB.ToString(CultureInfo.InvariantCulture)).Append('|')
 .Append(S(c.Guid))
 .Append("\r\n");
 return sb.ToString();
 }

 public static List<ChoqueNavis> Deserialize(string texto)
 {
 List<ChoqueNavis> lista = new List<ChoqueNavis>();
 foreach (string raw in (texto ?? string.Empty).Split('\n'))
 {
 string linea = raw.TrimEnd('\r');
 // The version line, blank lines and unknown lines are skipped; the version itself is not checked.
 if (!linea.StartsWith("K|", StringComparison.Ordinal)) continue;
 string[] p = linea.Split('|');
 // A record needs the K marker plus seven fields; extra fields are ignored and unparsable numbers
 // become 0.
 if (p.Length < 8) continue;
 double dist; long a, b;
 lista.Add(new ChoqueNavis
 {
 Prueba = p[1], Nombre = p[2], Estado = p[3],
 DistanciaM = double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out dist) ? dist : 0,
 IdA = long.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out a) ? a : 0,
 IdB = long.TryParse(p[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out b) ? b : 0,
 Guid = p[7]
 });
 }
 return lista;
 }

 // Sustituye los caracteres que romperian el formato de lineas y campos.
 private static string S(string s) { return (s ?? string.Empty).Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim(); }
 }
}
