/*
 * The licence window the add-ins open: it shows the licence state and lets the user sign in (mail
 * and password, or Google when configured), register, reset the password or start a demo, all
 * through LicenseClient. After each action it runs the licence check again and keeps that answer
 * in Result, which the add-ins read once ShowDialog returns; null means the window changed nothing.
 * With returnToSuitePortal false the window closes as soon as the licence is valid.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Evvilin.Core.Services.Models;
using Licensing;

namespace Evvilin.Core.Services
{
    public class ServicePortal : Window
    {
        private readonly LicenseClient _core;
        private readonly bool _returnToSuitePortal;
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        private readonly TextBox _mail = new TextBox { Margin = new Thickness(0, 2, 0, 8) };
        private readonly PasswordBox _pass = new PasswordBox { Margin = new Thickness(0, 2, 0, 8) };
        private readonly TextBox _name = new TextBox { Margin = new Thickness(0, 2, 0, 12) };
        private readonly StackPanel _buttons = new StackPanel { Orientation = Orientation.Horizontal };

        /// <summary>Last check made by this window; null until an action ran.</summary>
        public CheckResult Result { get; private set; }

        public ServicePortal(LicenseClient core, string title, bool returnToSuitePortal = true)
        {
            _core = core ?? throw new ArgumentNullException(nameof(core));
            _returnToSuitePortal = returnToSuitePortal;
            Title = title;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(_status);
            panel.Children.Add(new TextBlock { Text = "Correo" });
            panel.Children.Add(_mail);
            panel.Children.Add(new TextBlock { Text = "Contraseña" });
            panel.Children.Add(_pass);
            panel.Children.Add(new TextBlock { Text = "Nombre (solo registro)" });
            panel.Children.Add(_name);
            AddButton("Iniciar sesión", async () => SetStatus((await _core.LoginAsync(_mail.Text.Trim(), _pass.Password)).Msg));
            if (LicenseClient.GoogleSignInAvailable)
                AddButton("Google", async () => SetStatus((await _core.WaitForExternalLoginAsync()).Msg));
            AddButton("Registrarse", async () => SetStatus((await _core.RegisterAsync(_mail.Text.Trim(), _pass.Password, _name.Text.Trim())).Msg));
            AddButton("Demo", async () => SetStatus((await _core.StartDemoAsync()).Msg));
            AddButton("Olvidé mi contraseña", async () => await _core.SendPasswordResetAsync(_mail.Text.Trim()));
            AddButton("Cerrar", () => { Close(); return Task.CompletedTask; });
            panel.Children.Add(_buttons);
            Content = panel;

            CheckResult current = _core.TryGetValidResult();
            _status.Text = current != null ? current.Msg : _core.GetFailureReason() ?? string.Empty;
        }

        private void AddButton(string text, Func<Task> action)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 3, 8, 3) };
            button.Click += async (s, e) =>
            {
                _buttons.IsEnabled = false;
                try
                {
                    await action();
                    if (!IsVisible) return;
                    Result = await _core.CheckAsync();
                    SetStatus(Result.Msg);
                    if (Result.Valid && !_returnToSuitePortal) Close();
                }
                catch (Exception ex)
                {
                    SetStatus(ex.Message);
                }
                finally
                {
                    _buttons.IsEnabled = true;
                }
            };
            _buttons.Children.Add(button);
        }

        private void SetStatus(string message)
        {
            if (!string.IsNullOrWhiteSpace(message)) _status.Text = message;
        }
    }
}
