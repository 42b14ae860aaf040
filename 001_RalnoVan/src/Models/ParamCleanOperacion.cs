/*
 * Data carriers for a parameter scan-and-delete operation. ParamCandidato describes each parameter
 * found, and ParamCleanOpciones sets how far the scan reaches. ParamCleanSnapshot gathers the
 * candidates with per-origin totals. ParamCleanResultado and ParamCleanFallo record what the
 * deletion did and what it could not delete. Solo builds a reduced snapshot from a chosen subset,
 * recounting every total from that subset and carrying the header fields over unchanged.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.Models
{
    /// <summary>
    /// Un parámetro detectado por el escaneo. Lo que acabaría en el informe.
    /// </summary>
    public sealed class ParamCandidato
    {
        public ParamOrigen Origen { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Guid { get; set; }

        public string Grupo { get; set; } = string.Empty;
        public string GrupoId { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;      // string, number, bool, area, volume…
        public string TipoEtiqueta { get; set; } = string.Empty;
        public string Vinculacion { get; set; } = string.Empty; // instancia | tipo

        public bool Compartido { get; set; }
        public List<ParamCategoriaRef> Categorias { get; set; } = new();
        /// <summary>
        /// Defaults to -1 until an element id is assigned.
        /// </summary>
        public long ElementId { get; set; } = -1;

        // Donde cuelga.
        public string? Familia { get; set; }
        public string? FamiliaCategoria { get; set; }
        public string? FamiliaRaiz { get; set; }
        public int Anidamiento { get; set; }          // 0 = la familia cargada, 1 = anidada, 2+ = más adentro

        // Fórmula, si la tuviera.
        public string? Formula { get; set; }

        public string Modulo { get; set; } = string.Empty;

        /// <summary>
        /// True whenever Modulo is non-empty; since Modulo defaults to an empty string, a candidate
        /// with no module set reports false.
        /// </summary>
        public bool EsDeEvvilin         => Modulo.Length > 0;

        // Usos. -1 si no se pudo comprobar.
        public int Usos { get; set; } = -1;
        /// <summary>
        /// True only for exactly 0, so a candidate left at -1 (usage not checked) is never reported
        /// as unused.
        /// </summary>
        public bool SinUso => Usos == 0;
    }

    /// <summary>
    /// Ámbito de la limpieza.
    /// </summary>
    public sealed class ParamCleanOpciones
    {
        public bool IncluirFamilias { get; set; }            // familias cargadas en el proyecto
        public int Anidamiento { get; set; } = 1;            // 0=raíz · 1=+anidadas · 2+=más hondo

        /// <summary>Corrida rutinaria: solo el modelo actual.</summary>
        public static ParamCleanOpciones SoloProyecto() => new() { IncluirFamilias = false };

        /// <summary>Limpieza a fondo: también familias cargadas, con sus anidadas.</summary>
        public static ParamCleanOpciones Todo() => new() { IncluirFamilias = true, Anidamiento = 3 };
    }

    /// <summary>
    /// Resumen del escaneo, en memoria y listo para pintarse.
    /// </summary>
    public sealed class ParamCleanSnapshot
    {
        public string Formato { get; set; } = "CJ_PARAMCLEAN/1";
        public string GeneradoUtc { get; set; } = string.Empty;
        public string Plugin { get; set; } = string.Empty;
        public string RevitVersion { get; set; } = string.Empty;

        public string Documento { get; set; } = string.Empty;
        public string RutaDocumento { get; set; } = string.Empty;

        public int TotalProyecto { get; set; }
        public int TotalFamilia { get; set; }
        public int TotalGlobal { get; set; }
        /// <summary>
        /// Computed on every read, so it always matches the three stored totals but ignores
        /// TotalEvvilin.
        /// </summary>
        public int Total => TotalProyecto + TotalFamilia + TotalGlobal;

        public int TotalEvvilin { get; set; }
        public int FamiliasRevisadas { get; set; }
        public int FamiliasDescartadas { get; set; }

        // Familias que NO se abrieron para reportar.
        public List<string> FamiliasOmitidas { get; set; } = new();

        public List<ParamCandidato> Parametros { get; set; } = new();

        /// <summary>Solo lo elegido.</summary>
        public ParamCleanSnapshot Solo(IEnumerable<ParamCandidato> elegidos)
        {
            // Copies the selection into a new list so it is enumerated once, and the new snapshot
            // owns its own Parametros list.
            var lista    = new List<ParamCandidato>(elegidos);
            int conCj    = 0;
            foreach (var p in lista) if (p.EsDeEvvilin) conCj++;

            // Counts the subset by origin; a candidate whose Origen is none of the three values
            // below stays in Parametros but adds to no total.
            int Cuentan(ParamOrigen o)
            {
                int n = 0; foreach (var p in lista) if (p.Origen == o) n++; return n;
            }

            // Example: three chosen candidates, two Proyecto and one Familia with Modulo set, give
            // TotalProyecto 2, TotalFamilia 1, TotalGlobal 0, TotalEvvilin 1 and Total 3.
            // FamiliasOmitidas is assigned by reference, so both snapshots share that list.
            return new ParamCleanSnapshot
            {
                Formato              = Formato,
                GeneradoUtc          = GeneradoUtc,
                Plugin               = Plugin,
                RevitVersion         = RevitVersion,
                Documento            = Documento,
                RutaDocumento        = RutaDocumento,
                FamiliasRevisadas    = FamiliasRevisadas,
                FamiliasDescartadas  = FamiliasDescartadas,
                FamiliasOmitidas     = FamiliasOmitidas,
                Parametros           = lista,
                TotalProyecto        = Cuentan(ParamOrigen.Proyecto),
                TotalFamilia         = Cuentan(ParamOrigen.Familia),
                TotalGlobal          = Cuentan(ParamOrigen.Global),
                TotalEvvilin       = conCj
            };
        }
    }

    /// <summary>Un parámetro que no se pudo borrar, con el motivo.</summary>
    public sealed class ParamCleanFallo
    {
        public ParamOrigen Origen { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Contexto { get; set; }   // en qué familia estaba
        public string Motivo { get; set; } = string.Empty;
    }

    /// <summary>Resultado del borrado.</summary>
    public sealed class ParamCleanResultado
    {
        /// <summary>
        /// Stored, not derived, so it can differ from Eliminados plus Fallidos.
        /// </summary>
        public int Detectados { get; set; }
        public int EliminadosProyecto { get; set; }
        public int EliminadosFamilia { get; set; }
        public int EliminadosGlobal { get; set; }

        public int DefinicionesPurgadas { get; set; }
        public int FamiliasRecargadas { get; set; }

        public List<ParamCleanFallo> Fallos { get; set; } = new();

        /// <summary>
        /// Eliminados adds the three per-origin counts, and Fallidos is read from the Fallos list,
        /// so adding a ParamCleanFallo raises it.
        /// </summary>
        public int Eliminados => EliminadosProyecto + EliminadosFamilia + EliminadosGlobal;
        public int Fallidos => Fallos.Count;
    }
}
