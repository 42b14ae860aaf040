/*
 * Asks the user a yes/no question; the flag says whether Yes is the default answer.
 */
using System.Windows;

namespace ContractDocuments;

public static class ConfirmDialog
{
    public static bool Show(string title, string message, bool defaultYes) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question,
            defaultYes ? MessageBoxResult.Yes : MessageBoxResult.No) == MessageBoxResult.Yes;

    public static bool Ask(string title, string message, bool defaultYes) => Show(title, message, defaultYes);
    public static bool Confirm(string title, string message, bool defaultYes) => Show(title, message, defaultYes);
}
