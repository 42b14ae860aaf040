/*
 * The result record of an import, whose public counters and two read-only text lists (detail and
 * timing notes) gather what an import reports. The states an imported element can end in are
 * declared with the import report, in PuenteImportador.TablasEInforme.
 */
#pragma warning disable CS0436
using System.Collections.Generic;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal sealed class ResultadoImportacion
    {
        public int Nativos, Familias, Formas, Fallidos, Habitaciones, Niveles, Ejes, Materiales, FamiliasCreadas, FamiliasOriginales;
        public readonly List<string> Detalle = new List<string>();
        public readonly List<string> Tiempos = new List<string>();
    }
}
