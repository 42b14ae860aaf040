/*
 * The suite's short messages to the user. Every call lands on the Licensing.Toast notifications:
 * a MessageIcon picks the toast's style, and without one the style is guessed from the text.
 * Calls that pass a MessageIcon give the title first; the others give the message first.
 */
using System;
using Notas = Licensing.Toast;

namespace Diagnostics2
{
    public static class Dialogs
    {
        /// <summary>
        /// Info and Information both fall to the Info style, and Critical shares Error's style, so
        /// the six icons come down to four toast kinds.
        /// </summary>
        public enum MessageIcon { Info, Information, Success, Warning, Error, Critical }

        /// <summary>
        /// Maps an icon to a toast kind: Success to Exito, Warning to Advertencia, Error and
        /// Critical to Error, and anything else, Info and Information included, to Info.
        /// </summary>
        private static Notas.ToastKind Kind(MessageIcon icon) => icon switch
        {
            MessageIcon.Success => Notas.ToastKind.Exito,
            MessageIcon.Warning => Notas.ToastKind.Advertencia,
            MessageIcon.Error or MessageIcon.Critical => Notas.ToastKind.Error,
            _ => Notas.ToastKind.Info,
        };

        /// <summary>
        /// Takes the message first but hands Notas.Show the title first, and passes no kind.
        /// </summary>
        public static void Show(string message, string title) => Notas.Show(title, message);
        public static void Show(string message, string title, double? seconds) => Notas.Show(title, message);
        /// <summary>
        /// Here the title comes first and the icon's kind is passed, so Show("Saved", "Done",
        /// MessageIcon.Success) gives a success toast titled Saved with the text Done.
        /// </summary>
        public static void Show(string title, string message, MessageIcon icon) => Notas.Show(title, message, Kind(icon));
        public static void ShowInfo(string message, string title = null, double? seconds = null) => Notas.ShowInfo(message, title, seconds);
        public static void ShowSuccess(string message, string title = null, double? seconds = null) => Notas.ShowSuccess(message, title, seconds);
        public static void ShowWarning(string message, string title = null, double? seconds = null) => Notas.ShowWarning(message, title, seconds);
        public static void ShowError(string message, string title = null, double? seconds = null) => Notas.ShowError(message, title, seconds);
        /// <summary>
        /// The style follows the icon, not the method name: ShowError(title, message,
        /// MessageIcon.Warning) shows a warning toast.
        /// </summary>
        public static void ShowError(string title, string message, MessageIcon icon) => Show(title, message, icon);
        /// <summary>
        /// The message comes first here but goes to Notas.ShowTimed title first, always as an Info
        /// toast whatever the text says.
        /// </summary>
        public static void ShowTimed(string message, string title, double seconds) => Notas.ShowTimed(title, message, Notas.ToastKind.Info, seconds);
        public static void ShowYesNoCheckBox(string title, string checkText, bool check, int seconds, Action<bool> done) => Notas.ShowCheckbox(title, checkText, check, seconds, done);
        /// <summary>
        /// A null icon sends a null kind instead of Info, so the style is left to Notas.Show.
        /// </summary>
        public static void ShowPretty(string title, string message, MessageIcon? icon) => Notas.Show(title, message, icon == null ? null : Kind(icon.Value));

        public static void Notify(string title, string message, MessageIcon icon) => Show(title, message, icon);
        /// <summary>
        /// With seconds the call goes to Notas.ShowToast, which gets the duration; the
        /// three-argument Notify above goes through Show without one.
        /// </summary>
        public static void Notify(string title, string message, MessageIcon icon, double seconds) => Notas.ShowToast(title, message, Kind(icon), seconds);
        /// <summary>
        /// Message first, unlike the two Notify overloads above; it ends as an Info toast through
        /// ShowInfo.
        /// </summary>
        public static void Notify(string message, string title, double seconds) => ShowInfo(message, title, seconds);
        public static void Mostrar(string title, string message, MessageIcon icon) => Show(title, message, icon);
        public static void ShowMessage(string title, string message, MessageIcon icon) => Show(title, message, icon);
        public static void ShowPremiumSplash(string title, string message, MessageIcon icon) => Show(title, message, icon);
        public static void Info(string message, string title) => ShowInfo(message, title);
        public static void Info(string title, string message, MessageIcon icon) => Show(title, message, icon);
        public static void Notice(string message, string title) => ShowInfo(message, title);
        public static void Notice(string title, string message, MessageIcon icon) => Show(title, message, icon);
        /// <summary>
        /// Despite its name this reaches the message-first Show, which passes no kind, so nothing
        /// here fixes the toast's style.
        /// </summary>
        public static void Toast(string message, string title, double? seconds = null) => Show(message, title);
        public static void Toast(string title, string message, MessageIcon icon) => Show(title, message, icon);
        public static void ShowToast(string message, string title) => Show(message, title);
        public static void Inform(string message, string title, double? seconds = null) => ShowInfo(message, title, seconds);
        public static void ShowNotice(string message, string title, double? seconds) => ShowInfo(message, title, seconds);
        public static void ShowInfoToast(string message, string title) => ShowInfo(message, title);
        /// <summary>
        /// A null title is passed on to Notas.ShowSuccess as it is.
        /// </summary>
        public static void Success(string message, string title = null) => ShowSuccess(message, title);
        public static void Aviso(string message, string title) => ShowWarning(message, title);
        public static void Warning(string message, string title) => ShowWarning(message, title);
        public static void Warn(string message, string title, double? seconds = null) => ShowWarning(message, title, seconds);
        public static void ShowWarningToast(string message, string title) => ShowWarning(message, title);
        public static void Error(string message, string title, double? seconds = null) => ShowError(message, title, seconds);
        public static void ShowErrorToast(string message, string title, double? seconds = null) => ShowError(message, title, seconds);
    }
}
