// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
namespace CSiAPIv1
{
    public enum eItemType
    {
        Objects = 0
    }
}
