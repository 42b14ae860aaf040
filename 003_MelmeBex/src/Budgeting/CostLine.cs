/*
 * Defines CostLine, an immutable value for one component to expand from a budget item. It carries
 * the code, the quantity per unit of the originating item, the quantity's source, and the official
 * description and unit for the generated item. Instances come from the three-argument constructor,
 * which leaves the other strings empty and EsPrincipal false; those are then set through init-only
 * setters in an object initializer or a with expression. Equality, hashing and text output cover
 * all seven properties, so lines that differ only in Detalle or EsPrincipal are distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Budgeting
{
    /// <summary>
    /// Par {codigo, cantidad, fuente} de un componente a explotar.
    /// </summary>
    public readonly struct CostLine : IEquatable<CostLine>
    {
        /// <summary>
        /// The two source labels used for Fuente; the constructor accepts any string and does not
        /// check against them.
        /// </summary>
        public const string Medido = "Modelo";

        public const string Estimado = "Modelo (estimado)";

        /// <summary>
        /// Strings not passed in start empty rather than null, whereas default(CostLine) has null
        /// strings, zero quantity and EsPrincipal false.
        /// </summary>
        public CostLine(string codigo, decimal cantidad, string fuente)
        {
            EsPrincipal = false;
            Codigo = codigo;
            Cantidad = cantidad;
            Fuente = fuente;
            Detalle = string.Empty;
            Descripcion = string.Empty;
            Unidad = string.Empty;
        }

        /// <summary>
        /// Código criogeneral del componente.
        /// </summary>
        public string Codigo { get; init; }

        /// <summary>
        /// Cuantía por unidad de la partida que lo origina.
        /// </summary>
        public decimal Cantidad { get; init; }

        /// <summary>
        /// "Modelo" (medido) o "Modelo (estimado)" (tablero de proporciones).
        /// </summary>
        public string Fuente { get; init; }

        public string Detalle { get; init; }

        /// <summary>
        /// Descripción oficial del código, para la partida generada.
        /// </summary>
        public string Descripcion { get; init; }

        /// <summary>
        /// Unidad oficial del código, para la partida generada.
        /// </summary>
        public string Unidad { get; init; }

        /// <summary>
        /// Only an initializer or a with expression can make this true; the constructor sets it to
        /// false.
        /// </summary>
        public bool EsPrincipal { get; init; }

        /// <summary>
        /// Prints every property as name = value pairs, such as "CostLine { CodigoCriogeneral =
        /// 6.02.00, CantidadCriogeneral = 1.5, Fuente = Modelo, ... }"; the decimal uses the
        /// current culture, so it may print as 1,5.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("CostLine");
            builder.Append(" { ");
            AppendObjectStart(builder);
            builder.Append(" }");
            return builder.ToString();
        }

        private bool AppendObjectStart(System.Text.StringBuilder builder)
        {
            builder.Append("CodigoCriogeneral = ");
            // The cast selects the Append(object) overload, which appends nothing when the value
            // is null.
            builder.Append((object)Codigo);
            builder.Append(", CantidadCriogeneral = ");
            builder.Append(Cantidad.ToString());
            builder.Append(", Fuente = ");
            builder.Append((object)Fuente);
            builder.Append(", Detalle = ");
            builder.Append((object)Detalle);
            builder.Append(", Descripcion = ");
            builder.Append((object)Descripcion);
            builder.Append(", Unidad = ");
            builder.Append((object)Unidad);
            builder.Append(", EsPrincipal = ");
            builder.Append(EsPrincipal.ToString());
            return true;
        }

        public static bool operator !=(CostLine left, CostLine right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Both operators defer to Equals(CostLine), so == and != always agree with Equals.
        /// </summary>
        public static bool operator ==(CostLine left, CostLine right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds the seven property hashes in the same order that Equals compares them, with
            // the same default comparers, so equal lines always produce equal hashes, null strings
            // included.
            return (((((System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Codigo) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(Cantidad)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Fuente)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Detalle)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Descripcion)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Unidad)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(EsPrincipal);
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a CostLine, null included, compares unequal.
            return obj is CostLine && Equals((CostLine)obj);
        }

        public bool Equals(CostLine other)
        {
            // Strings compare ordinally and case-sensitively, so "Modelo" and "modelo" differ;
            // decimals compare by value, so 1.0 and 1.00 are equal.
            return System.Collections.Generic.EqualityComparer<string>.Default.Equals(Codigo, other.Codigo) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(Cantidad, other.Cantidad) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Fuente, other.Fuente) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Detalle, other.Detalle) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Descripcion, other.Descripcion) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Unidad, other.Unidad) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(EsPrincipal, other.EsPrincipal);
        }

        /// <summary>
        /// Allows var (codigo, cantidad, fuente) = line; the other four properties are not
        /// returned.
        /// </summary>
        public void Deconstruct(out string codigo, out decimal cantidad, out string fuente)
        {
            codigo = Codigo;
            cantidad = Cantidad;
            fuente = Fuente;
        }
    }
}
