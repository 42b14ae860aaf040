/*
 * An immutable result holding either a value or an error message. Only the two factories can
 * create it, so Success always has a null ErrorMessage and Failure always has default(T) as its
 * Value.
 */
namespace Addin.BrickPlacement
{
    /// <summary>
    /// Cuerpo de retorno común: éxito + valor o error estructurado.
    /// </summary>
    /// <typeparam name="T">Tipo del valor en caso de éxito.</typeparam>
    public class Result2<T>
    {
        public bool IsSuccess { get; }
        public T Value { get; }
        public string ErrorMessage { get; }

        private Result2(bool ok, T value, string error)
        {
            IsSuccess = ok;
            Value = value;
            ErrorMessage = error;
        }

        public static Result2<T> Success(T value) => new Result2<T>(true, value, null);
        public static Result2<T> Failure(string error) => new Result2<T>(false, default, error);
    }
}
