/*
 * The pipe and duct types and system types a document offers, by name, for the MEP windows.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace RalnoVan.Helpers
{
    public static class MEPHelper
    {
        public static List<Element> GetPipeTypes(Document doc) => DeClase(doc, typeof(PipeType));
        public static List<Element> GetDuctTypes(Document doc) => DeClase(doc, typeof(DuctType));
        public static List<Element> GetPipingSystemTypes(Document doc) => DeClase(doc, typeof(PipingSystemType));
        public static List<Element> GetDuctSystemTypes(Document doc) => DeClase(doc, typeof(MechanicalSystemType));

        private static List<Element> DeClase(Document doc, System.Type clase) =>
            new FilteredElementCollector(doc).OfClass(clase).Cast<Element>().OrderBy(e => e.Name).ToList();
    }
}
