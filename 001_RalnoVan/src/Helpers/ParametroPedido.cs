/*
 * One dimension asked of a type: the built-in parameters that may hold it, then the names to look
 * up when none of them does, and the value in feet.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public sealed class ParametroPedido
    {
        public IReadOnlyList<BuiltInParameter> Integrados { get; }
        public IReadOnlyList<string> Nombres { get; }
        public double ValorFt { get; }

        public ParametroPedido(BuiltInParameter[] integrados, string[] nombres, double valorFt)
        {
            Integrados = integrados ?? new BuiltInParameter[0];
            Nombres = (nombres ?? new string[0]).Where(n => !string.IsNullOrEmpty(n)).ToArray();
            ValorFt = valorFt;
        }

        /// <summary>The first of the parameters that the element has and that holds a number.</summary>
        public Parameter? Buscar(Element e) =>
            Integrados.Select(e.get_Parameter).Concat(Nombres.Select(e.LookupParameter))
                .FirstOrDefault(p => p != null && p.StorageType == StorageType.Double);

        public string Descripcion => string.Join("/", Nombres.Concat(Integrados.Select(b => b.ToString())));
    }
}
