/*
 * Declares the Revit side of the link to the analysis program. It gathers structural element data
 * from the active document, reports levels and element loads, writes link labels back, and
 * controls selection and colour overrides. Changes to the model go through ExecuteInTransaction or
 * its async form, which take a transaction name and an action that receives the Document. Elements
 * are identified by their ElementId as a long.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Evvilin.Bridge;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Contexto de Revit para el flujo de vinculación con los bridges CSI: documento
    /// activo, recolección de elementos estructurales, niveles, transacciones, etiquetas
    /// y colores de override por elemento.
    /// </summary>
    public interface IRevitContext : IDisposable
    {
        /// <summary>
        /// ActiveDocument is nullable, so callers check it before collecting data or writing.
        /// </summary>
        Document? ActiveDocument { get; }
        /// <summary>
        /// Matches the property of the same name on IETABSConnection, so a pairing can confirm that
        /// both sides target the same product.
        /// </summary>
        CsiProducto Producto { get; }
        string RutaDocumento { get; }

        /// <summary>
        /// Prefijo del nombre de las transacciones de escritura.
        /// </summary>
        string PrefijoTransaccion { get; }

        List<ElementTransferData> CollectStructuralElements(IEnumerable<RevitElementCategory> categories);
        /// <summary>
        /// The nullable return allows for an id that has no matching element data.
        /// </summary>
        ElementTransferData? GetElementData(long elementId);

        /// <summary>Niveles como (nombre, cota).</summary>
        List<(string nombre, double cota)> GetLevels();

        /// <summary>
        /// Calcula las cargas de los elementos dados.
        /// </summary>
        List<CargaPuente> CalcularCargas(IReadOnlyCollection<ElementTransferData> datos);

        /// <summary>
        /// Escribe en Revit las etiquetas de los elementos vinculados.
        /// </summary>
        void WriteLabels(IReadOnlyCollection<ElementMappingEntry> mappings);

        /// <summary>Ejecuta una acción dentro de una transacción de Revit; false si falla.</summary>
        bool ExecuteInTransaction(string transactionName, Action<Document> action);

        /// <summary>
        /// Task-returning counterparts of CollectStructuralElements and ExecuteInTransaction,
        /// taking the same arguments.
        /// </summary>
        Task<List<ElementTransferData>> CollectStructuralElementsAsync(IEnumerable<RevitElementCategory> categories);
        Task<bool> ExecuteInTransactionAsync(string transactionName, Action<Document> action);

        /// <summary>
        /// Selecciona en la vista activa los elementos con esos ElementId y, si se pide,
        /// los enfoca.
        /// </summary>
        Task SeleccionarAsync(IReadOnlyCollection<long> ids, bool enfocar);

        /// <summary>ElementIds de la selección actual de Revit.</summary>
        IReadOnlyList<long> SeleccionActual();

        /// <summary>
        /// Pinta los elementos con override de color; devuelve cuántos se pintaron.
        /// </summary>
        Task<int> AplicarColoresAsync(IReadOnlyDictionary<long, (byte rojo, byte verde, byte azul)> colores);

        /// <summary>Quita los overrides de color; devuelve cuántos se quitaron.</summary>
        Task<int> LimpiarColoresAsync();
    }
}
