/*
 * Rules of the view-color profile: the groups and the order in which they are evaluated, the group
 * and graphic layer of each model category, the color a group resolves to (its own or the base
 * color, toned by intensity), and the graphics of one category: the group's values, then the
 * category's own settings over them. Colors are six hex digits with no leading '#'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.ColorVistas;

namespace ContractDocuments
{
    internal static class ViewColorRules
    {
        /// <summary>Ids de los grupos en el orden en que se evaluan: los de GrupoColor.Predeterminado
        /// y "otros", el grupo por defecto de InfoCategoria.</summary>
        public static readonly IReadOnlyList<string> Orden = new[]
        {
            "ambientes", "pisos", "emplazamiento", "otros", "anotacion", "analitico", "importadas", "filtros",
        };

        private static readonly HashSet<long> Ambientes = Ids(BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Areas, BuiltInCategory.OST_MEPSpaces);
        private static readonly HashSet<long> Pisos = Ids(BuiltInCategory.OST_Floors);
        private static readonly HashSet<long> Emplazamiento = Ids(BuiltInCategory.OST_Topography, BuiltInCategory.OST_Site,
            BuiltInCategory.OST_Planting, BuiltInCategory.OST_Parking);
        private static readonly HashSet<long> Lineas = Ids(BuiltInCategory.OST_Lines, BuiltInCategory.OST_RoomSeparationLines);

        private static HashSet<long> Ids(params BuiltInCategory[] categorias) => new HashSet<long>(categorias.Select(c => (long)c));

        /// <summary>Perfil nuevo con todos los grupos; colorBase null deja el color base por defecto.</summary>
        public static PerfilColorVistas CreateProfile(string colorBase)
        {
            var p = new PerfilColorVistas();
            if (!string.IsNullOrEmpty(colorBase)) p.ColorBase = colorBase;
            FillProfileGroups(p);
            return p;
        }

        /// <summary>Crea los grupos que falten, con sus valores predeterminados.</summary>
        public static void FillProfileGroups(PerfilColorVistas p)
        {
            if (p.Grupos == null) p.Grupos = new List<GrupoColor>();
            foreach (var id in Orden) p.Grupo(id);
        }

        /// <summary>Grupo de una categoría de modelo por su id de Revit.</summary>
        public static string GetCategoryGroup(long id)
        {
            if (Ambientes.Contains(id)) return "ambientes";
            if (Pisos.Contains(id)) return "pisos";
            if (Emplazamiento.Contains(id)) return "emplazamiento";
            return "otros";
        }

        /// <summary>Capa que se colorea en una categoría de modelo: las líneas de modelo solo en sus
        /// líneas, ambientes y emplazamiento en su superficie, las demás como sólido.</summary>
        public static CapaGrafica GetGraphicLayer(long id)
        {
            if (Lineas.Contains(id)) return CapaGrafica.Lineas;
            if (Ambientes.Contains(id) || Emplazamiento.Contains(id)) return CapaGrafica.Superficie;
            return CapaGrafica.Solido;
        }

        /// <summary>La asignación individual de la categoría, o su grupo base.</summary>
        public static string ResolveCategoryGroup(PerfilColorVistas perfil, InfoCategoria info)
            => perfil.Asignaciones.TryGetValue(info.Clave, out var grupo) && !string.IsNullOrEmpty(grupo) ? grupo : info.GrupoBase;

        /// <summary>Color del grupo (el propio o el base) con su intensidad y la del perfil.</summary>
        public static string ResolveGroupColor(PerfilColorVistas perfil, GrupoColor grupo)
            => ShadeHex(grupo.Color ?? perfil.ColorBase, grupo.Intensidad * perfil.Intensidad / 100);

        /// <summary>Gráfico de una categoría: los valores de su grupo y, encima, sus propios ajustes.</summary>
        public static GraficoCategoria BuildCategoryGraphics(PerfilColorVistas perfil, InfoCategoria info)
        {
            GrupoColor grupo = perfil.Grupo(ResolveCategoryGroup(perfil, info));
            string color = ResolveGroupColor(perfil, grupo);
            // Con un grupo en solo, los demás grupos se ocultan.
            bool oculto = !grupo.Solo && perfil.Grupos.Any(g => g.Solo);
            var g = new GraficoCategoria
            {
                Visible = grupo.Visible && !oculto,
                LineaColor = color,
                LineaGrosor = grupo.Grosor,
                Transparencia = grupo.Transparencia,
                MedioTono = grupo.MedioTono,
            };
            switch (info.Capa)
            {
                case CapaGrafica.Filtro:
                    // Un filtro conserva sus gráficos y solo cambia de color.
                    g.Recolorear = true;
                    break;
                case CapaGrafica.Solido:
                case CapaGrafica.Superficie:
                    g.SuperficieColor = color;
                    g.SuperficiePatron = GraficoCategoria.Solido;
                    break;
            }
            if (info.Cortable && info.Capa != CapaGrafica.Filtro)
            {
                g.CorteColor = color;
                g.CorteGrosor = grupo.Grosor;
                if (info.Capa == CapaGrafica.Solido)
                {
                    g.CorteRellenoColor = color;
                    g.CorteRelleno = GraficoCategoria.Solido;
                }
            }

            if (!perfil.Ajustes.TryGetValue(info.Clave, out AjusteCategoria a)) return g;
            if (a.Visible.HasValue) g.Visible = a.Visible.Value && !oculto;
            g.LineaColor = a.LineaColor ?? g.LineaColor;
            g.LineaGrosor = a.LineaGrosor ?? g.LineaGrosor;
            g.LineaPatron = a.LineaPatron ?? g.LineaPatron;
            g.SuperficieColor = a.SuperficieColor ?? g.SuperficieColor;
            g.SuperficiePatron = a.SuperficiePatron ?? g.SuperficiePatron;
            g.Transparencia = a.Transparencia ?? g.Transparencia;
            g.CorteColor = a.CorteColor ?? g.CorteColor;
            g.CorteGrosor = a.CorteGrosor ?? g.CorteGrosor;
            g.CortePatron = a.CortePatron ?? g.CortePatron;
            g.CorteRellenoColor = a.CorteRellenoColor ?? g.CorteRellenoColor;
            g.CorteRelleno = a.CorteRelleno ?? g.CorteRelleno;
            g.MedioTono = a.MedioTono ?? g.MedioTono;
            g.NivelDetalle = a.NivelDetalle ?? g.NivelDetalle;
            return g;
        }

        /// <summary>Rojo, verde y azul de un color hex, con o sin '#'; negro si no se lee.</summary>
        public static (byte r, byte g, byte b) ParseHexColor(string hex)
        {
            string s = (hex ?? string.Empty).Trim().TrimStart('#');
            if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v))
                return (0, 0, 0);
            return ((byte)((v >> 16) & 255), (byte)((v >> 8) & 255), (byte)(v & 255));
        }

        public static string FormatRgb(byte r, byte g, byte b) => $"{r:X2}{g:X2}{b:X2}";

        /// <summary>El color a una intensidad de 0 a 100: 100 lo deja igual, menos lo aclara hacia el blanco.</summary>
        public static string ShadeHex(string hex, int intensidad)
        {
            double f = Math.Max(0, Math.Min(100, intensidad)) / 100.0;
            var (r, g, b) = ParseHexColor(hex);
            byte Tono(byte c) => (byte)Math.Round(255 - (255 - c) * f);
            return FormatRgb(Tono(r), Tono(g), Tono(b));
        }
    }
}
