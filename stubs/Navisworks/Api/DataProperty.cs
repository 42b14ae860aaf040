// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    public class DataProperty
    {
        public DataProperty(string name, string displayName, VariantData value)
        {
            Name = name;
            DisplayName = displayName;
            Value = value;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public VariantData Value { get; }
    }
}
