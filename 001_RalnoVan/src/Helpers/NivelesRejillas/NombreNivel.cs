/*
 * Data shapes for a level-naming proposal: a parsed existing name, one editable row per level, a
 * proposal holding the rows plus the names that fit no discipline, and enums for where the
 * proposal starts and what each row will do. Rows keep their original name and elevation next to
 * the edited ones, so changes can be found by comparing the two.
 */
using System.Collections.Generic;

namespace RalnoVan.Helpers.NivelesRejillas
{
    /// <summary>
    /// Un nombre leído de Revit con su troceo ya hecho: disciplina, prefijo y base.
    /// </summary>
    public sealed class NombreNivel
    {
        public NombreNivel(Disciplina disciplina, string prefijo, string baseNombre)
        {
            this.Disciplina = disciplina;
            Prefijo = prefijo;
            Base = baseNombre;
        }

        public Disciplina Disciplina { get; }
        public string Prefijo { get; }
        public string Base { get; }
    }

    public sealed class FilaPropuesta
    {
        // Prefijo = siglas de ESTA fila. Viene del nombre al aplicar o del tipo de
        // vista al crear, y VIVE después: es lo que el usuario corrige y lo que el
        // renombrado escribe — el prefijo nunca se recalcula.
        public string Prefijo { get; set; } = "";
        public string Base { get; set; } = "";
        public string NombreOriginal { get; set; } = ""; // para detectar si se tocó el texto
        public double Cota { get; set; }
        /// <summary>
        /// Until something sets it, this holds the enum's first member, Existente.
        /// </summary>
        public EstadoNivel Estado { get; set; }

        // Para saber si el usuario ha retocado la cota aunque el nombre no haya cambiado.
        public double CotaOriginal { get; set; }

        // Null en filas nuevas.
        public long? Id { get; set; }
    }

    /// <summary>
    /// Propuesta de niveles para el modelo: su origen, las filas y los nombres
    /// que no pertenecen a ninguna disciplina.
    /// </summary>
    public sealed class PropuestaNiveles
    {
        /// <summary>
        /// Until something sets it, this holds Existentes, the first member.
        /// </summary>
        public OrigenPropuesta Tipo { get; set; }

        public Disciplina? Origen { get; set; }
        /// <summary>
        /// Getter-only lists are filled in place, and their references never change.
        /// </summary>
        public List<FilaPropuesta> Filas { get; } = new List<FilaPropuesta>();
        public List<string> Ajenos { get; } = new List<string>();
    }
}
