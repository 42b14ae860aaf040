// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
namespace CSiAPIv1
{
    /// <summary>
    /// The open model, held in memory: points, frames, areas, stories, properties and load patterns.
    /// A new instance has no model open until InitializeNewModel and File.NewBlank are called.
    /// Nothing is analysed and units are only remembered, not converted.
    /// </summary>
    public class cSapModel
    {
        private eUnits _units = eUnits.kN_m_C;
        private bool _locked;

        public cSapModel()
        {
            PointObj = new cPointObj();
            FrameObj = new cFrameObj(this);
            AreaObj = new cAreaObj(this);
            EditFrame = new cEditFrame(this);
            EditArea = new cEditArea(this);
            SelectObj = new cSelect(this);
            File = new cFile(this);
            Analyze = new cAnalyze(this);
            LoadCases = new cLoadCases(this);
        }

        /// <summary>True once a model is open (InitializeNewModel then File.NewBlank).</summary>
        internal bool Open { get; set; }
        internal string FileName { get; set; } = string.Empty;
        internal string ProgramName { get; set; } = "ETABS";

        public cPointObj PointObj { get; }
        public cFrameObj FrameObj { get; }
        public cAreaObj AreaObj { get; }
        public cEditFrame EditFrame { get; }
        public cEditArea EditArea { get; }
        public cSelect SelectObj { get; }
        public cFile File { get; }
        public cCoordSys CoordSys { get; } = new cCoordSys();
        public cStory Story { get; } = new cStory();
        public cDiaphragm Diaphragm { get; } = new cDiaphragm();
        public cConstraint ConstraintDef { get; } = new cConstraint();
        public cPropMaterial PropMaterial { get; } = new cPropMaterial();
        public cPropFrame PropFrame { get; } = new cPropFrame();
        public cPropArea PropArea { get; } = new cPropArea();
        public cLoadPatterns LoadPatterns { get; } = new cLoadPatterns();
        public cView View { get; } = new cView();
        public cAnalyze Analyze { get; }
        public cLoadCases LoadCases { get; }
        public cCombo RespCombo { get; } = new cCombo();
        public cAnalysisResults Results { get; } = new cAnalysisResults();

        public int InitializeNewModel(eUnits Units = eUnits.kN_m_C)
        {
            _units = Units;
            _locked = false;
            PointObj.Clear();
            FrameObj.Clear();
            AreaObj.Clear();
            Open = false;
            return 0;
        }

        public eUnits GetPresentUnits() => _units;

        // Late-bound callers (003's ETABS link) pass enum values as plain numbers, as the COM host accepts.
        public int InitializeNewModel(int Units) => InitializeNewModel((eUnits)Units);

        public int SetPresentUnits(int Units) => SetPresentUnits((eUnits)Units);

        public int SetPresentUnits(eUnits Units)
        {
            _units = Units;
            return 0;
        }

        public bool GetModelIsLocked() => _locked;

        public int SetModelIsLocked(bool LockIt)
        {
            _locked = LockIt;
            return 0;
        }

        public string GetModelFilename(bool IncludePath = true)
            => IncludePath ? FileName : System.IO.Path.GetFileName(FileName);

        public int GetVersion(ref string Version, ref double MyVersionNumber)
        {
            Version = ProgramName;
            MyVersionNumber = 0;
            return 0;
        }
    }
}
