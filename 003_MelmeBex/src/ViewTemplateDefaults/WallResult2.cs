/*
 * Outcome of the wall-only job: a success flag, a message, counts, created element ids and
 * per-pair error texts.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ViewTemplateDefaults
{
    public class WallResult2
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int WallsCreated { get; set; }
        public int PorticosDetected { get; set; }
        public List<ElementId> CreatedElementIds { get; set; } = new List<ElementId>();
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Failure results have zero counts and empty lists.
        /// </summary>
        public static WallResult2 Failure(string message)
        {
            return new WallResult2 { Success = false, Message = message };
        }
    }
}
