// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
namespace CSiAPIv1
{
    /// <summary>Drawing is host-only work: refreshing does nothing here.</summary>
    public class cView
    {
        public int RefreshView(int Window = 0, bool Zoom = true) => 0;
    }
}
