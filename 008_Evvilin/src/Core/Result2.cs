/*
 * Carries either a value or an error message with an optional exception. It can be built only
 * through the static factories, because the constructor is private. OnSuccess and OnFailure run a
 * callback and return the same instance for chaining, and Map turns a success into a result of
 * another type.
 */
using System;
using App.Resources;

namespace Core
{
    /// <summary>
    /// Monada de resultado tipado para manejo de errores sin excepciones.
    /// Proporciona un patron funcional para operaciones que pueden fallar.
    /// </summary>
    /// <typeparam name="T0">Tipo del valor exitoso</typeparam>
    public sealed class Result2<T0>
    {
        public bool IsSuccess { get; }
        public T0 Value { get; }
        public string ErrorMessage { get; }
        public Exception Exception { get; }

        private Result2(bool success, T0 value, string errorMessage, Exception exception = null)
        {
            IsSuccess = success;
            Value = value;
            ErrorMessage = errorMessage;
            Exception = exception;
        }

        public static Result2<T0> Success(T0 value) => new Result2<T0>(true, value, null);

        public static Result2<T0> Failure(string errorMessage) => new Result2<T0>(false, default(T0), errorMessage);

        public static Result2<T0> FailureFromException(Exception ex) => new Result2<T0>(false, default(T0), ex.Message, ex);

        public static Result2<T0> Failure(string errorMessage, Exception ex) => new Result2<T0>(false, default(T0), errorMessage, ex);

        public Result2<T0> OnSuccess(Action<T0> onSuccess)
        {
            // A success holding null skips the callback, as if nothing had succeeded.
            if (IsSuccess && Value != null)
                onSuccess(Value);
            return this;
        }

        public Result2<T0> OnFailure(Action<string> onFailure)
        {
            if (!IsSuccess && ErrorMessage != null)
                onFailure(ErrorMessage);
            return this;
        }

        public Result2<TOut> Map<TOut>(Func<T0, TOut> mapper)
        {
            // A success with a null value becomes a failure with the resource fallback message,
            // because its ErrorMessage is null. A failure keeps its message here but not its
            // exception.
            if (IsSuccess && Value != null)
                return Result2<TOut>.Success(mapper(Value));
            return Result2<TOut>.Failure(ErrorMessage ?? ResourceStrings.GetString189());
        }
    }
}
