/*
 * Splits level names into a discipline prefix and a base name, then builds a proposed level table
 * for a target discipline. Crear builds the discipline list that both Separar and Proponer
 * receive. Proponer runs Separar on every model level and keeps the target's own levels if any
 * exist. Otherwise it copies the levels of the first discipline in OrdenDeOrigen that has some,
 * shifting their elevations by the difference between the two disciplines' Desfase values. Rows
 * end sorted from highest to lowest elevation, and every model level whose Id did not land in a
 * row is listed by name in Ajenos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalnoVan.Helpers.NivelesRejillas;

/// <summary>
/// Las disciplinas conocidas y cómo se reconoce una cuando falta el prefijo de otra.
/// </summary>
public static class DisciplinasNivel
{
    /// <summary>
    /// These ids are compared with Disciplina.Id in Proponer and are the entries of OrdenDeOrigen,
    /// so they must stay consistent with the list Crear builds.
    /// </summary>
    public const string General        = "GEN";
    public const string Arquitectura   = "ARQ";
    public const string Estructuras    = "EST";
    public const string Electricas     = "IIEE";
    public const string Sanitarias     = "IISS";
    public const string Mecanicas      = "IIMM";

    /// <summary>
    /// Orden en que se buscan los niveles que faltan, cuando el destino no trae prefijo.
    /// ARQ sale el primero; le sigue GEN, la base única de la que toda disciplina se desfasa, y la
    /// limitante que se adopta tal cual. Ambas vienen antes que las de instalaciones.
    /// </summary>
    private static readonly string[] OrdenDeOrigen = [Arquitectura, General, Electricas, Sanitarias, Mecanicas, Estructuras];

    /// <summary>Sigla del parámetro compartido por familia; <paramref name="sigla"/> la busca en el proyecto.</summary>
    public static List<Disciplina> Crear(Func<string, string> sigla) => new()
    {
        new Disciplina(General, "", false, 0, [], [default(VistaNivel)]),
        new Disciplina(Arquitectura,   sigla(Arquitectura),   false, 1,  [Arquitectura],   [VistaNivel.Planta, VistaNivel.TechoReflejado]),
        new Disciplina(Estructuras,    sigla(Estructuras),    true,  2,  [Estructuras],    [VistaNivel.Estructural]),
        new Disciplina(Electricas,     sigla(Electricas),     false, 8,  [Electricas],     [VistaNivel.Planta, VistaNivel.TechoReflejado]),
        new Disciplina(Sanitarias,     sigla(Sanitarias),     false, 16, [Sanitarias],     [default(VistaNivel)]),
        new Disciplina(Mecanicas,      sigla(Mecanicas),      false, 4,  [Mecanicas],      [VistaNivel.Planta, VistaNivel.TechoReflejado]),
    };

    /// <summary>
    /// Deshace "ARQ-NPT"; lo que no trae prefijo reconocido va a la disciplina general, entero.
    /// </summary>
    public static NombreNivel Separar(string? nombre, IReadOnlyList<Disciplina> disciplinas)
    {
        // A null name is treated as empty. The trimmed text is what gets matched and, when nothing
        // matches, it is returned whole as the base.
        string texto = (nombre ?? "").Trim();
        // Longer prefixes are tried first, so when one prefix is the start of another, the longer
        // one wins.
        var siglas = disciplinas.SelectMany(d => d.Siglas.Select(s => (d, s))).OrderByDescending(x => x.s.Length);
        foreach (var (disciplina, sigla) in siglas)
        {
            // The pattern needs the prefix, then either a hyphen, underscore or dot with optional
            // spaces around it, or at least one space, then a base starting with a non-space
            // character. "ARQ-NPT" gives prefix "ARQ-" and base "NPT", while "ARQNPT" has no
            // separator and does not match. Case is ignored, so "arq - NPT" splits too.
            Match m = Regex.Match(texto, "^(" + Regex.Escape(sigla) + ")(\\s*[-_.]\\s*|\\s+)(\\S.*)$",
                                  RegexOptions.IgnoreCase);
            // The prefix keeps the separator exactly as written, so Prefijo + Base rebuilds the
            // trimmed original name.
            if (m.Success) return new NombreNivel(disciplina, m.Groups[1].Value + m.Groups[2].Value, m.Groups[3].Value);
        }
        // Falls back to the first discipline when none is marked general. An empty list makes the
        // index throw.
        Disciplina general = disciplinas.FirstOrDefault(d => d.EsGeneral) ?? disciplinas[0];
        return new NombreNivel(general, "", texto);
    }

    /// <summary>
    /// Lo que la tabla propone al elegir el destino. Los niveles que ya tiene se respetan, y solo lo
    /// que falta se calca de otra disciplina por el desfase de su NPT.
    /// </summary>
    public static PropuestaNiveles Proponer(Disciplina destino, IReadOnlyList<NivelDelModelo> niveles,
                                            IReadOnlyList<Disciplina> disciplinas, double pisoTerminado)
    {
        // Each level is split once here, and the pairs are reused both for finding own levels and
        // for choosing a source.
        var separados = niveles.Select(n => (Nivel: n, Partido: Separar(n.Nombre, disciplinas))).ToList();
        var propios = separados.Where(x => x.Partido.Disciplina.Id == destino.Id).ToList();

        var resultado = new PropuestaNiveles();

        // A general target never copies from others. With no own levels it ends with no rows and
        // type AjenosConservados, and every level is then reported in Ajenos.
        if (propios.Count > 0 || destino.EsGeneral)
        {
            resultado.Tipo = propios.Count > 0 ? OrigenPropuesta.PropiosConservados : OrigenPropuesta.AjenosConservados;
            // Existing rows keep their Id, original name and elevation, so later edits can be
            // compared against what was read.
            foreach (var (nivel, partido) in propios)
                resultado.Filas.Add(new FilaPropuesta
                {
                    Id = nivel.Id, Prefijo = partido.Prefijo, Base = partido.Base, Cota = nivel.Cota,
                    Estado = EstadoNivel.Existente, NombreOriginal = nivel.Nombre, CotaOriginal = nivel.Cota,
                });
        }
        else
        {
            // Ninguno de los que ya hay es de esta disciplina. Se calca de la mejor de las otras.
            Disciplina? origen = OrdenDeOrigen.Where(id => id != destino.Id)
                                              .Select(id => disciplinas.FirstOrDefault(d => d.Id == id))
                                              .FirstOrDefault(d => d != null && separados.Any(x => x.Partido.Disciplina.Id == d.Id));
            // Vacia when no other discipline in OrdenDeOrigen has levels in the model, which
            // includes a model with no levels. Ids in OrdenDeOrigen that are missing from
            // disciplinas are skipped.
            if (origen == null) resultado.Tipo = OrigenPropuesta.Vacia;
            else
            {
                resultado.Origen = origen;

                // La disciplina general adopta su propio NPT como limitante. Eso nunca se diseña, así que
                // no hay nada que mover: el piso original se queda y la cota no se toca.
                bool adopta = origen.EsGeneral && !destino.BajoPisoTerminado;
                resultado.Tipo = adopta ? OrigenPropuesta.SoloDescolgar : OrigenPropuesta.ConvertirLaOtra;

                // El desfase entre los dos orígenes, no el `Cota` suelto de la disciplina.
                double baseDestino = destino.Desfase(pisoTerminado);
                double cotaOtra = origen.Desfase(pisoTerminado);
                // Example: if destino.Desfase gives 0.15 and origen.Desfase gives 0.00, a source
                // level at 3.00 becomes a new row at 3.15. The value is not used when adopta is
                // true.
                double desface = baseDestino - cotaOtra;

                // With adopta, the general levels themselves are handed over: each row keeps the
                // level's Id and elevation and only takes the target's new prefix. Otherwise each
                // row is new, with no Id and a shifted elevation.
                foreach (var (nivel, partido) in separados.Where(x => x.Partido.Disciplina.Id == origen.Id))
                    resultado.Filas.Add(adopta
                        ? new FilaPropuesta { Id = nivel.Id, Prefijo = destino.PrefijoNuevo, Base = partido.Base,
                                              Cota = nivel.Cota, Estado = EstadoNivel.Adoptado,
                                              NombreOriginal = nivel.Nombre, CotaOriginal = nivel.Cota }
                        : new FilaPropuesta { Prefijo = destino.PrefijoNuevo, Base = partido.Base,
                                              Cota = nivel.Cota + desface, Estado = EstadoNivel.Nuevo });
            }
        }

        // Highest elevation first.
        resultado.Filas.Sort((a, b) => b.Cota.CompareTo(a.Cota));

        // Los que no entran en esta disciplina, pero que también están hospedados en el archivo (el
        // "NIVELES" sin código, el "NPT 3" de la casa) no se tocan: solo se avisa de ellos.
        var enTabla = new HashSet<long>(resultado.Filas.Where(f => f.Id.HasValue).Select(f => f.Id!.Value));
        // Levels are matched by Id only. In the ConvertirLaOtra case, the source levels that were
        // copied as new rows have no Id in the table, so they are also reported here by their full
        // names.
        resultado.Ajenos.AddRange(niveles.Where(n => !enTabla.Contains(n.Id)).Select(n => n.Nombre));
        return resultado;
    }
}
