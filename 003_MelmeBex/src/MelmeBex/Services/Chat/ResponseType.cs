namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Tipos de respuesta verbal de Project Chiru
    /// </summary>
    public enum ResponseType
    {
        /// <summary>
        /// Respuesta conversacional amigable - para saludos y diálogo casual
        /// </summary>
        Conversational,
        
        /// <summary>
        /// Confirmación de comando ejecutado - para acciones realizadas
        /// </summary>
        CommandAcknowledgment,
        
        /// <summary>
        /// Explicación técnica - para información sobre el proyecto/modelo
        /// </summary>
        TechnicalExplanation,
        
        /// <summary>
        /// Respuesta informativa - para información general
        /// </summary>
        InformativeAnswer,
        
        /// <summary>
        /// Empatética - para frustraciones, errores, avisos negativos
        /// </summary>
        Empathetic,
        
        /// <summary>
        /// Urgente - para alertas críticas o información muy importante
        /// </summary>
        Urgent
    }
}
