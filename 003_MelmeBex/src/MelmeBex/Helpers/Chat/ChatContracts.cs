/*
 * Contracts for the assistant chat: an AI service with a switchable mode, bundle commands and
 * discipline handlers that do work in Revit, a chat window view model, and logging. Commands
 * receive the UI application with an ExternalEvent and its handler, the Revit API route for model
 * work requested from modeless code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    public enum BundleCategory
    {
        Create = 0,
        Dimension = 1,
        Tag = 2,
        Place = 3,
        Import = 4,
        Export = 5,
        Combined = 6,
    }

    public enum ChatMessageType
    {
        User = 0,
        Bot = 1,
        System = 2,
    }

    public enum ExecutionStatus
    {
        Success = 0,
        Error = 1,
        Timeout = 2,
        Cancelled = 3,
    }

    /// <summary>
    /// Disposable, so whoever creates it owns its disposal.
    /// </summary>
    public interface IAIService : IDisposable
    {
        Dictionary<string, object> GetDatasetTelemetry();
        Task<AIResponse> ProcessIntelligentMessageAsync(string input, string context, Dictionary<string, object> metadata);
        bool IsAIMode { get; }
        void SetMode(bool aiMode);
        string GetCurrentModeDescription();
    }

    /// <summary>
    /// Zero is Online, the value an unset mode holds.
    /// </summary>
    public enum IAMode
    {
        Online = 0,
        Automatic = 1,
        Local = 2,
        Offline = 3,
    }

    /// <summary>
    /// ValidateAsync and EstimateWorkloadAsync read only a Document, while ExecuteAsync also
    /// receives the UI application and the external event and its handler.
    /// </summary>
    public interface IBundleCommand
    {
        string CommandCode { get; }
        string DisplayName { get; }
        string Description { get; }
        BundleCategory Category { get; }
        string DisciplineCode { get; }
        Task<int> EstimateWorkloadAsync(Document doc);
        /// <summary>
        /// parameters defaults to null, so implementations must handle a call with no parameter
        /// dictionary.
        /// </summary>
        Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null);
        Task<BundleValidationResult> ValidateAsync(Document doc);
    }

    public interface IChatWindowViewModel
    {
        ObservableCollection<ChatMessage> Messages { get; }
        ICommand SendMessageCommand { get; }
        ICommand ToggleAIModeCommand { get; }
        ICommand ClearChatCommand { get; }
        ICommand ExportChatCommand { get; }
    }

    /// <summary>
    /// Each Get*Options method returns pairs of strings for one group, and each group has its own
    /// Execute*CommandAsync that takes a command code and parameters with the same Revit context.
    /// </summary>
    public interface IDisciplineHandler
    {
        string DisciplineName { get; }
        string DisciplineCode { get; }
        (string, string)[] GetCreateOptions();
        (string, string)[] GetDocumentOptions();
        (string, string)[] GetAnalyzeOptions();
        (string, string)[] GetModifyOptions();
        Task<CommandResult> ExecuteCreateCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler);
        Task<CommandResult> ExecuteDocumentCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler);
        Task<CommandResult> ExecuteAnalyzeCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler);
        Task<CommandResult> ExecuteModifyCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler);
    }

    /// <summary>
    /// Takes a batch of entries in one call rather than one at a time.
    /// </summary>
    public interface ILogSink
    {
        Task WriteAsync(IEnumerable<LogEntry> entries);
    }

    /// <summary>
    /// LogError requires an exception argument while LogWarning makes it optional.
    /// </summary>
    public interface IRevitEventLogger
    {
        void LogInfo(string message);
        void LogDebug(string message);
        void LogWarning(string message, Exception ex = null);
        void LogError(string message, Exception ex);
    }
}
