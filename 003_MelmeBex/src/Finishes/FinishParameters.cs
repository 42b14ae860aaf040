/*
 * Carries every user choice for one finishing run: scope, apply flags with the floor, wall and
 * ceiling type ids they use, skirting, moulding and false-ceiling settings, and ceiling finishes.
 * Lengths are in feet. FinishPlanHandler reads it and writes ceiling type ids derived from wall
 * types back into the same instance before the engine runs.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Finishes
{
    /// <summary>
    /// Parámetros de entrada del comando.
    /// Siempre trabaja en pies (unidades internas de Revit).
    /// </summary>
    public class FinishParameters
    {
        // --- Ámbito ---
        public ElementId? LevelId { get; set; } = null;
        /// <summary>
        /// Collections start empty rather than null, so readers can iterate them without a null
        /// check unless a caller assigns null.
        /// </summary>
        public List<ElementId> SelectedRoomIds { get; set; } = new List<ElementId>();
        public List<(ElementId Id, string Name)> AmbientesVinculados { get; set; } = new List<(ElementId Id, string Name)>();
        public List<Reference> Caras { get; set; } = new List<Reference>();

        // --- Acabados y tipos de pisos ---
        public bool AplicarContrapiso { get; set; } = false;
        public bool AplicarPegamentoPiso { get; set; } = false;
        public bool AplicarCeramica { get; set; } = false;
        public ElementId? ContrapisoTypeId { get; set; }
        public ElementId? PegamentoPisoTypeId { get; set; }
        public ElementId? CeramicaTypeId { get; set; }

        // --- Acabados y tipos de muros verticales ---
        public bool AplicarTarrajeo { get; set; } = false;
        public bool AplicarPastaMural { get; set; } = false;
        public bool AplicarPintura { get; set; } = false;
        public bool AplicarSellador { get; set; } = false;
        public bool AplicarZocalo { get; set; } = false;
        public ElementId? TarrajeoTypeId { get; set; }
        public ElementId? PastaMuralTypeId { get; set; }
        public ElementId? PinturaTypeId { get; set; }
        public ElementId? SelladorTypeId { get; set; }
        public ElementId? ZocaloTypeId { get; set; }

        // --- Zócalo parámetros ---
        public double ZocaloAltura { get; set; } = 0.3281; // pies (0.10 m)
        public SkirtingDesign ZocaloDiseno { get; set; } = SkirtingDesign.Capa;
        public ElementId? ZocaloMaterialId { get; set; }
        /// <summary>
        /// Exactly 15 / 304.8, since one foot is 304.8 mm; ZocaloAltura instead rounds 0.1 / 0.3048
        /// = 0.328084 to four places.
        /// </summary>
        public double ZocaloEspesor { get; set; } = 0.049212598425196846; // pies (15 mm)
        public bool AplicarMoldura { get; set; } = false;
        public MoldingDesign MolduraDiseno { get; set; } = MoldingDesign.Concava;
        public ElementId? MolduraMaterialId { get; set; }
        /// <summary>
        /// Likewise 80 / 304.8 = 0.26246719... feet.
        /// </summary>
        public double MolduraTamano { get; set; } = 0.26246719160104987; // pies (80 mm)
        public bool AplicarCieloRaso { get; set; } = false;
        public ElementId? CieloRasoTypeId { get; set; }
        public double CieloRasoOffset { get; set; } = 0.0;

        // --- Acabados de vigas y techo ---
        public bool AplicarAcabadosVigas { get; set; } = true;
        public bool AplicarAcabadosTecho { get; set; } = false;
        /// <summary>
        /// For tarrajeo, pasta and pintura, FinishPlanHandler overwrites these ids with whatever
        /// WallCeilingTypes.FindOrCreateCeilingType returns for the matching DesdeMuro value,
        /// whenever that call returns an id.
        /// </summary>
        public ElementId? TarrajeoTechoTypeId { get; set; }
        public ElementId? PastaTechoTypeId { get; set; }
        public ElementId? SelladorTechoTypeId { get; set; }
        public ElementId? PinturaTechoTypeId { get; set; }
        public ElementId? TarrajeoTechoDesdeMuro { get; set; }
        public ElementId? PastaTechoDesdeMuro { get; set; }
        public ElementId? SelladorTechoDesdeMuro { get; set; }
        public ElementId? PinturaTechoDesdeMuro { get; set; }

        // --- Opciones ---
        public bool ArrancarEnLosa { get; set; } = true;
        /// <summary>
        /// All apply flags default to false except AplicarAcabadosVigas, ArrancarEnLosa and
        /// ValidarColisiones, which start true.
        /// </summary>
        public bool ValidarColisiones { get; set; } = true;
    }
}
