/*
 * Holds one schedule task: code, name, start, end, type (default Construct), total cost and linked
 * element ids.
 */
using System;
using System.Collections.Generic;

namespace Evvilin.Bridge
{
    public sealed class Tarea4D
    {
        public string Codigo = string.Empty;

        public string Nombre = string.Empty;

        public DateTime Inicio;

        public DateTime Fin;

        public string Tipo = "Construct";

        public double CostoTotal;

        public List<long> Elementos = new List<long>();
    }
}
