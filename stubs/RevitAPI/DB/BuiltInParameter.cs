// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS,
        ALL_MODEL_MARK,
        ALL_MODEL_TYPE_MARK,
        RBS_CABLETRAY_HEIGHT_PARAM,
        RBS_CABLETRAY_WIDTH_PARAM,
        RBS_CONDUIT_DIAMETER_PARAM,
        RBS_CONDUIT_OUTER_DIAM_PARAM,
        RBS_CURVE_DIAMETER_PARAM,
        RBS_CURVE_HEIGHT_PARAM,
        RBS_CURVE_WIDTH_PARAM,
        RBS_PIPE_DIAMETER_PARAM,
        RBS_PIPE_OUTER_DIAMETER,
        RBS_PIPING_SYSTEM_TYPE_PARAM,
        RBS_START_LEVEL_PARAM,
        RBS_SYSTEM_NAME_PARAM,
    }
}
