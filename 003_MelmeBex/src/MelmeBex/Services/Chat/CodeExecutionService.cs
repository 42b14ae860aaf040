namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Servicio de ejecución de código del asistente. RevitAIService solo lo crea y no llama a
    /// ningún miembro; el código generado se compila y ejecuta en RevitToolProvider (MCP).
    /// </summary>
    public class CodeExecutionService
    {
    }
}
