// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
namespace CSiAPIv1
{
    public class cFile
    {
        private readonly cSapModel _model;

        internal cFile(cSapModel model) { _model = model; }

        /// <summary>Opens an empty, unsaved model with the global coordinate system.</summary>
        public int NewBlank()
        {
            _model.Open = true;
            _model.FileName = string.Empty;
            _model.CoordSys.Names.Clear();
            _model.CoordSys.Names.Add("GLOBAL");
            return 0;
        }
    }
}
