/*
 * Validates and plans edits to a level table held as plain rows. Revisar takes names and parsed
 * elevations by row index and returns each problem with its row, plus the earlier row it clashes
 * with. Alturas turns elevations into heights between consecutive rows, and NombreSiguiente
 * proposes a free name. Planificar compares NivelPlano rows with the level ids that existed at
 * opening and lists what to create, modify or delete. Rows and problems are linked only by index,
 * so the lists passed in must share one order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalnoVan.Helpers.NivelesRejillas;

/// <summary>Un problema de la tabla, con la fila que lo origina para poder subrayarla.</summary>
public readonly struct ProblemaNivel
{
    /// <summary>
    /// Otra stays -1 unless the problem is a clash with an earlier row, in which case it holds that
    /// row's index.
    /// </summary>
    public ProblemaNivel(FalloNivel fallo, int fila, int otra = -1) { Fallo = fallo; Fila = fila; Otra = otra; }
    public FalloNivel Fallo { get; }
    public int Fila { get; }
    public int Otra { get; }
}

/// <summary>Una fila de la tabla de niveles, tal como queda tras leer la grilla.</summary>
public sealed class NivelPlano
{
    /// <summary>
    /// A null Id marks a row that has no level in the model yet.
    /// </summary>
    public long? Id { get; set; }
    public string Nombre { get; set; } = "";
    public double Cota { get; set; }

    /// <summary>Como venían al abrir; al comparar se mira con mayúsculas y minúsculas (ver <see cref="Renombra"/>).</summary>
    public string NombreOriginal { get; set; } = "";
    public double CotaOriginal { get; set; }

    public bool EsNuevo => Id == null;

    /// <summary>
    /// Si se renombra solo la capitalización ("nivel 1" → "Nivel 1") el resultado visible es otro, así
    /// que cuenta como cambio de nombre.
    /// </summary>
    public bool Renombra => !EsNuevo && !string.Equals(Nombre.Trim(), NombreOriginal, StringComparison.Ordinal);
    /// <summary>
    /// This uses the same half-millimetre threshold as ToleranciaM, and a change of exactly 0.0005
    /// or less is not a move.
    /// </summary>
    public bool Mueve => !EsNuevo && Math.Abs(Cota - CotaOriginal) > 0.0005;
}

/// <summary>Lo que hay que hacer en el modelo para que coincida con la tabla.</summary>
public sealed class CambiosNiveles
{
    public List<NivelPlano> Nuevos { get; } = new();
    public List<NivelPlano> Modificados { get; } = new();
    /// <summary>
    /// Holds ids of existing levels only, since new rows have nothing to delete.
    /// </summary>
    public List<long> Eliminados { get; } = new();

    public bool Vacio => Nuevos.Count == 0 && Modificados.Count == 0 && Eliminados.Count == 0;
}

/// <summary>
/// Lo que hay que decidir mirando la tabla entera: qué está mal, qué falta, qué sobra.
/// </summary>
public static class TablaNiveles
{
    /// <summary>
    /// Tolerancia para dar por repetidas dos cotas: medio milímetro. El parámetro se guarda en
    /// metros y nadie teclea coincidencias exactas.
    /// </summary>
    public const double ToleranciaM = 0.0005;

    /// <summary>
    /// Altura de cada nivel respecto del de arriba, para poder decir cuánto se ha movido uno
    /// sin que el resto se mueva con él. El primero no tiene otro encima: su altura no existe.
    /// </summary>
    public static List<double?> Alturas(IReadOnlyList<double?> cotas)
    {
        // Example: elevations [6.0, 3.0, 0.0] give [null, 3.0, 3.0]. A null elevation makes both
        // its own height and the next row's height null.
        var resultado = new List<double?>(cotas.Count);
        for (int i = 0; i < cotas.Count; i++)
        {
            resultado.Add(i == 0 || cotas[i] == null || cotas[i - 1] == null
                ? null
                : cotas[i - 1]!.Value - cotas[i]!.Value);
        }
        return resultado;
    }

    /// <summary>
    /// El siguiente nombre libre con ese prefijo: "NPT 1", "NPT 2"… para enseñarlo en una fila nueva.
    /// Si "NPT N" está ocupado se busca el primero que no lo esté.
    /// </summary>
    public static string NombreSiguiente(IEnumerable<string> usados, string prefijo)
    {
        // Names are trimmed and compared ignoring case, the same way Revisar treats duplicates.
        var ocupados = new HashSet<string>(usados.Where(n => n != null).Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        // Matches the prefix, optional spaces and then digits only, so "NPT 3", "npt3" and "NPT
        // 03" all count but "NPT 3B" does not.
        var forma = new Regex("^" + Regex.Escape(prefijo) + "\\s*(\\d+)$", RegexOptions.IgnoreCase);

        int mayor = 0;
        foreach (string n in ocupados)
        {
            var m = forma.Match(n);
            // Numbers too large for int fail TryParse, and those names are ignored.
            if (m.Success && int.TryParse(m.Groups[1].Value, out int num) && num > mayor) mayor = num;
        }

        // Example: with "NPT 1" and "NPT 4" taken, the highest is 4 and the result is "NPT 5".
        // Gaps are not reused.
        int candidato = mayor + 1;
        while (ocupados.Contains($"{prefijo} {candidato}")) candidato++;
        return $"{prefijo} {candidato}";
    }

    /// <summary>
    /// Qué impide guardar la tabla. Los nombres se comparan sin distinguir mayúsculas: "NIU" y
    /// "niu" son el mismo nivel para Revit. <paramref name="ocupadosPorOtros"/> son los nombres
    /// que ya existen en el archivo y no pertenecen a ninguna fila de la tabla.
    /// </summary>
    public static List<ProblemaNivel> Revisar(IReadOnlyList<string> nombres, IReadOnlyList<double?> cotas,
                                              IEnumerable<string>? ocupadosPorOtros = null)
    {
        var problemas = new List<ProblemaNivel>();
        // Maps each name to the first row that used it, so every repeat points back to that first
        // row.
        var vistos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Names held by levels outside the table. A row using one of them is reported as
        // NombreOcupado rather than as repeated.
        var ajeno = new HashSet<string>((ocupadosPorOtros ?? Array.Empty<string>()).Where(o => o != null).Select(o => o.Trim()),
                                        StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < nombres.Count; i++)
        {
            string nombre = (nombres[i] ?? "").Trim();
            // Each name gets at most one problem. The checks run in this order and stop at the
            // first failure, and a name that fails one of the first three is never remembered for
            // repeat detection.
            if (nombre.Length == 0)        { problemas.Add(new ProblemaNivel(FalloNivel.NombreVacio, i)); continue; }
            if (!NombreRevit.EsValido(nombre)) { problemas.Add(new ProblemaNivel(FalloNivel.NombreInvalido, i)); continue; }
            if (ajeno.Contains(nombre))    { problemas.Add(new ProblemaNivel(FalloNivel.NombreOcupado, i)); continue; }
            // Example: names ["N1", "n1", "N1"] give NombreRepetido for rows 1 and 2, both with
            // Otra = 0.
            if (vistos.TryGetValue(nombre, out int antes)) problemas.Add(new ProblemaNivel(FalloNivel.NombreRepetido, i, antes));
            else vistos[nombre] = i;
        }

        // Elevations are checked in a separate pass, so one row can carry both a name problem and
        // an elevation problem.
        for (int i = 0; i < cotas.Count; i++)
        {
            // A null elevation is reported, and later rows skip it when looking for a match.
            if (cotas[i] == null) { problemas.Add(new ProblemaNivel(FalloNivel.CotaInvalida, i)); continue; }
            // Se reporta la primera coincidencia por fila; comparar de a pares a todos contra todos
            // no necesita ordenar nada (son pocos niveles).
            for (int j = 0; j < i; j++)
            {
                if (cotas[j] == null) continue;
                // Example: 3.0000 and 3.0004 differ by 0.0004 and count as repeated. Because of
                // the break, only the earliest matching row is named in Otra.
                if (Math.Abs(cotas[i]!.Value - cotas[j]!.Value) <= ToleranciaM)
                { problemas.Add(new ProblemaNivel(FalloNivel.CotaRepetida, i, j)); break; }
            }
        }
        return problemas;
    }

    /// <summary>
    /// Qué hay que crear, mover o borrar en el archivo para que pase a ser lo que dice la tabla.
    /// </summary>
    public static CambiosNiveles Planificar(IReadOnlyList<NivelPlano> filas, IEnumerable<long> idsIniciales)
    {
        var cambios = new CambiosNiveles();
        // Ids still present in the table. An id that appears on two rows is counted once here.
        var usados = new HashSet<long>(filas.Where(f => f.Id != null).Select(f => f.Id!.Value));

        // Los que había y la tabla ya no trae.
        foreach (long id in idsIniciales)
            if (!usados.Contains(id)) cambios.Eliminados.Add(id);

        // New rows are always queued. Existing rows are queued only when the name changed, case
        // included, or the elevation moved beyond tolerance. A row whose Id is not among
        // idsIniciales is still treated as existing. Nothing here calls Revisar.
        foreach (var fila in filas)
        {
            if (fila.EsNuevo) cambios.Nuevos.Add(fila);
            else if (fila.Renombra || fila.Mueve) cambios.Modificados.Add(fila);
        }
        return cambios;
    }
}
