// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A fill pattern that keeps its grids in a list, copied on each set and get, so editing a
    /// returned list leaves the pattern unchanged.
    /// </summary>
    public class FillPattern
    {
        private System.Collections.Generic.IList<FillGrid> _grids = new System.Collections.Generic.List<FillGrid>();
        public FillPattern() { }
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation) { Name = name; Target = target; HostOrientation = orientation; }
        public string Name { get; set; } = string.Empty;
        public FillPatternHostOrientation HostOrientation { get; set; }
        public void SetFillGrids(System.Collections.Generic.IList<FillGrid> fillGrids) => _grids = new System.Collections.Generic.List<FillGrid>(fillGrids);
        public System.Collections.Generic.IList<FillGrid> GetFillGrids() => new System.Collections.Generic.List<FillGrid>(_grids);
        public int GridCount => _grids.Count;
        public bool IsSolidFill { get; set; }
        public FillPatternTarget Target { get; set; }
    }
}
