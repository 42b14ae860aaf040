/*
 * Shows the activation state held by the ActivationManager returned from GetInstance and submits
 * keys to it. On open, RefreshStatus checks IsActivated. If the check passes, it displays the
 * stored key and disables input. Otherwise it leaves the key box and button usable. Validate trims
 * the typed key, rejects an empty one and calls Activate. It then shows either a localized success
 * text or the failure message from the result.
 */
using System;
using System.Windows;
using System.Windows.Media;
using RalnoVan.Localization;
using RebarPlacement;

namespace RalnoVan.UI.Views
{
    public partial class ValidateLicenseWindow : Window
    {
        /// <summary>
        /// Both RefreshStatus and BtnValidate_Click go through this one reference, so status and
        /// activation use the same manager object.
        /// </summary>
        private readonly ActivationManager _license = ActivationManager.GetInstance();

        public ValidateLicenseWindow()
        {
            InitializeComponent();
            ApplyLocalization();
            RefreshStatus();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("License_Title");
            LblTitle.Text = Lang.Get("License_Header");
            LblKeyLabel.Text = Lang.Get("License_KeyLabel");
            BtnValidate.Content = Lang.Get("License_BtnValidate");
            LblStatusLabel.Text = Lang.Get("License_StatusLabel");
            BtnClose.Content = Lang.Get("Btn_Cancel");
        }

        private void RefreshStatus()
        {
            if (_license.IsActivated())
            {
                LblStatus.Text = Lang.Get("License_StatusValid");
                LblStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
                // A null stored key is shown as an empty box rather than failing.
                TxtLicenseKey.Text = _license.ActivationKey ?? "";
                TxtLicenseKey.IsEnabled = false;
                BtnValidate.IsEnabled = false;
            }
            else
            {
                LblStatus.Text = Lang.Get("License_NotValidated");
                // Only the label changes here, so the key box and Validate button stay enabled for
                // entry.
                LblStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
            }
        }

        private void BtnValidate_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first makes a whitespace-only entry count as empty and never reach
            // Activate.
            string key = TxtLicenseKey.Text.Trim();

            if (string.IsNullOrEmpty(key))
            {
                LblStatus.Text = Lang.Get("License_EmptyKey");
                LblStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
                return;
            }

            // Activate runs on every click. On failure the controls stay enabled, so the user can
            // correct the key and retry.
            LicenseValidationResult result = _license.Activate(key);
            if (result.IsValid())
            {
                LblStatus.Text = Lang.Get("License_Valid");
                // These brush values and disabled controls match the already-activated state in
                // RefreshStatus.
                LblStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
                TxtLicenseKey.IsEnabled = false;
                BtnValidate.IsEnabled = false;
            }
            else
            {
                // The failure text comes from the validation result itself, not from the Lang
                // table.
                LblStatus.Text = result.GetMessage();
                LblStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
