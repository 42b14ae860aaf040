/*
 * Contract through which the column placer reaches the Revit model. Every method returns void and
 * hands its result to a callback, so callers must continue from that callback rather than from the
 * call.
 */
using System;
using System.Collections.Generic;
using RalnoVan.Models;
using RalnoVan.Services.IngEstruc;

#nullable enable
namespace RalnoVan.Helpers.ColumnPlacer
{

    public interface ISmartColumnRevitBridge
    {
        void Seleccionar(IReadOnlyList<long> elementIds);
        void Aplicar(
            IReadOnlyList<FootingEditOrder> zapatas,
            IReadOnlyList<ColumnPlacementOrder> columnas,
            IReadOnlyList<long> borrar,
            Action<ResultadoAplicar> alTerminar);
        /// <summary>
        /// The callback's list is nullable, so a caller must handle a null section.
        /// </summary>
        void LeerSeccion(
            long symbolIdValue,
            IReadOnlyList<ColumnSizeParameter> sizes,
            Action<IReadOnlyList<Pt2>?> onCompleted);
        void LeerMuros(
            IReadOnlyList<FootingData> zapatas,
            double zMinFt, double zMaxFt,
            Action<IReadOnlyList<MuroPlanta>> alTerminar);
        void SeguirModelo(
            Func<IReadOnlyList<FootingData>> zapatas,
            Action<CambiosDelModelo> alCambiar);
    }
}
