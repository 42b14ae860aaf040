/*
 * Decision rules, with no Revit calls, for whether a design group's reinforcement is already in a
 * piece. They rely on an optional marker that records a group name and a semicolon-separated list
 * of piece ids. Completo splits the groups into complete ones, for which steel hosted in the piece
 * is enough, and the additive ones in Aditivos, which need their own marker. Choca answers for one
 * piece and ChocaUnion for every piece of a joint; EscribirPiezas and LeerPiezas write and parse
 * the id list kept in the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Decide si un refuerzo del diseño ya pasa el acero del grupo, para no
    /// armarlo de nuevo.
    ///
    /// <para>Sin esta regla abrir dos veces la herramienta apilaba las
    /// armaduras.</para>
    /// </summary>
    internal static class ReglaAceroExistente
    {
        /// <summary>
        /// Los grupos aditivos: para ellos el acero alojado en la pieza no basta,
        /// hace falta el marcador del grupo sobre esa pieza.
        /// </summary>
        static readonly HashSet<GrupoArmado> Aditivos = new HashSet<GrupoArmado>
        {
            GrupoArmado.Nudo,
            GrupoArmado.Vano,
            GrupoArmado.MuroEsquina,
            GrupoArmado.MuroBorde
        };

        public static bool Completo(GrupoArmado grupo)
        {
            // Any GrupoArmado value not listed in Aditivos counts as complete.
            return !Aditivos.Contains(grupo);
        }

        /// <summary>
        /// ¿La armadura del diseño ya está cubierta por la pieza?
        ///
        /// <para>Sin marcador, cuenta sólo el acero alojado en la pieza y sólo para
        /// grupos completos. Con marcador, debe ser el de este grupo, y la pieza
        /// debe estar entre <paramref name="piezasMarca"/> o, en un grupo completo,
        /// tener el acero alojado.</para>
        /// </summary>
        public static bool Choca(GrupoArmado grupo, string grupoMarca, ICollection<long> piezasMarca,
            long pieza, bool alojadaEnPieza)
        {
            // Sin marcador reconocible se queda el criterio por alojamiento.
            if (grupoMarca == null)
            {
                return Completo(grupo) && alojadaEnPieza;
            }

            // The marker is compared with the enum name as text. A marker from another group never
            // blocks, even when steel is hosted; for example, a Vano marker does not stop Nudo.
            if (grupoMarca != grupo.ToString()) return false;

            // With the right marker, an additive group still needs the piece in the list, whereas
            // a complete group is also satisfied by hosted steel.
            return (piezasMarca != null && piezasMarca.Contains(pieza))
                || (Completo(grupo) && alojadaEnPieza);
        }

        /// <summary>
        /// ¿Las piezas de la unión ya llevan este grupo?
        ///
        /// <para>Exige el marcador del grupo y que todas las piezas de la unión
        /// estén entre las marcadas.</para>
        /// </summary>
        public static bool ChocaUnion(GrupoArmado grupo, string grupoMarca, ICollection<long> piezasMarca,
            IEnumerable<long> union)
        {
            // Hosted steel plays no part here. With an empty union, All is true, so a matching
            // marker alone is enough.
            return grupoMarca == grupo.ToString()
                && piezasMarca != null
                && union.All(piezasMarca.Contains);
        }

        /// <summary>
        /// Las piezas que llevan este grupo se guardan en UN marcador con los ids
        /// separados por punto y coma.
        /// </summary>
        public static string EscribirPiezas(IEnumerable<long> piezas)
        {
            // For example, 101 and 205 become "101;205".
            return string.Join(";", piezas);
        }

        public static HashSet<long> LeerPiezas(string texto)
        {
            var piezas = new HashSet<long>();
            // Null reads as empty, and parts that are not integers, such as the empty part after a
            // trailing ';', are skipped. Duplicates collapse in the set; for example, " 101;
            // x;205;101" gives {101, 205}.
            foreach (var parte in (texto ?? string.Empty).Split(';'))
            {
                if (long.TryParse(parte.Trim(), out long id)) piezas.Add(id);
            }
            return piezas;
        }
    }
}
