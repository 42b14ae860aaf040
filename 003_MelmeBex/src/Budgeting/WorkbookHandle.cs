/*
 * Binds to a workbook that another process holds open and has locked, then reads and writes its
 * sheets through late-bound COM property calls. Attach is the only way to get an instance: it
 * checks the lock and the running process first. The single workbook reference lives in _libro
 * until Dispose releases it. Each method releases every intermediate COM object it obtains in a
 * finally block, so failures leave no references held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using App.Resources;

namespace Budgeting {
    [SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "<Pendiente>")]
    [SuppressMessage("Style", "IDE0007:Use implicit type")]
    [SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "<Pendiente>")]
    [SuppressMessage("Style", "IDE0305:Simplify collection initialization")]
    [SuppressMessage("Style", "IDE0063:Use simple 'using' statement")]
    public sealed class WorkbookHandle : IDisposable {
        object? _libro;
        private WorkbookHandle(object a) => _libro = a;


        /// <summary>
        /// Opening with FileShare.None fails with IOException while another process holds the file,
        /// which counts as locked. A missing file or an access refusal counts as not locked.
        /// </summary>
        public static bool IsFileLocked(string a) {
            try {
                if (!File.Exists(a)) return false;
                using var _ = new FileStream(a, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            } catch (IOException) { return true; } catch (UnauthorizedAccessException) { return false; }
        }


        /// <summary>
        /// Returns null unless the file is locked and a process with the name from the string table
        /// is running. BindToMoniker then fetches the object already running for that path, and any
        /// failure is logged rather than thrown.
        /// </summary>
        public static WorkbookHandle? Attach(string a) {
            if (!IsFileLocked(a)) return null;

            try {
                if (Process.GetProcessesByName(StringTable.GetString2664()).Length == 0) return null;
                object objeto = Marshal.BindToMoniker(a);
                return objeto == null ? null : new WorkbookHandle(objeto);
            } catch (Exception ex) {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetString2665(), ex);
                return null;
            }
        }


        static object? GetProperty(object a, string b, params object[] args) => a.GetType().InvokeMember(b, System.Reflection.BindingFlags.GetProperty, null, a, args);
        static void SetProperty(object a, string b, object c) => a.GetType().InvokeMember(b, System.Reflection.BindingFlags.SetProperty, null, a, new object[] { c });


        /// <summary>
        /// Skips null and non-COM objects, and logs a failed release instead of throwing, so it can
        /// run in finally blocks.
        /// </summary>
        static void Release(object? a) {
            try {
                if (a != null && Marshal.IsComObject(a)) Marshal.ReleaseComObject(a);
            } catch (Exception ex) {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetString2666(), ex);
            }
        }


        /// <summary>
        /// Returns null when the sheet is absent; other errors propagate. The collection object fetched on the way is released, so only
        /// the sheet reference reaches the caller.
        /// </summary>
        object? GetSheet(string a) {
            object? hojas = null;

            try {
                hojas = GetProperty(_libro!, StringTable.GetString2667());
                return hojas == null ? null : GetProperty(hojas, StringTable.GetString2668(), a);
            } catch (Exception ex) when ((ex.InnerException ?? ex).HResult == unchecked((int)0x8002000B)) {
                return null;
            } finally {
                Release(hojas);
            }
        }


        /// <summary>
        /// Returns an empty list when the sheet is absent and null when reading throws, so callers
        /// can tell the two apart.
        /// </summary>
        public List<(int _, object __, object ___)>? ReadRange(string a, int b) {
            object? hoja = null;
            object? rangoUsado = null;

            try {
                hoja = GetSheet(a);

                if (hoja == null) return [];

                // Maps the column count to one letter, e.g. b = 3 gives 'C', which bounds the
                // range that starts at row 5 and ends at row 6000.
                string columnaFinal = ((char)('A' + b - 1)).ToString();
                rangoUsado = GetProperty(hoja, StringTable.GetString2669(), string.Format(StringTable.GetString2670(), 5, columnaFinal, 6_000));
                object[,]? valores = rangoUsado == null ? null : GetProperty(rangoUsado, StringTable.GetString2671()) as object[,];
                List<(int _, object __, object ___)> filas = [];
                if (valores == null) return filas;

                int primeraFila = valores.GetLowerBound(0);
                int primeraColumna = valores.GetLowerBound(1);

                for (int fila = primeraFila; fila <= valores.GetUpperBound(0); fila++) {
                    object nombre = valores[fila, primeraColumna];
                    if (nombre == null) continue;
                    // Converts the array index back to a sheet row: the first array row is row 5,
                    // so two rows below it is row 7. Each tuple holds that row, the first column's
                    // value and the value in column b.
                    filas.Add((5 + fila - primeraFila, nombre, valores[fila, primeraColumna + b - 1]));
                }

                return filas;
            } catch (Exception ex) {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetString2672(), ex);
                return null;
            } finally {
                Release(rangoUsado);
                Release(hoja);
            }
        }


        /// <summary>
        /// Looks up each sheet once and caches it by name. A missing sheet is cached as null, so
        /// its later edits are skipped without another lookup. Edits written before an exception
        /// stay in the workbook, and the method then returns false.
        /// </summary>
        public bool WriteChanges(PendingEdits a) {
            Dictionary<string, object> hojas = new(StringComparer.Ordinal);

            try {
                foreach (var (hoja, fila, columna, valor) in a.Celdas) {
                    object? worksheet = GetCachedSheet(hoja, ref hojas);
                    if (worksheet != null) WriteCell(worksheet, fila, columna, valor);
                }

                foreach (var (hoja, fila, valores) in a.FilasNuevas) {
                    object? worksheet = GetCachedSheet(hoja, ref hojas);
                    if (worksheet == null) continue;

                    // New-row values fill columns from 1 upward; null entries leave their cells
                    // untouched.
                    for (int indice = 0; indice < valores.Length; indice++) if (valores[indice] != null) WriteCell(worksheet, fila, indice + 1, valores[indice]!);
                }

                return true;
            } catch (Exception ex) {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetString2673(), ex);
                return false;
            } finally {
                foreach (object worksheet in hojas.Values) Release(worksheet);
            }
        }


        /// <summary>
        /// Has no catch, so a failed write propagates to WriteChanges, which logs it. Cell and
        /// collection objects are released in either case.
        /// </summary>
        static void WriteCell(object a, int b, int c, object d) {
            object? celdas = null;
            object? celda = null;

            try {
                celdas = GetProperty(a, StringTable.GetString2674());
                celda = GetProperty(celdas!, StringTable.GetString2668(), b, c);
                SetProperty(celda!, d is string texto && texto.StartsWith(StringTable.GetString2675(), StringComparison.Ordinal) ? StringTable.GetString2676() : StringTable.GetString2671(), d);
            } finally {
                Release(celda);
                Release(celdas);
            }
        }


        /// <summary>
        /// Clearing the field makes a second Dispose release nothing.
        /// </summary>
        public void Dispose() {
            Release(_libro);
            _libro = null;
        }


        object? GetCachedSheet(string a, ref Dictionary<string, object> b) => b.TryGetValue(a, out object? worksheet) ? worksheet : b[a] = GetSheet(a)!;
    }
}
