using System;
using System.Collections.Generic;

namespace RalnoVan;

/// <summary>
/// Los datos del elemento seleccionado más el contexto de la selección: las secciones distintas
/// que reúne (más de una avisa de una selección heterogénea).
/// </summary>
public class ContextoElemento : DatosBase
{
    public IReadOnlyList<string> SeccionesSeleccion { get; set; } = Array.Empty<string>();
}
