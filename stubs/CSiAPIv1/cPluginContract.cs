// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
namespace CSiAPIv1
{
    /// <summary>What the host calls on a plug-in: Main with the open model, Info for its description.</summary>
    public interface cPluginContract
    {
        void Main(ref cSapModel SapModel, ref cPluginCallback ISapPlugin);
        int Info(ref string Text);
    }
}
