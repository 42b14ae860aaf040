using System;
using MelmeBex.Localization;

namespace MelmeBex.Models.LiveSync
{
    /// <summary>
    /// Una línea del registro de actividad de LiveSync: cuándo, en qué sentido y qué pasó.
    /// </summary>
    public sealed class EntradaActividad
    {
        /// <summary>Momento del evento, en hora local.</summary>
        public DateTime Hora { get; set; }

        /// <summary>
        /// Origen + descripción ya redactados ("Live Sync → SketchUp: se enviaron a
        /// procesar 168 ejes y 223 polígonos.").
        /// </summary>
        public string Texto { get; set; } = "";

        /// <summary>
        /// <see langword="true"/> si la modificación partió en SketchUp;
        /// <see langword="false"/> si partió en Revit.
        /// </summary>
        public bool DesdeSketchup { get; set; }

        // ============================================================
        //  PRESENTACIÓN
        // ============================================================

        /// <summary>Hora de la fila, HH:mm:ss.</summary>
        public string HoraTexto => Hora.ToString("HH:mm:ss");

        /// <summary>«Live Sync → SketchUp» o «Live Sync → Revit» según el origen.</summary>
        public string Sentido => Lang.Get(DesdeSketchup ? "LiveSync_DeSketchup" : "LiveSync_DeRevit");
    }
}
