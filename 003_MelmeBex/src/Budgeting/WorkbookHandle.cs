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
        private WorkbookHandle(object libro) => _libro = libro;


        /// <summary>
        /// Opening with FileShare.None fails with IOException while another process holds the file,
        /// which counts as locked. A missing file or an access refusal counts as not locked.
        /// </summary>
        public static bool IsFileLocked(string ruta) {
            try {
                if (!File.Exists(ruta)) return false;
                using var _ = new FileStream(ruta, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            } catch (IOException) { return true; } catch (UnauthorizedAccessException) { return false; }
        }


        /// <summary>
        /// Returns null unless the file is locked and a process with the name from the string table
        /// is running. BindToMoniker then fetches the object already running for that path, and any
        /// failure is logged rather than thrown.
        /// </summary>
        public static WorkbookHandle? Attach(string ruta) {
            if (!IsFileLocked(ruta)) return null;

            try {
                if (Process.GetProcessesByName(StringTable.GetString2664()).Length == 0) return null;
                object objeto = Marshal.BindToMoniker(ruta);
                return objeto == null ? null : new WorkbookHandle(objeto);
            } catch (Exception ex) {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetString2665(), ex);
                return null;
            }
        }


        static object? GetProperty(object objeto, string propiedad, params object[] args) => objeto.GetType().InvokeMember(propiedad, System.Reflection.BindingFlags.GetProperty, null, objeto, args);
        static void SetProperty(object objeto, string propiedad, object valor) => objeto.GetType().InvokeMember(propiedad, System.Reflection.BindingFlags.SetProperty, null, objeto, new object[] { valor });


        /// <summary>
        /// Skips null and non-COM objects, and logs a failed release instead of throwing, so it can
        /// run in finally blocks.
        /// </summary>
        static void Release(object? objeto) {
            try {
                if (objeto != null && Marshal.IsComObject(objeto)) Marshal.ReleaseComObject(objeto);
            } catch (Exception ex) {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetString2666(), ex);
            }
        }


        /// <summary>
        /// Returns null when the sheet is absent; other errors propagate. The collection object fetched on the way is released, so only
        /// the sheet reference reaches the caller.
        /// </summary>
        object? GetSheet(string nombreHoja) {
            object? hojas = null;

            try {
                hojas = GetProperty(_libro!, StringTable.GetString2667());
                return hojas == null ? null : GetProperty(hojas, StringTable.GetString2668(), nombreHoja);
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
        public List<(int _, object __, object ___)>? ReadRange(string nombreHoja, int columnaValor) {
            object? hoja = null;
            object? rangoUsado = null;

            try {
                hoja = GetSheet(nombreHoja);

                if (hoja == null) return [];

                // Maps the column count to one letter, e.g. columnaValor = 3 gives 'C', which bounds the
                // range that starts at row 5 and ends at row 6000.
                string columnaFinal = ((char)('A' + columnaValor - 1)).ToString();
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
                    // value and the value in column columnaValor.
                    filas.Add((5 + fila - primeraFila, nombre, valores[fila, primeraColumna + columnaValor - 1]));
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
        public bool WriteChanges(PendingEdits cambios) {
            Dictionary<string, object> hojas = new(StringComparer.Ordinal);

            try {
                foreach (var (hoja, fila, columna, valor) in cambios.Celdas) {
                    object? worksheet = GetCachedSheet(hoja, ref hojas);
                    if (worksheet != null) WriteCell(worksheet, fila, columna, valor);
                }

                foreach (var (hoja, fila, valores) in cambios.FilasNuevas) {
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
        static void WriteCell(object hoja, int fila, int columna, object valor) {
            object? celdas = null;
            object? celda = null;

            try {
                celdas = GetProperty(hoja, StringTable.GetString2674());
                celda = GetProperty(celdas!, StringTable.GetString2668(), fila, columna);
                SetProperty(celda!, valor is string texto && texto.StartsWith(StringTable.GetString2675(), StringComparison.Ordinal) ? StringTable.GetString2676() : StringTable.GetString2671(), valor);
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


        object? GetCachedSheet(string nombreHoja, ref Dictionary<string, object> hojas) => hojas.TryGetValue(nombreHoja, out object? worksheet) ? worksheet : hojas[nombreHoja] = GetSheet(nombreHoja)!;
    }
}
