/*
 * Transfer object for a filter applied in a view: its name, its visibility (true by default) and
 * its graphic overrides.
 */
namespace MelmeBex.Commands.PuenteVersiones
{
    public sealed class FiltroVistaDto
    {
        public string Nombre { get; set; } = "";
        public bool Visible { get; set; } = true;
        public GraficoDto Graficos { get; set; }
    }
}
