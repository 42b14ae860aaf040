/*
 * Wraps a FootingData together with its design columns and its pending, unsaved changes: an edit
 * order, a proposed rectangle and a rotation. ContornoPropuesto combines these into the outline to
 * draw. UpdateData replaces the data and drops all pending changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Helpers.ColumnPlacer;

namespace RalnoVan.UI.ViewModels
{
    /// <summary>
    /// Modelo de presentación de una zapata detectada en diseño.
    /// Mantiene separado el dato persistible de zapata/columnas del estado temporal
    /// de modificaciones pendientes para el renderizado.
    /// </summary>
    public sealed class FootingItemViewModel
    {
        public FootingItemViewModel(FootingData data, IEnumerable<ColumnaDiseno> columnas = null)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            // Columns are copied into this object's own list; null leaves the list empty.
            if (columnas != null)
                Columnas.AddRange(columnas);
        }

        public FootingData Data { get; private set; }
        public long Id => Data.IdValue;
        public List<ColumnaDiseno> Columnas { get; } = new List<ColumnaDiseno>();

        /// <summary>Pedido de edición persistente pendiente de aprobar/guardar.</summary>
        public FootingEditOrder PendingFootingEdit { get; set; }

        /// <summary>Rectángulo propuesto en espacio local de la zapata.</summary>
        public Poly2 RectanguloPropuesto { get; set; }

        /// <summary>Giro pendiente en rad respecto al centro del rectángulo.</summary>
        public double GiroPendienteRad { get; set; }

        public bool TieneGiro => Math.Abs(GiroPendienteRad) > 1e-9;

        /// <summary>
        /// A proposed rectangle alone does not count as a change; only an edit order or a rotation
        /// does.
        /// </summary>
        public bool TieneCambios => PendingFootingEdit != null || TieneGiro;

        /// <summary>
        /// The long-direction angle plus the pending rotation: DirLong (0,1) gives π/2, and a 0.1
        /// rad rotation makes it about 1.671.
        /// </summary>
        public double AnguloRad => Math.Atan2(Data.DirLong.Y, Data.DirLong.X) + GiroPendienteRad;

        /// <summary>Devuelve el contorno pendiente tomando decisión sobre edición o giro.</summary>
        public List<Pt2> ContornoPropuesto()
        {
            if (!TieneCambios)
                return null;

            // Without a proposed rectangle the current outline is the base, as when only a
            // rotation is pending.
            var baseVertices = (RectanguloPropuesto ?? Data.Outline).Vertices;
            if (!TieneGiro)
                return baseVertices.ToList();

            var center = CentroPropuesto();
            // Each vertex is turned by GiroPendienteRad about the proposed center.
            return baseVertices.Select(p => center + (p - center).Rotated(GiroPendienteRad)).ToList();
        }

        public Pt2 CentroPropuesto() => RectanguloPropuesto != null
            ? PlantaColumnas.Centroide(RectanguloPropuesto.Vertices)
            : Data.Center;

        public void UpdateData(FootingData data)
        {
            // Pending state is cleared so it never applies to the new data; Columnas is kept.
            Data = data ?? throw new ArgumentNullException(nameof(data));
            RectanguloPropuesto = null;
            PendingFootingEdit = null;
            GiroPendienteRad = 0;
        }
    }
}
