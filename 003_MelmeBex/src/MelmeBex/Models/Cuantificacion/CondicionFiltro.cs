/*
 * Parses a filter string of semicolon-separated Parameter|Value pairs into conditions with an
 * operator, and renders each condition back as readable text. A leading ! on the value negates it,
 * a bare * tests for any value, and a leading ^ tests a prefix. The markers combine, so !^ means
 * "does not start with".
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Condición de filtro "Parametro|Valor" ("!" niega, "*" con valor, "^" empieza con).
    /// </summary>
    public sealed class CondicionFiltro
    {
        public const string Sistema = "Sistema";
        public const string ContraIncendio = "ContraIncendio";

        public string Parametro { get; }
        public OperadorFiltro Operador { get; }
        public string Valor { get; }

        public CondicionFiltro(string parametro, OperadorFiltro operador, string valor)
        {
            Parametro = parametro ?? string.Empty;
            Operador = operador;
            Valor = valor ?? string.Empty;
        }

        /// <summary>
        /// True only for parameter Sistema with value ContraIncendio, ignoring case.
        /// </summary>
        public bool EsSistemaContraIncendio =>
            string.Equals(Parametro, Sistema, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Valor, ContraIncendio, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Exactly the three negative operators count as negating.
        /// </summary>
        public bool Niega =>
            Operador == OperadorFiltro.Distinto
            || Operador == OperadorFiltro.NoEmpiezaCon
            || Operador == OperadorFiltro.SinValor;

        /// <summary>
        /// Example: "Nivel|!^N1; Sistema|*" gives Nivel NoEmpiezaCon N1 and Sistema TieneValor with
        /// an empty value. Null or blank input gives an empty list.
        /// </summary>
        public static IReadOnlyList<CondicionFiltro> Interpretar(string filtro)
        {
            var condiciones = new List<CondicionFiltro>();
            if (string.IsNullOrWhiteSpace(filtro)) return condiciones;

            foreach (string parte in filtro.Split(';'))
            {
                string[] pares = parte.Split('|');
                // A part with no pipe or more than one is skipped, as is a part with an empty
                // parameter name.
                if (pares.Length != 2) continue;
                string parametro = pares[0].Trim();
                string valor = pares[1].Trim();
                if (parametro.Length == 0) continue;

                bool negado = valor.StartsWith("!", StringComparison.Ordinal);
                // The remainder is trimmed again, so "! *" and "!*" both mean SinValor.
                if (negado) valor = valor.Substring(1).Trim();

                OperadorFiltro operador;
                // Only a value that is exactly * tests for presence; a value such as a* is
                // compared as plain text.
                if (valor == "*")
                {
                    operador = negado ? OperadorFiltro.SinValor : OperadorFiltro.TieneValor;
                    valor = string.Empty;
                }
                else if (valor.StartsWith("^", StringComparison.Ordinal))
                {
                    operador = negado ? OperadorFiltro.NoEmpiezaCon : OperadorFiltro.EmpiezaCon;
                    valor = valor.Substring(1).Trim();
                }
                else
                {
                    operador = negado ? OperadorFiltro.Distinto : OperadorFiltro.Igual;
                }
                condiciones.Add(new CondicionFiltro(parametro, operador, valor));
            }
            return condiciones;
        }

        public override string ToString()
        {
            switch (Operador)
            {
                case OperadorFiltro.Distinto:
                    return Parametro + " ≠ " + Valor;
                case OperadorFiltro.EmpiezaCon:
                    return Parametro + " empieza con " + Valor;
                case OperadorFiltro.NoEmpiezaCon:
                    return Parametro + " no empieza con " + Valor;
                case OperadorFiltro.TieneValor:
                    return Parametro + " con valor";
                case OperadorFiltro.SinValor:
                    return Parametro + " sin valor";
                default:
                    return Parametro + " = " + Valor;
            }
        }
    }
}
