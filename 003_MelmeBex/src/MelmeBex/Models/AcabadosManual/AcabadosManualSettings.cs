/*
 * Settings and result types for manual finishes. The settings hold the host rooms, the linked
 * rooms and the picked faces to work on, plus one FinishLayerSettings per layer for walls,
 * skirting, floors, ceilings, beams and a suspended ceiling. Each layer stores its thickness in
 * centimetres as entered and exposes it in feet for the Revit API. The initializers below make up
 * the default preset. AcabadosManualResult carries counts, an optional detail check, a message and
 * errors back to the caller.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using Finishes;

namespace MelmeBex.Models.AcabadosManual
{
    /// <summary>
    /// Referencia a un ambiente vinculado (Room dentro de un link cargado).
    /// </summary>
    public class LinkedRoomRef
    {
        /// <summary>ElementId del RevitLinkInstance en el documento host.</summary>
        public ElementId LinkInstanceId { get; set; } = null;
        /// <summary>UniqueId del Room dentro del documento vinculado.</summary>
        public string LinkedRoomUniqueId { get; set; } = "";
    }

    /// <summary>
    /// One layer: an on/off switch, a type name and a thickness in centimetres. ThicknessFeet
    /// divides by 30.48 cm per foot, so 1.5 cm gives about 0.0492 ft and 0 gives 0. A bare instance
    /// starts disabled, with an empty name and zero thickness.
    /// </summary>
    public class FinishLayerSettings
    {
        public bool Enabled { get; set; }
        public string TypeName { get; set; } = string.Empty;
        /// <summary>Grosor en CENTÍMETROS (lo que el usuario introduce y ve).</summary>
        public double ThicknessCm { get; set; }

        /// <summary>Grosor en pies — unidad INTERNA de la API de Revit. Se deriva del UI.</summary>
        public double ThicknessFeet => ThicknessCm / 30.48;
    }

    public class AcabadosManualSettings
    {
        /// <summary>
        /// Host rooms are kept by ElementId. Rooms inside links go in SelectedLinkedRooms as a
        /// link-instance id plus the room's UniqueId, because an ElementId belongs to the document
        /// that owns the element.
        /// </summary>
        public List<ElementId> SelectedRoomIds { get; set; } = new(); // Rooms nativos del documento host
        /// <summary>Rooms dentro de links cargados.</summary>
        public List<LinkedRoomRef> SelectedLinkedRooms { get; set; } = new();
        /// <summary>
        /// Caras seleccionadas (Reference).
        /// </summary>
        public List<Reference> Caras { get; set; } = new();
        /// <summary>
        /// Wall layers by default: Tarrajeo at 1.5 cm, PastaMural at 0.2 cm and Pintura at 0.05 cm
        /// are on; Sellador is off.
        /// </summary>
        public FinishLayerSettings Tarrajeo { get; set; } = new() { Enabled = true, TypeName = "Tarrajeo", ThicknessCm = 1.5 };
        public FinishLayerSettings PastaMural { get; set; } = new() { Enabled = true, TypeName = "Pasta Mural", ThicknessCm = 0.2 };
        public FinishLayerSettings Pintura { get; set; } = new() { Enabled = true, TypeName = "Pintura", ThicknessCm = 0.05 };
        public FinishLayerSettings Sellador { get; set; } = new() { Enabled = false, TypeName = "Sellador", ThicknessCm = 0.05 };
        /// <summary>
        /// Zocalo is off by default. Its 1.5 cm is a thickness, while its height is held apart in
        /// ZocaloAlturaCm (10 cm), and its profile in ZocaloDiseno.
        /// </summary>
        public FinishLayerSettings Zocalo { get; set; } = new() { Enabled = false, TypeName = "Zocalo", ThicknessCm = 1.5 };
        public double ZocaloAlturaCm { get; set; } = 10.0;          // altura del zócalo en cm
        public SkirtingDesign ZocaloDiseno { get; set; } = SkirtingDesign.Bisel;
        /// <summary>
        /// Floor layers by default: Contrapiso at 5 cm and Ceramica at 1 cm are on, and Pegamento
        /// at 0.3 cm is off.
        /// </summary>
        public FinishLayerSettings Contrapiso { get; set; } = new() { Enabled = true, TypeName = "Contrapiso", ThicknessCm = 5.0 };
        public FinishLayerSettings Pegamento { get; set; } = new() { Enabled = false, TypeName = "Pegamento", ThicknessCm = 0.3 };
        public FinishLayerSettings Ceramica { get; set; } = new() { Enabled = true, TypeName = "Ceramica", ThicknessCm = 1.0 };

        // ── Acabados techo — OPCIONALES ──
        public bool AplicarAcabadosTecho { get; set; } = false;
        /// <summary>
        /// These ceiling layers are mostly enabled, but the group switch AplicarAcabadosTecho
        /// starts false. The group flag and each layer's Enabled are separate values.
        /// </summary>
        public FinishLayerSettings TarrajeoTecho { get; set; } = new() { Enabled = true, TypeName = "Tarrajeo Techo", ThicknessCm = 1.5 };
        public FinishLayerSettings PastaTecho    { get; set; } = new() { Enabled = true, TypeName = "Pasta Techo",    ThicknessCm = 0.2 };
        public FinishLayerSettings SelladorTecho { get; set; } = new() { Enabled = false, TypeName = "Sellador Techo", ThicknessCm = 0.05 };
        public FinishLayerSettings PinturaTecho  { get; set; } = new() { Enabled = true, TypeName = "Pintura Techo",  ThicknessCm = 0.05 };

        // ── Acabados vigas ──────────────
        public bool AplicarAcabadosVigas { get; set; } = true;
        /// <summary>
        /// Beam finishes are switched on as a group, but Moldura itself starts disabled, at 8 cm
        /// with a Concava profile.
        /// </summary>
        public FinishLayerSettings Moldura { get; set; } = new() { Enabled = false, TypeName = "Moldura", ThicknessCm = 8.0 };
        public MoldingDesign MolduraDiseno { get; set; } = MoldingDesign.Concava;

        // ── Cielo raso ──
        public bool AplicarCieloRaso { get; set; } = false;
        /// <summary>
        /// CieloRaso starts off both through its group flag and through its own Enabled.
        /// CieloRasoOffsetCm is kept in centimetres and has no feet conversion here.
        /// </summary>
        public FinishLayerSettings CieloRaso { get; set; } = new() { Enabled = false, TypeName = "Cielo Raso", ThicknessCm = 1.5 };
        public double CieloRasoOffsetCm { get; set; } = 0;
    }

    /// <summary>
    /// Success starts false and every counter starts at zero, so only what the caller sets shows
    /// up. Errors starts as an empty list, and Detalle stays null unless it is assigned.
    /// </summary>
    public class AcabadosManualResult
    {
        public bool Success { get; set; }
        public int FloorsCreated { get; set; }
        public int WallsCreated { get; set; }
        public int CeilingsCreated { get; set; }
        public int TypesCreated { get; set; }
        public int PreviousDeleted { get; set; }
        public FinishCheckResult? Detalle { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<string> Errors { get; set; } = new();
    }
}
