/*
 * Declares the states an imported element can end in, and the result record whose public counters
 * and two read-only text lists (detail and timing notes) gather what an import reports.
 */
#pragma warning disable CS0436
using System.Collections.Generic;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal sealed partial class PuenteImportador
    {
        enum EstadoElemento { Nativo, FamiliaOriginal, FamiliaRecreada, FamiliaParametrica, Geometria, NoImportado }
    }

    internal sealed class ResultadoImportacion
    {
        public int Nativos, Familias, Formas, Fallidos, Habitaciones, Niveles, Ejes, Materiales, FamiliasCreadas, FamiliasOriginales;
        public readonly List<string> Detalle = new List<string>();
        public readonly List<string> Tiempos = new List<string>();
    }
}
