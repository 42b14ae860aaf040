// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : System.ArgumentException
    {
        public ArgumentException() { }
        public ArgumentException(string message) : base(message) { }
    }
}
