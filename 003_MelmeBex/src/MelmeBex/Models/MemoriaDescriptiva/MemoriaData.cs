/*
 * Plain mutable data holders for a descriptive project report: project and client details with the
 * responsible professionals, quantity rows, and per-specialty lists and technical data. Every
 * string and collection starts non-null, so readers need no null checks. Only the logo and
 * signature paths may be null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.MemoriaDescriptiva
{
    public sealed class ProfesionalResponsable
    {
        public string NombreCompleto { get; set; } = "";
        public string Especialidad { get; set; } = "";
        public string Colegiatura { get; set; } = "";
        public string? FirmaPath { get; set; } = null;

        /// <summary>
        /// Clone copies each field into a new object. All the fields are strings, so later edits to
        /// the clone do not reach the original.
        /// </summary>
        public ProfesionalResponsable Clone() => new()
        {
            NombreCompleto = NombreCompleto,
            Especialidad = Especialidad,
            Colegiatura = Colegiatura,
            FirmaPath = FirmaPath
        };
    }

    public sealed class MemoriaProjectData
    {
        public string NombreProyecto { get; set; } = "";
        public string Cliente { get; set; } = "";
        public string Contratista { get; set; } = "";
        public string Departamento { get; set; } = "";
        public string Provincia { get; set; } = "";
        public string Distrito { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string CodigoExpediente { get; set; } = "";
        /// <summary>
        /// Fecha takes the local date at the moment the object is constructed.
        /// </summary>
        public DateTime Fecha { get; set; } = DateTime.Today;
        public string? LogoPath { get; set; } = null;

        public List<ProfesionalResponsable> Profesionales { get; set; } = new();

        /// <summary>Línea de ubicación: Dirección, Distrito, Provincia, Departamento.</summary>
        public string UbicacionCompleta()
        {
            // Blank parts are dropped and the rest trimmed and joined with ", ". With only
            // Distrito and Departamento filled, the result is those two values; with every part
            // blank, it is "—".
            var partes = new[] { Direccion, Distrito, Provincia, Departamento }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim());
            var linea = string.Join(", ", partes);
            return string.IsNullOrWhiteSpace(linea) ? "—" : linea;
        }
    }

    public sealed class MetradoRow
    {
        public string Descripcion { get; set; } = "";
        public string Unidad { get; set; } = "";
        public double Cantidad { get; set; }

        /// <summary>
        /// The parameterless constructor leaves both texts empty and the quantity at zero.
        /// </summary>
        public MetradoRow()
        {
        }

        public MetradoRow(string descripcion, string unidad, double cantidad)
        {
            Descripcion = descripcion;
            Unidad = unidad;
            Cantidad = cantidad;
        }
    }

    public sealed class EspecialidadData
    {
        public string Nombre { get; set; } = "";
        public List<string> Niveles { get; set; } = new();
        public List<string> Materiales { get; set; } = new();
        public List<MetradoRow> Cuadro { get; set; } = new();
        public Dictionary<string, string> DatosTecnicos { get; set; } = new();

        public DocumentDiscipline Disciplina { get; set; }

        public int TotalElementos { get; set; }
        /// <summary>
        /// TieneElementos is derived from TotalElementos, so only the count needs setting. A zero
        /// or negative count reads as false.
        /// </summary>
        public bool TieneElementos => TotalElementos > 0;

        public int NivelesOmitidos { get; set; }
        public int MaterialesOmitidos { get; set; }
    }
}
