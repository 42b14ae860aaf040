/*
 * Holds the user's view-coloring profile: base color, intensity, detail and 3D style, ordered
 * groups, per-category group overrides, and per-key settings. Grupo and Ajuste are get-or-create
 * helpers that add missing entries to the profile. Compactar removes settings whose Vacio is true.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.ColorVistas
{
    /// <summary>Perfil del usuario: lo que se persiste y se vuelve a aplicar al entrar.</summary>
    public sealed class PerfilColorVistas
    {
        /// <summary>
        /// Six hex digits with no leading '#'.
        /// </summary>
        public string ColorBase { get; set; } = "1E6EC8";
        public int Intensidad { get; set; } = 100;
        public string NivelDetalle { get; set; } = "Fine";
        public string Estilo3D { get; set; } = "ShadingWithEdges";

        /// <summary>Grupos en el orden en que se evalúan las categorías.</summary>
        public List<GrupoColor> Grupos { get; set; } = new List<GrupoColor>();

        /// <summary>Sobrescrituras individuales: idCategoria de Revit → idGrupo.</summary>
        public Dictionary<string, string> Asignaciones { get; set; } = new Dictionary<string, string>();

        /// <summary>Ajustes por clave de categoría.</summary>
        public Dictionary<string, AjusteCategoria> Ajustes { get; set; } = new Dictionary<string, AjusteCategoria>();

        /// <summary>El grupo con el id dado, creándolo con sus valores predeterminados si no existe.</summary>
        public GrupoColor Grupo(string id)
        {
            // A linear search with exact, case-sensitive comparison; if ids are duplicated, the
            // earliest group wins.
            var existente = Grupos.FirstOrDefault(g => g.Id == id);
            if (existente != null) return existente;
            // A new group is appended, so it is evaluated after every existing group.
            var nuevo = GrupoColor.Predeterminado(id);
            Grupos.Add(nuevo);
            return nuevo;
        }

        /// <summary>El ajuste de una clave, creándolo si no existe.</summary>
        public AjusteCategoria Ajuste(string clave)
        {
            // The dictionary uses its default comparer, so keys differing only by case are
            // separate entries. A null key throws.
            if (!Ajustes.TryGetValue(clave, out var ajuste))
            {
                ajuste = new AjusteCategoria();
                Ajustes[clave] = ajuste;
            }
            return ajuste;
        }

        /// <summary>Quita los ajustes sin nada que decir: una clave ausente ya vale lo mismo.</summary>
        public void Compactar()
        {
            // The keys are copied with ToList before removal, because removing entries while
            // enumerating the dictionary would throw.
            foreach (var clave in Ajustes.Where(p => p.Value.Vacio).Select(p => p.Key).ToList())
                Ajustes.Remove(clave);
        }
    }
}
