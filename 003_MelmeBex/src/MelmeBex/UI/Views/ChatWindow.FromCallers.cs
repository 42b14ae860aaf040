/*
 * Members of the chat window that its pieces call and no piece holds, written from those calls:
 * Enter in the input box sends the text (Shift+Enter keeps a new line), an option chip either
 * toggles its place in a multi-selection or runs its code, and a closed module window brings the
 * chat back.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MelmeBex.Services.Chat;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        // Built by the router set-up of ChatWindow.Commands.4.cs.
        private AIRevitService _aiRevitService;

        private async void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return || Keyboard.Modifiers == ModifierKeys.Shift) return;
            e.Handled = true;
            try { await ProcessUserInput(InputTextBox.Text); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.InputTextBox_KeyDown", ex); }
        }

        private FrameworkElement CreateOptionButton(string text, string code, bool allowMultiSelect)
        {
            var chip = BurbujasChat.Opcion(text, code);
            chip.MouseEnter += (s, e) => BurbujasChat.ResaltarOpcion(chip, true);
            chip.MouseLeave += (s, e) => BurbujasChat.ResaltarOpcion(chip, false);
            chip.MouseLeftButtonUp += async (s, e) =>
            {
                try
                {
                    if (allowMultiSelect && _multiSelectionManager.IsMultiSelectMode)
                    {
                        if (_multiSelectionManager.SelectedCodes.Contains(code)) _multiSelectionManager.RemoveSelection(code, chip);
                        else _multiSelectionManager.AddSelection(code, chip);
                        return;
                    }
                    await ProcessCommandSelection(code, text);
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.CreateOptionButton", ex); }
            };
            return chip;
        }

        private void OnModuleClosed(string moduleName)
        {
            Show();
            Activate();
            AddBotResponse($"{moduleName} cerrado. Aquí sigo: pídeme el siguiente paso.");
        }
    }
}
