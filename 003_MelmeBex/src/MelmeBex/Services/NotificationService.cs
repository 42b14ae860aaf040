/*
 * Shows a short notice to the user as a toast: warnings in the warning style, errors in the danger
 * style. A persistent notice stays on screen longer than a navigation hint.
 */
using Licensing;

namespace MelmeBex.Services
{
    public enum NotificationType
    {
        Navigation,
        Persistent,
    }

    public static class NotificationService
    {
        public static void Warning(string title, string message, NotificationType type) =>
            ToastNotifier.Show(title, message, kind: ToastNotifier.ToastKind.Warning, durationSeconds: Segundos(type));

        public static void Error(string title, string message, NotificationType type) =>
            ToastNotifier.Show(title, message, kind: ToastNotifier.ToastKind.Danger, durationSeconds: Segundos(type));

        private static int Segundos(NotificationType type) => type == NotificationType.Persistent ? 30 : 8;
    }
}
