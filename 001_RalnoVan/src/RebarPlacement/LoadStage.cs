using Autodesk.Revit.DB;

#nullable disable

namespace RebarPlacement
{
    /// <summary>
    /// Stages of a loading operation
    /// </summary>
    public enum LoadStage : int
    {
        /// <summary>
        /// Zero is the default value, so an unset stage reads as Idle.
        /// </summary>
        Idle = 0,
        Loading = 1,
        Ready = 2,
        Failed = 3,

        /// <summary>Licence states of ActivationManager; None is the unset stage.</summary>
        None = Idle,
        Valid = 4,
        Invalid = 5,
        Expired = 6,
    }
}
