/*
 * Turns one scanned category into the setup for its quantity sheet. The partida is resolved first,
 * because its TituloTabla names the table and its code, description and unit are carried into the
 * config. The category's fields are then copied and completed with what every sheet needs: a
 * grouping column at the front, a count column, and level information, given either as the CJ
 * location pair or as a single Level column.
 */
using System;
using System.Linq;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    public static class ElementMapper
    {
        public static ScheduleConfig MapToScheduleConfig(CategoriaConfig cat, DisciplinaType disciplina, string prefijo, bool incluirTotales, bool hayUbicacionCJ = false)
        {
            if (cat == null) throw new ArgumentNullException(nameof(cat));

            // La partida de construcción es la identidad del ítem y da el título de la tabla.
            var partida = PartidaResolver.Resolver(cat);
            var nombreTabla = partida.TituloTabla(cat.Nombre);

            // Works on a copy, so the columns added below never change cat.Campos. A null field
            // list starts empty and is filled only by the default columns below.
            var campos = cat.Campos != null ? cat.Campos.ToList() : new System.Collections.Generic.List<CampoConfig>();

            // Toda hoja agrupa: sin un campo de agrupación los elementos se volcarían
            // como filas idénticas y sin criterio.
            if (!campos.Any(c => c.EsAgrupacion))
                campos.Insert(0, CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"));

            if (!campos.Any(c => c.Magnitud == MagnitudTipo.Conteo))
                campos.Add(CampoConfig.Cantidad());

            // Does a case-insensitive substring test on the Revit parameter name. Level, Reference
            // Level and any name holding Nivel or Constraint all count, so the conduit entry, for
            // example, gets no extra level column.
            bool tieneNivelPropio = campos.Any(c =>
                (c.NombreRevit ?? string.Empty).IndexOf("Level", StringComparison.OrdinalIgnoreCase) >= 0
             || (c.NombreRevit ?? string.Empty).IndexOf("Nivel", StringComparison.OrdinalIgnoreCase) >= 0
             || (c.NombreRevit ?? string.Empty).IndexOf("Constraint", StringComparison.OrdinalIgnoreCase) >= 0);

            // Con ubicación CJ se agregan CJ_Nivel / CJ_Eje_Cercano si aún no están;
            // si no, el nivel solo se inyecta cuando no hay campo equivalente.
            if (hayUbicacionCJ)
            {
                if (!campos.Any(c => c.NombreRevit == "CJ_Nivel")) campos.Add(CampoConfig.Texto("CJ_Nivel", "Nivel"));
                if (!campos.Any(c => c.NombreRevit == "CJ_Eje_Cercano")) campos.Add(CampoConfig.Texto("CJ_Eje_Cercano", "Eje"));
            }
            else if (!tieneNivelPropio)
            {
                campos.Add(CampoConfig.Texto("Level", "Nivel"));
            }

            return new ScheduleConfig
            {
                NombreTabla = nombreTabla,
                Disciplina = disciplina,
                Categoria = cat.NombreRevit,
                BuiltInCategoryId = cat.BuiltInCategoryId,
                Campos = campos,
                IncluirTotales = incluirTotales,
                Prefijo = prefijo ?? string.Empty,
                FiltroRevit = cat.FiltroRevit ?? string.Empty,
                PartidaCodigo = partida.Codigo,
                PartidaDescripcion = partida.Descripcion,
                Unidad = partida.Unidad
            };
        }
    }
}
