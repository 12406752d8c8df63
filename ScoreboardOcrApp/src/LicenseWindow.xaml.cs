/*
 * Shows the licence state held by a LicenseManager and lets the user change it, reading every
 * value back from the manager. The constructor fills in the machine ID and server URL, then
 * applies the language, which also runs RefreshUiState. RefreshUiState turns the manager's Mode
 * into badge colours, feedback text and the visible buttons, and every action that changes the
 * licence calls it afterwards. Activation, trial start and the close button end the modal dialog
 * by setting DialogResult. The caller can then read UserChoseTrial and LicenseActivated to learn
 * which path was taken.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using ScoreboardOcr.Core.Licensing;
using ScoreboardOcr.App.Localization;

namespace ScoreboardOcr.App
{
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// Holds no licence state of its own; Mode, MachineId, URLs and messages are always read
        /// from the manager.
        /// </summary>
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// Only takes effect in the unlicensed branch of RefreshUiState, where it decides whether
        /// the trial button appears.
        /// </summary>
        private readonly bool _allowTrialStart;

        /// <summary>
        /// Set only by BtnStartTrial_Click, just before the dialog closes with a true result.
        /// </summary>
        public bool UserChoseTrial { get; private set; }
        /// <summary>
        /// Set only on a valid online or offline activation, just before DialogResult becomes true.
        /// </summary>
        public bool LicenseActivated { get; private set; }

        public LicenseWindow(LicenseManager licenseManager, bool allowTrialStart)
        {
            // Must run first, because the named controls used below are null until the XAML is
            // loaded.
            InitializeComponent();
            _licenseManager = licenseManager;
            _allowTrialStart = allowTrialStart;

            TxtMachineId.Text = _licenseManager.MachineId;
            TxtServerUrl.Text = _licenseManager.ActivationServerUrl;

            ApplyLanguage();
            // The event is static, so the subscription would keep this window reachable after it
            // closes; the Closed handler below removes it.
            AppLocalizer.LanguageChanged += OnLanguageChanged;
            Closed += (_, _) => AppLocalizer.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged()
        {
            // Queues ApplyLanguage on this window's dispatcher, so it runs on the UI thread after
            // the current handler finishes.
            Dispatcher.BeginInvoke(new Action(ApplyLanguage));
        }

        private void BtnLangToggle_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is redrawn here; the window's text changes through the LanguageChanged
            // subscription made in the constructor.
            AppLocalizer.ToggleLanguage();
        }

        private void ApplyLanguage()
        {
            AppLocalizer.ApplyToLogicalTree(this);
            // The button shows the language it will switch to: "ES" while English is active.
            BtnLangToggle.Content = AppLocalizer.IsEnglish ? "ES" : "EN";
            // The mode-dependent texts are set in code through T(...), not in the visual tree, so
            // they have to be rebuilt after each language change.
            RefreshUiState();
        }

        private void RefreshUiState()
        {
            // Any mode other than Licensed, TrialActive or TrialExpired falls to the default branch and is
            // treated as unlicensed.
            switch (_licenseManager.Mode)
            {
                case LicenseMode.Licensed:
                    BadgeMode.Background = new SolidColorBrush(Color.FromRgb(18, 66, 36));
                    BadgeMode.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 160, 67));
                    TxtModeBadge.Foreground = new SolidColorBrush(Color.FromRgb(126, 231, 135));
                    TxtModeBadge.Text = AppLocalizer.T("✓ LICENCIA ACTIVA", "✓ LICENSE ACTIVE");
                    TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(126, 231, 135));
                    TxtFeedback.Text = _licenseManager.LastStatusMessage;

                    BtnStartTrial.Visibility = Visibility.Collapsed;
                    BtnDeactivate.Visibility = Visibility.Visible;
                    BtnCloseOrExit.Content = AppLocalizer.T("Continuar", "Continue");
                    break;

                case LicenseMode.TrialActive:
                    var remaining = _licenseManager.RemainingTrialTime;
                    BadgeMode.Background = new SolidColorBrush(Color.FromRgb(64, 42, 10));
                    BadgeMode.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                    TxtModeBadge.Foreground = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                    // (int)TotalMinutes is not wrapped at hours, and Seconds is the 0–59
                    // component: 5 min 7 s shows "TRIAL 05:07", 75 min 3 s shows "TRIAL 75:03".
                    // The value is only as current as the last RefreshUiState call, because
                    // nothing here runs on a timer.
                    TxtModeBadge.Text = $"TRIAL {(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";

                    TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                    TxtFeedback.Text = AppLocalizer.T("Modo Trial en curso. Puedes activar tu licencia ahora sin perder tu configuración.", "Trial session running. You can activate your license now without losing your setup.");

                    BtnStartTrial.Visibility = Visibility.Collapsed;
                    BtnDeactivate.Visibility = Visibility.Collapsed;
                    BtnCloseOrExit.Content = AppLocalizer.T("Volver al Trial", "Back to Trial");
                    break;

                case LicenseMode.TrialExpired:
                    BadgeMode.Background = new SolidColorBrush(Color.FromRgb(90, 22, 22));
                    BadgeMode.BorderBrush = new SolidColorBrush(Color.FromRgb(248, 81, 73));
                    TxtModeBadge.Foreground = new SolidColorBrush(Color.FromRgb(255, 123, 114));
                    TxtModeBadge.Text = AppLocalizer.T("TRIAL FINALIZADO", "TRIAL EXPIRED");

                    TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(255, 123, 114));
                    TxtFeedback.Text = AppLocalizer.T("Se cumplieron los 7 minutos de prueba. Captura y salidas detenidas. Introduce tu licencia para continuar.", "7-minute trial expired. Capture and outputs stopped. Enter your license key to continue.");

                    BtnStartTrial.Visibility = Visibility.Collapsed;
                    BtnDeactivate.Visibility = Visibility.Collapsed;
                    BtnCloseOrExit.Content = AppLocalizer.T("Salir", "Exit");
                    break;

                default:
                    BadgeMode.Background = new SolidColorBrush(Color.FromRgb(58, 42, 13));
                    BadgeMode.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                    TxtModeBadge.Foreground = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                    TxtModeBadge.Text = AppLocalizer.T("SIN LICENCIA", "UNLICENSED");

                    TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(201, 209, 217));
                    TxtFeedback.Text = AppLocalizer.T("Introduce tu clave de licencia o pulsa 'Probar Gratis (7 minutos)'.", "Enter your license key or click 'Free Trial (7 minutes)'.");

                    // Even without a licence, the trial button shows only when the caller allowed
                    // a trial to start.
                    BtnStartTrial.Visibility = _allowTrialStart ? Visibility.Visible : Visibility.Collapsed;
                    BtnDeactivate.Visibility = Visibility.Collapsed;
                    BtnCloseOrExit.Content = AppLocalizer.T("Salir", "Exit");
                    break;
            }
        }

        private void BtnCopyHwid_Click(object sender, RoutedEventArgs e)
        {
            // On failure the ID is focused and selected instead, so the user can copy it with
            // Ctrl+C.
            if (App.TryCopyToClipboard(_licenseManager.MachineId))
            {
                TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(0, 210, 255));
                TxtFeedback.Text = AppLocalizer.T("ID de este ordenador copiado: " + _licenseManager.MachineId, "Hardware ID copied: " + _licenseManager.MachineId);
            }
            else
            {
                TxtMachineId.Focus();
                TxtMachineId.SelectAll();
                TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                TxtFeedback.Text = AppLocalizer.T("Otra aplicación bloqueó el portapapeles de Windows. El ID queda seleccionado: pulsa Ctrl+C.", "Another app locked the Windows clipboard. The ID is selected: press Ctrl+C.");
            }
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            var input = TxtLicenseInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                TxtFeedback.Text = AppLocalizer.T("Pega tu clave de compra (SBOCR-XXXX-XXXX-XXXX) o tu código offline (SBOCR1...) antes de activar.", "Paste your Order Key (SBOCR-XXXX-XXXX-XXXX) or offline certificate (SBOCR1...) first.");
                return;
            }

            // Any input containing "SBOCR1." takes the offline path, even with text around it. No
            // server is contacted, so the button is not disabled.
            if (input.Contains("SBOCR1.", StringComparison.Ordinal))
            {
                var offlineResult = _licenseManager.ActivateOfflineToken(input);
                if (offlineResult.IsValid)
                {
                    LicenseActivated = true;
                    RefreshUiState();
                    // Setting DialogResult on this modal window closes it and makes ShowDialog
                    // return true.
                    DialogResult = true;
                    return;
                }
                TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(255, 123, 114));
                TxtFeedback.Text = offlineResult.Message;
                return;
            }

            // Disabled while the request is pending so that a second click cannot start a second
            // activation; the finally block enables it again whatever the outcome.
            BtnActivate.IsEnabled = false;
            TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(0, 210, 255));
            TxtFeedback.Text = AppLocalizer.T("Validando clave de compra con el servidor web...", "Validating Order Key with license server...");

            try
            {
                var url = TxtServerUrl.Text.Trim();
                // Passes the trimmed URL from the box as both arguments before the request, so it
                // is stored even when activation then fails.
                _licenseManager.SaveSettingsOnly(url, url);
                var result = await _licenseManager.ActivateOnlineAsync(input, url);

                if (result.IsValid)
                {
                    LicenseActivated = true;
                    RefreshUiState();
                    // The await resumes on the UI thread, so setting DialogResult and the controls
                    // here touches them from the thread that owns them.
                    DialogResult = true;
                }
                else
                {
                    TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(255, 123, 114));
                    TxtFeedback.Text = result.Message;
                }
            }
            finally
            {
                BtnActivate.IsEnabled = true;
            }
        }

        private void BtnImportLicFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Archivo de Licencia (*.lic;*.txt)|*.lic;*.txt|Todos (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                // The whole file is read, trimmed and copied into the input box, so a failed
                // attempt leaves the text visible. It always goes to offline activation, without
                // the "SBOCR1." check used by BtnActivate_Click.
                var tokenStr = System.IO.File.ReadAllText(dlg.FileName).Trim();
                TxtLicenseInput.Text = tokenStr;
                var result = _licenseManager.ActivateOfflineToken(tokenStr);
                if (result.IsValid)
                {
                    LicenseActivated = true;
                    RefreshUiState();
                    DialogResult = true;
                }
                else
                {
                    TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(255, 123, 114));
                    TxtFeedback.Text = result.Message;
                }
            }
        }

        private void BtnStartTrial_Click(object sender, RoutedEventArgs e)
        {
            // The trial is started in the manager before the flag is set and the dialog closes
            // with a true result.
            _licenseManager.StartTrialSession();
            UserChoseTrial = true;
            DialogResult = true;
        }

        private void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            // The dialog stays open; RefreshUiState then shows the mode the manager reports after
            // deactivation.
            _licenseManager.DeactivateLocalLicense();
            RefreshUiState();
        }

        private void BtnOpenStore_Click(object sender, RoutedEventArgs e)
        {
            // A non-empty server box wins over the manager's StoreUrl.
            var target = string.IsNullOrWhiteSpace(TxtServerUrl.Text)
                ? _licenseManager.StoreUrl
                : TxtServerUrl.Text.Trim();

            if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                target = "https://" + target;
            }

            try
            {
                // On .NET 8, UseShellExecute defaults to false, and it must be true for a URL to
                // open in the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                TxtFeedback.Foreground = new SolidColorBrush(Color.FromRgb(255, 123, 114));
                TxtFeedback.Text = "No se pudo abrir el navegador (" + target + "): " + ex.Message;
            }
        }

        private void BtnCloseOrExit_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog in every case: the result is true when the manager reports it can
            // operate (for example with an active licence or a running trial), otherwise false.
            DialogResult = _licenseManager.IsOperational;
        }
    }
}
