// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum ACADVersion { Default, R2007, R2010, R2013, R2018 }
}
