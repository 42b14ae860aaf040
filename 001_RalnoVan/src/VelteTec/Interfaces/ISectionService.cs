/*
 * Section options and checks, as SectionService gives them.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Interfaces
{
    public interface ISectionService
    {
        IList<string> GetAvailableScales(Document doc);
        IList<Element> GetAvailableViewTemplates(Document doc);
        string ValidateSectionData(SectionData datos);
    }
}
