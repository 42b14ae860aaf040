/*
 * Keeps the chat assistant's on/off flag in one shared instance and persists it as indented JSON
 * under the user's roaming application data folder. The first access to Instance creates the
 * manager, which reads the file once. After that, EnableAI and DisableAI change the in-memory
 * state and rewrite the file immediately. Readiness combines the stored flag with whether
 * ApiKeyConfig reports any configured key. Load and save failures are logged rather than thrown,
 * so callers always get a usable state.
 */
using System;
using System.IO;
using System.Text.Json;


namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// [STATE MANAGEMENT] Manages the AI active/inactive state and provider
    /// </summary>
    public class AIStateManager
    {
        // Default state file path
        private static readonly string StateFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RevitChatAPI",
            "ai_state.json");

        private static AIStateManager _instance;
        private static readonly object Lock = new object();

        private AIState _currentState;

        /// <summary>
        /// Singleton instance of the state manager
        /// </summary>
        public static AIStateManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists, and the inner check
                // stops two threads that both passed the first check from creating two instances.
                if (_instance == null)
                {
                    lock (Lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new AIStateManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private constructor for singleton pattern
        /// </summary>
        private AIStateManager()
        {
            // LoadState assigns _currentState on every path, including errors, so the other
            // members can use it without null checks.
            LoadState();
        }

        /// <summary>
        /// Gets whether the AI is enabled
        /// </summary>
        public bool IsAIEnabled => _currentState.IsEnabled;

        /// <summary>
        /// Gets whether an API key is configured
        /// </summary>
        public bool HasApiKey => ApiKeyConfig.IsAnyAIConfigured();

        /// <summary>
        /// Gets whether AI is ready to use (has key and is enabled)
        /// </summary>
        public bool IsAIReady => HasApiKey && IsAIEnabled;

        /// <summary>
        /// Gets the last enabled date
        /// </summary>
        public DateTime? LastEnabled => _currentState.LastEnabledDate;

        /// <summary>
        /// Gets the current provider name
        /// </summary>
        public string ConfiguredProvider => "Gemini";

        /// <summary>
        /// Activates the AI with the current configured provider
        /// </summary>
        /// <returns>True if activated successfully, false if no API key</returns>
        public bool EnableAI()
        {
            // Without a key the stored state is left untouched and nothing is written.
            if (!HasApiKey)
            {
                return false; // Cannot activate without API key
            }

            _currentState.IsEnabled = true;
            // Local time is stored; GetStatusText later formats it as day/month/year and 24-hour
            // time.
            _currentState.LastEnabledDate = DateTime.Now;
            SaveState();
            return true;
        }

        /// <summary>
        /// Deactivates the AI
        /// </summary>
        public void DisableAI()
        {
            // Disabling needs no key and always saves, even when the flag was already off.
            _currentState.IsEnabled = false;
            _currentState.LastDisabledDate = DateTime.Now;
            SaveState();
        }

        /// <summary>
        /// Gets the current status as a formatted string
        /// </summary>
        public string GetStatusText()
        {
            // The key check comes first, so a stored enabled flag is not reported while no key is
            // configured.
            if (!HasApiKey)
            {
                return "API Key NOT configured. Go to HELP CENTER to configure it.";
            }

            if (IsAIEnabled)
            {
                string provider = ConfiguredProvider;
                string lastOn = LastEnabled?.ToString("dd/MM/yyyy HH:mm") ?? "N/A";
                return $"AI ACTIVE ({provider})\nActivated: {lastOn}\nUse 'not' to deactivate";
            }

            return "AI DEACTIVATED\nUse 'set' to activate AI";
        }

        /// <summary>
        /// Loads the state from the JSON file
        /// </summary>
        private void LoadState()
        {
            try
            {
                if (File.Exists(StateFilePath))
                {
                    string json = File.ReadAllText(StateFilePath);
                    // A file holding JSON null deserializes to null and falls back to the default
                    // disabled state.
                    _currentState = JsonSerializer.Deserialize<AIState>(json) ?? new AIState();
                }
                else
                {
                    _currentState = new AIState();
                }
            }
            catch (Exception ex)
            {
                // Log the error for diagnostics
                Diagnostics2.ErrorLogger.LogException("Chat", "AIStateManager.LoadState", $"Error loading state: {ex.Message}", ex);
                _currentState = new AIState();
            }
        }

        /// <summary>
        /// Saves the state to the JSON file
        /// </summary>
        private void SaveState()
        {
            try
            {
                string directory = Path.GetDirectoryName(StateFilePath);
                // The folder is created on the first save, since a missing file is only handled on
                // load.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string json = JsonSerializer.Serialize(_currentState, new JsonSerializerOptions { WriteIndented = true });
                // If this write fails, the in-memory state keeps the change and differs from the
                // file until the next successful save.
                File.WriteAllText(StateFilePath, json);
            }
            catch (Exception ex)
            {
                // Log the error for diagnostics
                Diagnostics2.ErrorLogger.LogException("Chat", "AIStateManager.SaveState", $"Error saving state: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Internal class to serialize the state
        /// </summary>
        private class AIState
        {
            public bool IsEnabled { get; set; } = false;
            /// <summary>
            /// ConfiguredProvider returns a fixed name and does not read this stored value.
            /// </summary>
            public string Provider { get; set; } = "Gemini";    // Always Gemini
            public DateTime? LastEnabledDate { get; set; }
            public DateTime? LastDisabledDate { get; set; }
        }
    }
}
