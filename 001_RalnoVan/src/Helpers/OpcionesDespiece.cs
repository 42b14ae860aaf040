/*
 * The choices of a detailing order's set-up dialog in one value, as the detailing windows hand them
 * to the generator: target sheet (invalid: a new one), title block, view template, text,
 * dimension and tag styles (invalid: the view's own), section scale (0: automatic) and whether the
 * plan view is made too.
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public sealed record OpcionesDespiece(
        ElementId TargetSheetId,
        ElementId TitleBlockTypeId,
        ElementId ViewTemplateId,
        ElementId TextStyleId,
        ElementId DimStyleId,
        ElementId TagStyleId,
        int SectionScale,
        bool CreatePlanView);
}
