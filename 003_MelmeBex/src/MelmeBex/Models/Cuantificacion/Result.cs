/*
 * Outcome of a quantity-takeoff operation: a value on success, a message on failure.
 */
namespace MelmeBex.Models.Cuantificacion
{
    public sealed class Result<T>
    {
        public bool IsSuccess { get; private set; }
        public bool IsFailure => !IsSuccess;
        public T Value { get; private set; }
        public string Error { get; private set; }

        private Result() { }

        public static Result<T> Success(T value) => new Result<T> { IsSuccess = true, Value = value };
        public static Result<T> Failure(string error) => new Result<T> { IsSuccess = false, Error = error };
    }
}
