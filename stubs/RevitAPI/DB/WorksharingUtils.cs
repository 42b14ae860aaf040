// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: no central model here, so no one is recorded against an element.</summary>
    public static class WorksharingUtils
    {
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) => new WorksharingTooltipInfo();
        /// <summary>Stand-in: no central model, so nothing is owned by another user.</summary>
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => CheckoutStatus.NotOwned;
    }
}
