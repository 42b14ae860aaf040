namespace Excavation
{
    /// <summary>
    /// Kinds of purge candidates that UnusedElementFinder reports in PurgeItem.Tipo.
    /// </summary>
    public static class UnusedKinds
    {
        public enum ItemKind
        {
            Familia,
            Tipo,
            Vista,
            PlantillaVista,
            Filtro
        }
    }
}
