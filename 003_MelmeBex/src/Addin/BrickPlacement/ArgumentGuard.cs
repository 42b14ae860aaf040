/*
 * Argument guards that log each failure through Log2.Error3 before throwing, so a rejected value
 * leaves a log entry even when the caller catches the exception. Each method returns normally when
 * its check passes and has no other effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Resources;

namespace Addin.BrickPlacement
{
    /// <summary>Classe de validações robustas para parâmetros e operações</summary>
    public static class ArgumentGuard
    {
        public static void RequireNotNull<T>(T? obj, string paramName) where T : class
        {
            if (obj == null)
            {
                Log2.Error3($"[Validação] Parâmetro '{paramName}' é nulo");
                throw new ArgumentNullException(paramName, $"Parâmetro '{paramName}' não pode ser nulo");
            }
        }

        /// <summary>
        /// Null is reported as ArgumentNullException and an empty sequence as ArgumentException;
        /// Any reads at most the first element, so a lazy sequence begins enumerating here.
        /// </summary>
        public static void RequireNotEmpty<T>(IEnumerable<T>? collection, string paramName)
        {
            if (collection == null)
            {
                Log2.Error3($"[Validação] Parâmetro '{paramName}' é nulo");
                throw new ArgumentNullException(paramName, $"Coleção '{paramName}' não pode ser nula");
            }

            if (!collection.Any())
            {
                Log2.Error3($"[Validação] Coleção '{paramName}' está vazia");
                throw new ArgumentException($"Coleção '{paramName}' não pode estar vazia", paramName);
            }
        }

        /// <summary>
        /// Both bounds are inclusive: with min 1 and max 10, a value of 10 passes and 11 throws
        /// ArgumentOutOfRangeException carrying the value and the bounds.
        /// </summary>
        public static void RequireIntInRange(int value, int min, int max, string paramName)
        {
            if (value < min || value > max)
            {
                Log2.Error3($"[Validação] {paramName}={value} fora do range [{min}, {max}]");
                throw new ArgumentOutOfRangeException(paramName, value, string.Format(StringTable.GetCachedString5915(), min, max));
            }
        }

        public static void RequireDoubleInRange(double value, double min, double max, string paramName)
        {
            if (value < min || value > max)
            {
                Log2.Error3($"[Validação] {paramName}={value} fora do range [{min}, {max}]");
                throw new ArgumentOutOfRangeException(paramName, value, string.Format(StringTable.GetCachedString5915(), min, max));
            }
        }

        /// <summary>
        /// Zero counts as not positive and throws, as does any negative value.
        /// </summary>
        public static void RequirePositive(int value, string paramName)
        {
            if (value <= 0)
            {
                Log2.Error3($"[Validação] {paramName}={value} não é positivo");
                throw new ArgumentOutOfRangeException(paramName, value, StringTable.GetCachedString5918());
            }
        }

        /// <summary>
        /// On failure the given message becomes the InvalidOperationException text as well as part
        /// of the log entry.
        /// </summary>
        public static void RequireTrue(bool condition, string message)
        {
            if (!condition)
            {
                Log2.Error3($"[Validação] Condição falhou: {message}");
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// The exception is built by reflection with the message as its only constructor argument,
        /// so TException needs a public constructor taking one string, or CreateInstance throws its
        /// own exception instead.
        /// </summary>
        public static void RequireTrue<TException>(bool condition, string message) where TException : Exception
        {
            if (!condition)
            {
                Log2.Error3($"[Validação] Condição falhou: {message}");
                throw (TException)Activator.CreateInstance(typeof(TException), message)!;
            }
        }
    }
}
