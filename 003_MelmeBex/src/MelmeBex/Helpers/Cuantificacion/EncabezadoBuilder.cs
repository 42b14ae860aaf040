/*
 * Fills an EncabezadoHoja field by field. Title, company, partida, date and level accent go
 * through the shared helpers below, and every other text field defaults to an empty string when
 * null.
 */
using System;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    // Encabezado único de hoja, construido desde la configuración de tabla o desde
    // la exportación completa con los mismos criterios.
    public static class EncabezadoBuilder
    {
        /// <summary>
        /// Dates the header with the current clock time and takes the partida from the config; the
        /// project name and level index come from the caller.
        /// </summary>
        public static EncabezadoHoja Desde(ScheduleConfig config, string nombreProyecto, int nivelIndice)
        {
            return new EncabezadoHoja
            {
                Titulo = Titulo(config.PartidaCodigo, config.PartidaDescripcion, config.NivelFiltro, config.Resumen),
                Empresa = Empresa(config.Empresa),
                LogoPath = config.LogoPath ?? string.Empty,
                Proyecto = nombreProyecto ?? string.Empty,
                Propietario = config.Cliente ?? string.Empty,
                Ubicacion = config.Ubicacion ?? string.Empty,
                Partida = TextoPartida(config.CodigoProyecto, config.Partida),
                HojaNumero = config.HojaNumero ?? string.Empty,
                Fecha = FechaConRevision(DateTime.Now, config.Revision),
                RealizadoPor = config.Especialista ?? string.Empty,
                RevisadoPor = config.RevisadoPor ?? string.Empty,
                AcentoNivel = Acento(nivelIndice, config.NivelFiltro)
            };
        }

        /// <summary>
        /// Here the date, level index and project name all come from the request, and the title
        /// uses the partida passed in.
        /// </summary>
        public static EncabezadoHoja Desde(FullExportRequest request, CategoriaExportData categoria, PartidaInfo partida)
        {
            return new EncabezadoHoja
            {
                Titulo = Titulo(partida.Codigo, partida.Descripcion, request.NivelFiltro, request.Resumen),
                Empresa = Empresa(request.Empresa),
                LogoPath = request.LogoPath ?? string.Empty,
                Proyecto = request.NombreProyecto ?? string.Empty,
                Propietario = request.Cliente ?? string.Empty,
                Ubicacion = request.Ubicacion ?? string.Empty,
                Partida = TextoPartida(request.Codigo, request.Partida),
                HojaNumero = request.HojaNumero ?? string.Empty,
                Fecha = FechaConRevision(request.Fecha, request.Revision),
                RealizadoPor = request.Especialista ?? string.Empty,
                RevisadoPor = request.RevisadoPor ?? string.Empty,
                AcentoNivel = Acento(request.NivelIndice, request.NivelFiltro)
            };
        }

        // "05.02.12.05 PAREDES (PISO 1)": el nivel se añade entre paréntesis cuando existe.
        public static string Titulo(string codigo, string descripcion, string nivel, bool resumen = false)
        {
            // Example: code 09.02.01, description CONDUIT, level PISO 2 and resumen true give
            // "09.02.01 CONDUIT (PISO 2) — RESUMEN". With a blank code only the description is
            // kept, and when code, description and level are all blank the fixed title HOJA DE
            // METRADO is used.
            string pieza = !string.IsNullOrWhiteSpace(codigo)
                ? (codigo + " " + descripcion).Trim()
                : descripcion ?? string.Empty;

            string titulo = pieza;
            if (!string.IsNullOrWhiteSpace(nivel))
                titulo = titulo + " (" + nivel + ")";
            if (string.IsNullOrWhiteSpace(titulo))
                titulo = "HOJA DE METRADO";
            return resumen ? titulo + " — RESUMEN" : titulo;
        }

        /// <summary>
        /// A blank company falls back to a fixed name; any other value is upper-cased with the
        /// invariant culture.
        /// </summary>
        private static string Empresa(string empresa)
            => string.IsNullOrWhiteSpace(empresa) ? "EVVILIN" : empresa.ToUpperInvariant();

        /// <summary>
        /// Null parts concatenate as empty strings and Trim drops the spare space, so a missing
        /// code leaves just the partida text.
        /// </summary>
        public static string TextoPartida(string codigo, string partida)
            => (codigo + " " + partida).Trim();

        /// <summary>
        /// Produces dd/MM/yyyy alone, or, when a revision is given, the date followed by three
        /// spaces, a dot, three spaces and "Rev." plus the revision.
        /// </summary>
        public static string FechaConRevision(DateTime fecha, string revision)
            => string.IsNullOrWhiteSpace(revision)
                ? fecha.ToString("dd/MM/yyyy")
                : string.Format("{0:dd/MM/yyyy}   ·   Rev. {1}", fecha, revision);

        // Con índice válido el acento sale de la paleta por posición; si no, por nombre de nivel.
        private static ColorRgb Acento(int nivelIndice, string nivelNombre)
            => nivelIndice >= 0
                ? PaletaNiveles.PorIndice(nivelIndice)
                : PaletaNiveles.PorNombre(nivelNombre);
    }
}
