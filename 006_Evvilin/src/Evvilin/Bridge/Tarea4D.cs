/*
 * Holds one 4D schedule task: code, name, type defaulting to Construct, start and end dates, total
 * cost and linked element ids.
 */
using System;
using System.Collections.Generic;

namespace Evvilin.Bridge
{
 // Tarea 4D con su tipo, fechas, costo y elementos asociados.
 public sealed class Tarea4D
 {
 public string Codigo = string.Empty;
 public string Nombre = string.Empty;
 public string Tipo = "Construct";
 public DateTime Inicio;
 public DateTime Fin;
 public double CostoTotal;
 public List<long> Elementos = new List<long>();
 }
}
