/*
 * Holds the ids of two columns and of the optional beam between them, plus start and end points,
 * width, height, level and a base line. It is a plain mutable record: every property reads and
 * writes its own field, with no checks and no link between values.
 */
#nullable enable
namespace ViewTemplateDefaults
{
    // Par de columnas y la viga que las une, con su geometría.
    public class BeamLayout
    {
        /// <summary>
        /// The column ids, both points and the base line start as null until a caller sets them,
        /// and nothing here checks that they were filled in.
        /// </summary>
        private Autodesk.Revit.DB.ElementId _Column1Id = null;
        private Autodesk.Revit.DB.ElementId _Column2Id = null;
        // BeamId es null si no has capturado ninguna viga.
        private Autodesk.Revit.DB.ElementId? _beamId;

        private Autodesk.Revit.DB.XYZ _startPoint = null;
        private Autodesk.Revit.DB.XYZ _endPoint = null;
        /// <summary>
        /// Width and Height start at zero and are stored exactly as given, with no unit conversion.
        /// </summary>
        private double _width;
        private double _height;
        private Autodesk.Revit.DB.ElementId? _levelId;
        private Autodesk.Revit.DB.Line _baseLine = null;

        public Autodesk.Revit.DB.ElementId Column1Id
        {
            get { return _Column1Id; }
            set { _Column1Id = value; }
        }
        public Autodesk.Revit.DB.ElementId Column2Id
        {
            get { return _Column2Id; }
            set { _Column2Id = value; }
        }
        public Autodesk.Revit.DB.ElementId? BeamId
        {
            get { return _beamId; }
            set { _beamId = value; }
        }

        public Autodesk.Revit.DB.XYZ StartPoint
        {
            get { return _startPoint; }
            set { _startPoint = value; }
        }
        public Autodesk.Revit.DB.XYZ EndPoint
        {
            get { return _endPoint; }
            set { _endPoint = value; }
        }

        public double Width
        {
            get { return _width; }
            set { _width = value; }
        }
        public double Height
        {
            get { return _height; }
            set { _height = value; }
        }

        public Autodesk.Revit.DB.ElementId? LevelId
        {
            get { return _levelId; }
            set { _levelId = value; }
        }

        /// <summary>
        /// BaseLine is stored separately from StartPoint and EndPoint, so setting one never updates
        /// the others.
        /// </summary>
        public Autodesk.Revit.DB.Line BaseLine
        {
            get { return _baseLine; }
            set { _baseLine = value; }
        }
    }
}
