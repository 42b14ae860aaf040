/*
 * Runs a caller's action inside a named Revit transaction and wraps either its return value or the
 * exception message in a Result. Exceptions are never rethrown.
 */
using System;
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.Cuantificacion
{
    public static class RevitTransactionHelper
    {
        public static MelmeBex.Models.Cuantificacion.Result<T> ExecuteInTransaction<T>(Document doc, string name, Func<T> action)
        {
            using (Transaction t = new Transaction(doc, name))
            {
                try
                {
                    t.Start();
                    T result = action();
                    t.Commit();
                    return MelmeBex.Models.Cuantificacion.Result<T>.Success(result);
                }
                catch (Exception ex)
                {
                    // Start itself can throw, so rollback happens only on a started transaction;
                    // this discards any partial changes the action made.
                    if (t.HasStarted()) t.RollBack();
                    return MelmeBex.Models.Cuantificacion.Result<T>.Failure($"Error en transacción '{name}': {ex.Message}");
                }
            }
        }
    }
}
