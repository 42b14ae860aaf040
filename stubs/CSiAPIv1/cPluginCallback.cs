// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
namespace CSiAPIv1
{
    /// <summary>The host's side of a plug-in call: the plug-in reports it is done with Finish.</summary>
    public interface cPluginCallback
    {
        void Finish(int iVal);
    }
}
