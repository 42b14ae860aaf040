namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Delegado para manejar resultados de reconocimiento de voz
    /// </summary>
    public delegate void SpeechRecognizedHandler(object? sender, string recognizedText);
}
