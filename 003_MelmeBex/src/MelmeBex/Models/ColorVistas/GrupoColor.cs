/*
 * Holds the colour and graphic override settings that the add-in serializes to JSON. GrupoColor
 * carries per-group settings, and Predeterminado picks starting values by group key.
 * AjusteCategoria holds optional per-category overrides, where null means no data. InfoCategoria
 * ties a category to the group that governs it. GraficoCategoria is the non-nullable form, with
 * special string values in angle brackets.
 */
using System;
using System.Text.Json.Serialization;

namespace MelmeBex.Models.ColorVistas
{
    /// <summary>
    /// Configuracion de un grupo de color. Serializable a JSON.
    /// </summary>
    public sealed class GrupoColor
    {
        /// <summary>
        /// Backing field for Color. It has no initializer, so Color is null until it is set.
        /// </summary>
        private string color;

        public string Color
        { get => color; set => color = value; }
        public bool Solo { get; set; }
        public bool MedioTono { get; set; }

        /// <summary>Valores de arranque por clave de grupo.</summary>
        public static GrupoColor Predeterminado(string id)
        {
            // Matches are exact and case-sensitive. A null or unknown key falls to the default
            // branch, giving Transparencia 22 and Grosor 4 with Id stored as passed. Intensidad
            // 100 and Visible true always come from the initializers.
            switch (id)
            {
                case "filtros": return new GrupoColor { Id = id, Transparencia = -1, Grosor = 0 };
                case "ambientes":
                case "pisos":
                case "emplazamiento": return new GrupoColor { Id = id, Transparencia = 90, Grosor = 2 };
                case "anotacion":
                case "analitico":
                case "importadas": return new GrupoColor { Id = id, Transparencia = 0, Grosor = 2 };
                default: return new GrupoColor { Id = id, Transparencia = 22, Grosor = 4 };
            }
        }

        public string Id { get; set; } = string.Empty;
        public int Intensidad { get; set; } = 100;
        /// <summary>
        /// These initializers equal the default branch, so JSON that omits Transparencia or Grosor
        /// deserializes to 22 and 4. Only "filtros" starts at -1.
        /// </summary>
        public int Transparencia { get; set; } = 22;
        public int Grosor { get; set; } = 4;
        public bool Visible { get; set; } = true;
    }

    /// <summary>Ajustes por categoria de un grupo; null = sin dato.</summary>
    public sealed class AjusteCategoria
    {
        /// <summary>
        /// Each property is nullable so that unset can be told apart from a real value. Vacio,
        /// which is left out of the JSON, is true only when all fourteen are null, so Visible false
        /// or Transparencia 0 already makes the entry non-empty.
        /// </summary>
        public bool? Visible { get; set; }
        public string LineaColor { get; set; }
        public int? LineaGrosor { get; set; }
        public string LineaPatron { get; set; }
        public string SuperficieColor { get; set; }
        public string SuperficiePatron { get; set; }
        public int? Transparencia { get; set; }
        public string CorteColor { get; set; }
        public int? CorteGrosor { get; set; }
        public string CortePatron { get; set; }
        public string CorteRellenoColor { get; set; }
        public string CorteRelleno { get; set; }
        public bool? MedioTono { get; set; }
        public string NivelDetalle { get; set; }

        /// <summary>Ningun ajuste de la categoria tiene valor.</summary>
        [JsonIgnore]
        public bool Vacio => !Visible.HasValue && LineaColor == null && LineaGrosor == null && LineaPatron == null
            && SuperficieColor == null && SuperficiePatron == null && Transparencia == null
            && CorteColor == null && CorteGrosor == null && CortePatron == null
            && CorteRellenoColor == null && CorteRelleno == null && MedioTono == null && NivelDetalle == null;
    }

    /// <summary>Categoria de la tabla resuelta contra el documento.</summary>
    public sealed class InfoCategoria
    {
        /// <summary>
        /// Strings start empty rather than null, and GrupoBase falls back to "otros" when the group
        /// is not assigned.
        /// </summary>
        public string Clave { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        /// <summary>Grupo que gobierna la categoria.</summary>
        public string GrupoBase { get; set; } = "otros";
        public PestanaVista Pestana { get; set; }
        public CapaGrafica Capa { get; set; }
        public bool Cortable { get; set; }
    }

    /// <summary>
    /// Grafico de una categoria. Valores especiales entre "&lt;...&gt;".
    /// </summary>
    public sealed class GraficoCategoria
    {
        /// <summary>
        /// These special values share string fields with ordinary pattern and detail names; the
        /// angle brackets keep them apart.
        /// </summary>
        public const string Ninguno = "<ninguno>";
        public const string Solido = "<solido>";
        public const string PorVista = "<vista>";

        public bool Visible { get; set; } = true;
        /// <summary>
        /// Colour strings default to empty, not null, unlike AjusteCategoria, where null means no
        /// data.
        /// </summary>
        public string LineaColor { get; set; } = string.Empty;
        public int LineaGrosor { get; set; }
        public string LineaPatron { get; set; } = Ninguno;
        public string SuperficieColor { get; set; } = string.Empty;
        public string SuperficiePatron { get; set; } = Ninguno;
        /// <summary>
        /// -1 matches the "filtros" group default in GrupoColor.Predeterminado, not the 0 to 90
        /// used by the other groups.
        /// </summary>
        public int Transparencia { get; set; } = -1;
        public string CorteColor { get; set; } = string.Empty;
        public int CorteGrosor { get; set; }
        public string CortePatron { get; set; } = Ninguno;
        public string CorteRellenoColor { get; set; } = string.Empty;
        public string CorteRelleno { get; set; } = Ninguno;
        public bool MedioTono { get; set; }
        public string NivelDetalle { get; set; } = PorVista;
        public bool Recolorear { get; set; }
    }
}
