// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Architecture
{
    public class StairsRun : Element
    {
        public double BaseElevation { get; set; }
        public double TopElevation { get; set; }
        public double ActualRunWidth { get; set; }
        public int ActualRisersNumber { get; set; }
        public CurveLoop StairsPath { get; set; } = new CurveLoop();
        public CurveLoop GetStairsPath() => StairsPath;
        public StairsRunStyle StairsRunStyle { get; set; } = StairsRunStyle.Straight;
        public StairsRunJustification LocationLineJustification { get; set; } = StairsRunJustification.Center;
        public Stairs Stairs { get; set; }
        public Stairs GetStairs() => Stairs;
        /// <summary>
        /// Elevations, width and riser count stay zero here, unlike Revit, which derives them; an
        /// id naming no Stairs leaves Stairs null.
        /// </summary>
        public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification justification) { var run = document.Add(new StairsRun { LocationLineJustification = justification, Stairs = document.GetElement(stairsId) as Stairs }); run.StairsPath.Append(locationPath); run.Stairs?.Runs.Add(run.Id); return run; }
    }
}
