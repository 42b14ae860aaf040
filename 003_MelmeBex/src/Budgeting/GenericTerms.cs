namespace Budgeting
{
    /// <summary>
    /// Labels shared by the budget scenarios and cash-flow rows. The product's texts are hidden, so
    /// each label is a neutral token made from its own name.
    /// </summary>
    internal static class GenericTerms
    {
        public static readonly string EmptyPlaceholder = string.Empty;
        public static readonly string SensibilidadNegativo = nameof(SensibilidadNegativo);
        public static readonly string SensibilidadReducido = nameof(SensibilidadReducido);
        public static readonly string SensibilidadBase = nameof(SensibilidadBase);
        public static readonly string SensibilidadAumentado = nameof(SensibilidadAumentado);
        public static readonly string SensibilidadPositivo = nameof(SensibilidadPositivo);
        public static readonly string SensibilidadMuyPositivo = nameof(SensibilidadMuyPositivo);
    }
}
