// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        INVALID = -1,
        ELEM_CATEGORY_PARAM,
        ELEM_CATEGORY_PARAM_MT,
        ELEM_FAMILY_AND_TYPE_PARAM,
        ELEM_FAMILY_PARAM,
        ELEM_TYPE_PARAM,
        FAMILY_TOP_LEVEL_PARAM,
        FLOOR_PARAM_IS_STRUCTURAL,
        INSTANCE_REFERENCE_LEVEL_PARAM,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
        SYMBOL_ID_PARAM,
        REBAR_SHAPE_LENGTH = -2,
        REBAR_HOOK_ANGLE = -3,
    }
}
