/*
 * Finds or makes the family type that has given dimensions, for the CAD-to-model windows: a type of
 * the same family whose dimension parameters already hold the values is reused; otherwise the chosen
 * type is duplicated under the label the caller gives and the values are written on the copy. A
 * type that lacks a required dimension is left as chosen and the fact goes to Avisos (once each).
 * Types must be made inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public sealed class CatalogBuilder
    {
        /// <summary>Values within this (about 0.3 mm) count as equal.</summary>
        private const double Tol = 0.001;

        private readonly Document _doc;
        private readonly CatalogDimensions _dimensiones;
        private readonly List<string> _avisos = new List<string>();

        public CatalogBuilder(Document doc, CatalogDimensions dimensiones)
        {
            _doc = doc;
            _dimensiones = dimensiones;
        }

        /// <summary>Types made in this run.</summary>
        public int Creados { get; private set; }

        /// <summary>Why a requested size was not given its own type.</summary>
        public IReadOnlyList<string> Avisos => _avisos;

        /// <summary>A length in whole centimetres, as type labels show it: 0.984 ft gives "30".</summary>
        public string LadoCm(double ft) => Math.Round(ft * 30.48).ToString(CultureInfo.InvariantCulture);

        /// <summary>A length in whole millimetres, as type labels show it: 0.984 ft gives "300".</summary>
        public string Milimetros(double ft) => Math.Round(ft * 304.8).ToString(CultureInfo.InvariantCulture);

        /// <summary>Sized type from (parameter name, value in feet) pairs; a pair with no name is skipped.</summary>
        public FamilySymbol FindOrCreateOverride(FamilySymbol baseSymbol, IEnumerable<(string? Nombre, double ValorFt)> valores, string etiqueta) =>
            TipoConDimension(baseSymbol,
                valores.Where(v => !string.IsNullOrEmpty(v.Nombre))
                       .Select(v => new ParametroPedido(new BuiltInParameter[0], new[] { v.Nombre! }, v.ValorFt)).ToList(),
                etiqueta);

        public FamilySymbol TipoConDimension(FamilySymbol baseSymbol, IList<ParametroPedido> pedidos, string etiqueta)
        {
            if (pedidos.Count == 0) return baseSymbol;
            int requeridos = _dimensiones == CatalogDimensions.Ancho ? 1 : pedidos.Count;
            for (int i = 0; i < requeridos; i++)
            {
                var p = pedidos[i].Buscar(baseSymbol);
                if (p != null && !p.IsReadOnly) continue;
                Avisar($"{baseSymbol.FamilyName}: {pedidos[i].Descripcion} no es editable en el tipo {baseSymbol.Name}");
                return baseSymbol;
            }

            var hermanos = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.FamilyName == baseSymbol.FamilyName).ToList();
            var igual = hermanos.FirstOrDefault(s => pedidos.All(pp => Coincide(s, pp)));
            if (igual != null) return igual;

            string nombre = etiqueta;
            for (int n = 2; hermanos.Any(s => string.Equals(s.Name, nombre, StringComparison.OrdinalIgnoreCase)); n++)
                nombre = $"{etiqueta} ({n})";

            var nuevo = (FamilySymbol)baseSymbol.Duplicate(nombre);
            foreach (var pp in pedidos)
            {
                var p = pp.Buscar(nuevo);
                if (p != null && !p.IsReadOnly) p.Set(pp.ValorFt);
            }
            Creados++;
            return nuevo;
        }

        private static bool Coincide(FamilySymbol s, ParametroPedido pp)
        {
            var p = pp.Buscar(s);
            // A dimension the type does not have matches any value (it cannot be set on a copy either).
            return p == null || Math.Abs(p.AsDouble() - pp.ValorFt) < Tol;
        }

        private void Avisar(string aviso)
        {
            if (!_avisos.Contains(aviso)) _avisos.Add(aviso);
        }
    }
}
