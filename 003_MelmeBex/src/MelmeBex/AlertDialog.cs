/*
 * The suite's name for Licensing.ToastNotifier: a warning with an optional action button that
 * closes by itself after the given seconds.
 */
using System;
using Licensing;

namespace MelmeBex
{
    public static class AlertDialog
    {
        public enum AlertLevel { Warning, Danger }

        public static void Show(string title, string message, Action onClick, string actionText, AlertLevel level, int seconds) =>
            ToastNotifier.Show(title, message, onClick, actionText,
                level == AlertLevel.Danger ? ToastNotifier.ToastKind.Danger : ToastNotifier.ToastKind.Warning, seconds);
    }
}
