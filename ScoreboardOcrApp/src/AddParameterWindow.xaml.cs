/*
 * Dialog that defines a new custom parameter: a display name, an output key, the kind of value
 * with its recognition mode, the number of LED dots for a dot counter and an optional vMix title
 * field. The key is reduced to letters, digits, '_' and '-' (spaces become '_'), taken from the
 * name when left blank, and must not repeat an existing custom key. On a valid entry the dialog
 * closes with a true result and CreatedField holds the new field, enabled, with a starting box
 * in the middle of the board that the user then redraws.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ScoreboardOcr.App.Localization;
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.App
{
    public partial class AddParameterWindow : Window
    {
        private readonly HashSet<string> _existingKeys;

        /// <summary>
        /// Null until the user confirms a valid entry.
        /// </summary>
        public FieldRoiConfig? CreatedField { get; private set; }

        public AddParameterWindow(IEnumerable<string> existingKeys, IEnumerable<string>? vmixFieldNames)
        {
            InitializeComponent();
            // Keys are compared without case, so "Jumps" and "jumps" cannot both become outputs.
            _existingKeys = new HashSet<string>(existingKeys, StringComparer.OrdinalIgnoreCase);
            // The leading empty entry means "no vMix field", as in the main window's target combo.
            var names = new List<string> { "" };
            if (vmixFieldNames != null) names.AddRange(vmixFieldNames);
            CmbVmixTarget.ItemsSource = names;
            AppLocalizer.ApplyToLogicalTree(this);
        }

        private void CmbKind_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Raised while the XAML is still loading, before the panel below exists.
            if (PanelMaxDots is null) return;
            PanelMaxDots.Visibility = CmbKind.SelectedIndex == (int)CustomParameterKind.DotCounter
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtDisplayName.Text.Trim();
            string key = CleanKey(string.IsNullOrWhiteSpace(TxtCustomKey.Text) ? name : TxtCustomKey.Text);
            if (name.Length == 0 || key.Length == 0)
            {
                TxtFeedback.Text = AppLocalizer.T("Escribe un nombre y una clave (letras, números, '_' o '-').", "Enter a name and a key (letters, digits, '_' or '-').");
                return;
            }
            if (_existingKeys.Contains(key))
            {
                TxtFeedback.Text = AppLocalizer.T($"Ya existe un parámetro con la clave '{key}'.", $"A parameter with key '{key}' already exists.");
                return;
            }

            var kind = (CustomParameterKind)Math.Max(0, CmbKind.SelectedIndex);
            CreatedField = new FieldRoiConfig
            {
                Field = ScoreboardFieldType.Custom,
                CustomKey = key,
                DisplayName = name,
                CustomKind = kind,
                // The same kind-to-mode rule as the main window's kind combo.
                Mode = kind switch
                {
                    CustomParameterKind.Indicator => OcrRecognitionMode.IndicatorLit,
                    CustomParameterKind.DotCounter => OcrRecognitionMode.IndicatorDots,
                    _ => OcrRecognitionMode.AutoHybrid
                },
                // As the kind combo does: a number reads up to 4 digits, other kinds keep 2.
                MaxDigits = kind == CustomParameterKind.Number ? 4 : 2,
                MaxIndicatorDots = CmbMaxDots.SelectedIndex + 1,
                VmixTargetName = (CmbVmixTarget.Text ?? string.Empty).Trim(),
                Enabled = true,
                X = 0.4,
                Y = 0.4,
                Width = 0.2,
                Height = 0.2
            };
            DialogResult = true;
        }

        /// <summary>
        /// Example: " Saltos Local! " gives "Saltos_Local".
        /// </summary>
        private static string CleanKey(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text.Trim())
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
                else if (c == ' ') sb.Append('_');
            }
            return sb.ToString();
        }
    }
}
