/*
 * Reads and stores the joint-class hierarchy through EvvilinSettings. What is read is passed
 * through Normalizada, so an order saved by an older version still lists every class once.
 */
namespace RalnoVan.Helpers.Union
{
    public static class UnionSettings
    {
        /// <summary>La jerarquía guardada, o la de por defecto si no hay ninguna.</summary>
        public static JerarquiaUnion Jerarquia() => EvvilinSettings.Load<JerarquiaUnion>().Normalizada();

        /// <summary>Guarda la jerarquía editada.</summary>
        public static void Jerarquia(JerarquiaUnion jerarquia) => EvvilinSettings.Save(jerarquia.Normalizada());
    }
}
