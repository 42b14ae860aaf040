// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api
{
    public class SearchConditionCollection : Collection<SearchCondition>
    {
    }
}
