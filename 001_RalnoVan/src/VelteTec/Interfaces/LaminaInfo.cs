/*
 * VistasParaLamina splits a selection into placeable view ids and skipped counts. LaminaInfo holds
 * the sheet, the placed count, a detail text and Caben, which starts true.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace RalnoVan.VelteTec.Interfaces
{
    public class VistasParaLamina
    {
        public IList<ElementId> Colocables { get; set; } = new List<ElementId>();
        public int YaEnLamina { get; set; }
        public int NoSonVistas { get; set; }
        public bool DeVistaActiva { get; set; }
    }

    public class LaminaInfo
    {
        public Autodesk.Revit.DB.ViewSheet Lamina { get; set; }
        public bool Caben { get; set; } = true;
        public int Colocadas { get; set; }
        public string Detalle { get; set; }
    }
}
