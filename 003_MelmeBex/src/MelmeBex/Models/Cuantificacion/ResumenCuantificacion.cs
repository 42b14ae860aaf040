/*
 * Builds the summary of per-element quantities in two stages. Campos and CamposVisibles work on
 * copies of the column settings, hiding element-identity fields and choosing at most four keys.
 * Agrupar then merges raw cell rows whose key cells match; it reads the flags Campos set, so each
 * row's cells must follow that same field order. Totals are added, detail cells that disagree are
 * blanked, and groups keep the order in which they were first seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Armado del RESUMEN sobre los metrados por elemento: oculta los campos que son
    /// identidad del elemento (marca, comentarios, ejes, vinculos), elige hasta
    /// <see cref="MaximoClaves"/> claves de agrupacion, colapsa los elementos que
    /// comparten esos valores y suma los campos totalizables.
    /// </summary>
    public static class ResumenCuantificacion
    {
        /// <summary>Tope de claves de agrupacion: el resumen no es una tabla dinamica con infinitas columnas.</summary>
        public const int MaximoClaves = 4;

        /// <summary>
        /// Campos cuyo valor nombra al ELEMENTO (marca, comentario, posicion, vinculo,
        /// eje): son la identidad de la fila, no una dimension del resumen.
        /// </summary>
        private static readonly HashSet<string> CamposDeElemento = new HashSet<string>(
            new[] { "Mark", "Marca", "Comments", "Comentarios", "Column Location Mark",
                    "Host Mark", "Partition", "TELVIVIO_ACABADO",
                    "TELVIVIO_ENC_ANFITRION_ID", "TELVIVIO_ENC_VINCULO",
                    "DRAW_EJE", "DRAW_SUBTIPO", "DRAW_ALTURA", "DRAW_ESPESOR",
                    "Elevation at Bottom", "LAD_LOSA", "CJ_Eje_Cercano" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Si el campo nombra al elemento y no a una medida o discriminante.
        /// </summary>
        public static bool EsCampoDeElemento(CampoConfig campo)
            => campo != null && CamposDeElemento.Contains(campo.NombreRevit ?? string.Empty);

        /// <summary>
        /// Campos de nivel o restriccion reconocidos por su NOMBRE (en castellano y en
        /// ingles), sin consultar el flag de la columna.
        /// </summary>
        public static bool EsCampoNivel(string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return false;
            var n = nombre.ToLowerInvariant();
            // A substring test on the lowered name, so 'Base Constraint', 'Reference Level' and
            // 'Nivel de referencia' all count as level fields.
            return n.Contains("level") || n.Contains("nivel")
                || n.Contains("constraint") || n.Contains("restriccion");
        }

        /// <summary>
        /// Copia de los campos con los rótulos aplicados: los de elemento se ocultan, y en
        /// el acero de refuerzo tambien los de nivel.
        /// </summary>
        public static List<CampoConfig> Campos(IEnumerable<CampoConfig> campos, int builtInCategoryId)
        {
            // Works on copies, so the caller's column settings are never changed; a null input
            // gives an empty list.
            var lista = (campos ?? Enumerable.Empty<CampoConfig>()).Select(Copia).ToList();
            bool esAcero = builtInCategoryId == -2009000;
            foreach (var c in lista)
            {
                // Hiding a field also takes it out of IsPlainField, so ElegirClaves can never pick
                // an element-identity field, nor a level field for rebar bars.
                if (EsCampoDeElemento(c) || (esAcero && EsCampoNivel(c.NombreRevit)))
                {
                    c.EsOculto = true; c.EsAgrupacion = false;
                }
            }
            // El acero de refuerzo en BARRAS se agrupa solo por partida (TELVIVIO_PARTIDA) y por
            // diametro de barra; si el modelo no trae alguno de esos campos, se omite.
            if (esAcero)
            {
                // Every earlier grouping flag is cleared first, so only the two named fields
                // group. MarcarAgrupacion also unhides them, undoing any hide from the step above.
                foreach (var c in lista) c.EsAgrupacion = false;
                MarcarAgrupacion(lista, "TELVIVIO_PARTIDA");
                MarcarAgrupacion(lista, "Bar Diameter");
            }
            ElegirClaves(lista);
            return lista;
        }

        /// <summary>
        /// Elige las claves del resumen, en orden: los campos agrupados, los ordenados,
        /// los de nivel, la partida (TELVIVIO_PARTIDA) y el resto de campos elegibles, hasta
        /// <see cref="MaximoClaves"/>. Una clave que no agrupa queda como orden; los
        /// demas campos pierden agrupacion y orden, y los elegibles se ocultan.
        /// </summary>
        private static void ElegirClaves(List<CampoConfig> lista)
        {
            var claves = new List<CampoConfig>();
            void Tomar(IEnumerable<CampoConfig> candidatos)
            {
                // Adding stops at MaximoClaves and skips fields already taken, so a field that is
                // both grouped and ordered counts once. Example: two grouped fields, one ordered
                // field and two level fields fill the four slots with the grouped fields, the
                // ordered field and the first level field, which leaves TELVIVIO_PARTIDA out.
                foreach (var c in candidatos)
                    if (claves.Count < MaximoClaves && !claves.Contains(c)) claves.Add(c);
            }
            Tomar(lista.Where(c => !c.EsOculto && c.EsAgrupacion));
            Tomar(lista.Where(c => !c.EsOculto && c.EsOrden));
            Tomar(lista.Where(c => IsPlainField(c) && EsCampoNivel(c.NombreRevit)));
            Tomar(lista.Where(c => IsPlainField(c) && string.Equals(c.NombreRevit, "TELVIVIO_PARTIDA", StringComparison.OrdinalIgnoreCase)));
            Tomar(lista.Where(IsPlainField));
            foreach (var c in lista)
            {
                // A chosen key that does not group becomes a sort field, so the summary stays
                // ordered by it.
                if (claves.Contains(c)) { if (!c.EsAgrupacion) c.EsOrden = true; continue; }
                bool eleg = IsPlainField(c);
                c.EsAgrupacion = false; c.EsOrden = false;
                // Plain fields that were not chosen are hidden; calculated, totalizable and
                // magnitude fields stay visible with both flags cleared.
                if (eleg) c.EsOculto = true;
            }
        }

        /// <summary>Campos elegibles como clave: visibles, no calculados, no totalizables y sin magnitud.</summary>
        internal static bool IsPlainField(CampoConfig c)
            => !c.EsOculto && !c.EsCalculado && !c.EsTotalizable && c.Magnitud == MagnitudTipo.Ninguna;

        /// <summary>Campos que el resumen muestra (los no ocultos).</summary>
        public static List<CampoConfig> CamposVisibles(IEnumerable<CampoConfig> campos, int builtInCategoryId)
            => Campos(campos, builtInCategoryId).Where(c => !c.EsOculto).ToList();

        /// <summary>
        /// Agrupa las filas raw (ya en celdas, en el orden de `campos`) sobre las claves
        /// y resuelve los finos. Devuelve las filas del resumen.
        /// </summary>
        public static List<List<CeldaExport>> Agrupar(IList<CampoConfig> campos,
            IEnumerable<List<CeldaExport>> filas)
        {
            var salida = new List<List<CeldaExport>>();
            if (campos == null || filas == null) return salida;
            // Son claves los campos agrupados y los ordenados.
            var claves = Enumerable.Range(0, campos.Count)
                                   .Where(i => campos[i].EsAgrupacion || campos[i].EsOrden).ToArray();
            // Totalizable columns and count columns are added up across merged rows; every other
            // column is either a key or must agree.
            var sumables = new HashSet<int>(Enumerable.Range(0, campos.Count)
                .Where(i => campos[i].EsTotalizable || campos[i].Magnitud == MagnitudTipo.Conteo));
            var indice = new Dictionary<string, List<CeldaExport>>(StringComparer.Ordinal);
            foreach (var fila in filas)
            {
                if (fila == null) continue;
                // Key cells are joined with the ASCII unit separator so that different splits of
                // the same text do not collide; a row shorter than a key index contributes an
                // empty string. Level fields are keys here only when their flags say so.
                string clave = string.Join("\u001F", claves.Select(i => i < fila.Count ? fila[i].ToString() : string.Empty));
                if (!indice.TryGetValue(clave, out var acum))
                {
                    // The first row of a group is copied cell by cell, so summing never writes
                    // into the caller's row.
                    acum = fila.Select(Copia).ToList();
                    indice[clave] = acum;
                    salida.Add(acum);
                    continue;
                }
                // Only positions present in both rows are merged; extra cells in later rows are
                // dropped.
                for (int i = 0; i < Math.Min(acum.Count, fila.Count); i++)
                {
                    // Example: rows (A, 2, x) and (A, 3, y), with key column 0 and column 1
                    // summable, merge into (A, 5, blank). Once blanked, a column stays blank for
                    // the rest of the group.
                    if (sumables.Contains(i)) acum[i] = Sumar(acum[i], fila[i]);
                    else if (Array.IndexOf(claves, i) < 0 && !Iguales(acum[i], fila[i]))
                        acum[i] = CeldaExport.DeTexto(string.Empty);   // fino que no cuadra → en blanco
                }
            }
            return salida;
        }

        private static void MarcarAgrupacion(List<CampoConfig> lista, string nombreRevit)
        {
            // Matches the first field by case-insensitive Revit name; a missing field is skipped
            // silently, which is how an absent TELVIVIO_PARTIDA or Bar Diameter is left out.
            var c = lista.FirstOrDefault(x => string.Equals(x.NombreRevit, nombreRevit, StringComparison.OrdinalIgnoreCase));
            if (c == null) return;
            c.EsAgrupacion = true; c.EsOculto = false;
        }

        private static CeldaExport Sumar(CeldaExport a, CeldaExport b)
        {
            // A cell without a number takes the other cell's number if it has one, so text or
            // blank cells do not stop a total. The sum keeps the first cell's magnitude.
            if (!a.Numero.HasValue) return b.Numero.HasValue ? Copia(b) : a;
            if (!b.Numero.HasValue) return a;
            return CeldaExport.DeNumero(a.Numero.Value + b.Numero.Value, a.Magnitud);
        }

        private static bool Iguales(CeldaExport a, CeldaExport b)
        {
            // A number never equals a text cell; two numbers match within 1e-9, and otherwise the
            // texts are compared ordinally.
            if (a.Numero.HasValue || b.Numero.HasValue)
                return a.Numero.HasValue && b.Numero.HasValue && Math.Abs(a.Numero.Value - b.Numero.Value) < 1e-9;
            return string.Equals(a.Texto, b.Texto, StringComparison.Ordinal);
        }

        private static CampoConfig Copia(CampoConfig c) => new CampoConfig
        {
            NombreRevit = c.NombreRevit, NombreMostrar = c.NombreMostrar,
            EsAgrupacion = c.EsAgrupacion, EsOrden = c.EsOrden, EsOculto = c.EsOculto,
            EsCalculado = c.EsCalculado, EsTotalizable = c.EsTotalizable,
            Alineacion = c.Alineacion, Magnitud = c.Magnitud
        };

        private static CeldaExport Copia(CeldaExport c) => new CeldaExport { Texto = c.Texto, Numero = c.Numero, Magnitud = c.Magnitud };
    }
}
