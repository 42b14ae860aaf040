/*
 * Registers one new instance of each architecture bundle with TasksBundleManager, in the order
 * listed. Blank lines group the calls into view and sheet creation, tagging, dimensioning and the
 * remaining bundles. Each call to RegisterAllBundles constructs fresh instances.
 */
namespace MelmeBex.Helpers.Chat
{
    public static class ArchitectureBundlesFactory
    {
        public static void RegisterAllBundles()
        {
            TasksBundleManager.RegisterBundle(new CreateViewsByLevelBundle());
            TasksBundleManager.RegisterBundle(new CreateSheetsByLevelBundle());
            TasksBundleManager.RegisterBundle(new CreateViewsByScopeBoxBundle());
            TasksBundleManager.RegisterBundle(new CreateViewsByRoomBundle());
            TasksBundleManager.RegisterBundle(new CreateSheetsByCategoryBundle());

            TasksBundleManager.RegisterBundle(new TagWallsBundle());
            TasksBundleManager.RegisterBundle(new TagDoorsBundle());
            TasksBundleManager.RegisterBundle(new TagWindowsBundle());
            TasksBundleManager.RegisterBundle(new TagRoomsBundle());

            TasksBundleManager.RegisterBundle(new DimensionWallsBundle());
            TasksBundleManager.RegisterBundle(new DimensionRoomsBundle());
            TasksBundleManager.RegisterBundle(new DimensionExteriorWallsBundle());
            TasksBundleManager.RegisterBundle(new DimensionInteriorWallsBundle());
            // DimensionWallsAndGridsBundle closes the dimensioning group, after the other
            // dimension bundles.
            TasksBundleManager.RegisterBundle(new DimensionWallsAndGridsBundle());

            // PlaceViewsOnSheetsBundle and TagCurtainPanelsBundle are registered as part of the
            // final group rather than beside the other tagging and sheet bundles.
            TasksBundleManager.RegisterBundle(new PlaceViewsOnSheetsBundle());
            TasksBundleManager.RegisterBundle(new TagCurtainPanelsBundle());
            TasksBundleManager.RegisterBundle(new CreateLegendsBundle());
            TasksBundleManager.RegisterBundle(new CreateViewsByCategoryBundle());
            TasksBundleManager.RegisterBundle(new ImportSheetsFromExcelBundle());
            TasksBundleManager.RegisterBundle(new ImportViewsFromTemplateBundle());
        }
    }
}
