/*
 * Holds the data types for chat results and the router's settings. ChatResponse gathers a reply's
 * text, confidence, mode, provider, model, token and timing figures, plus fallback and error
 * flags. ChatModeRouterSettings holds defaults for a timeout, a minimum offline confidence and two
 * on/off switches.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Json;

namespace MelmeBex.Services.Chat;

#region Data Types

public class ChatResponse
{
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private string _errorMessage;

    public string ResponseText { get; set; } = "";
    public double Confidence { get; set; }
    public string Mode { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    public bool Success { get; set; }
    public int TokensGenerated { get; set; }
    public double ProcessingTimeMs { get; set; }
    public bool WasFallback { get; set; }

    public string ErrorMessage
    {
        get
        {
            return _errorMessage;
        }
        set
        {
            _errorMessage = value;
        }
    }
    public bool BimContextUsed { get; set; }

    public override string ToString()
    {
        // Text longer than 60 characters is cut to its first 60 plus "...", so a 100-character
        // reply prints as the bracketed mode and provider followed by 63 characters.
        string arg = ((ResponseText.Length > 60) ? (ResponseText.Substring(0, 60) + "...") : ResponseText);
        return $"[{Mode}/{Provider}] {arg}";
    }
}

#endregion

#region Settings

public class ChatModeRouterSettings
{
    /// <summary>
    /// The timeout is in milliseconds, so the default of 15000 is 15 seconds.
    /// </summary>
    public int OnlineTimeoutMs { get; set; } = 15000;
    public double MinOfflineConfidence { get; set; } = 0.3;
    public bool EnableAutoFallback { get; set; } = true;
    public bool DetailedMetrics { get; set; } = true;
}

#endregion
