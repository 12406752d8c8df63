/*
 * Copies the window's controls into the active scoreboard profile for timing rules, vMix GT Title
 * field mapping, UDP/XML/HTTP outputs and the key-value map, then forces an immediate output send.
 * Handlers return early while _suppressUiEvents is set, so code that fills controls
 * programmatically does not write half-updated values back. vMix discovery fills the title list,
 * and selecting a title loads its fields into every mapping combo and auto-maps them.
 * FlushAllControlsToProfile runs every config handler before saving. Simulator buttons drive the
 * simulator source when it is active, and otherwise edit the logic engine's state directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ScoreboardOcr.App.Localization;
using ScoreboardOcr.Core.Capture;
using ScoreboardOcr.Core.Models;
using ScoreboardOcr.Core.Outputs;

namespace ScoreboardOcr.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copies every timing checkbox and text box into the profile's timing settings; numeric
        /// boxes that fail to parse leave their previous profile value in place.
        /// </summary>
        private void TimingConfig_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressUiEvents) return;
            var timing = _coordinator.Profile.Timing;
            timing.UseInternalSubsecondsTimer = ChkInternalSubsec.IsChecked == true;
            timing.UseInternalShotClockTimer = ChkInternalShot.IsChecked == true;
            timing.ShowClockTenthsUnderOneMinute = ChkTenthsUnder1Min.IsChecked == true;
            timing.AutoDetectSubMinuteClockShift = ChkSubMinuteShift.IsChecked == true;
            timing.ShowShotClockTenthsUnderFiveSeconds = ChkShotTenthsUnder5s.IsChecked == true;
            timing.AutoBonusFromTeamFouls = ChkAutoBonus.IsChecked == true;
            timing.AllowSteadyRefereeCorrection = ChkRefereeHold.IsChecked == true;

            List<int> shotResets = ParseIntList(TxtShotResets.Text);
            // An empty parse result keeps the previous allowed-reset list, so clearing the box
            // cannot remove every allowed value.
            if (shotResets.Count > 0) timing.AllowedShotClockResets = shotResets;
            List<int> periodResets = ParseIntList(TxtPeriodResets.Text);
            if (periodResets.Count > 0) timing.AllowedPeriodMinutesResets = periodResets;
            if (int.TryParse(TxtConfirmFrames.Text, out int confirmFrames))
            {
                // One confirm-frame count drives both reset and score/foul confirmation, clamped
                // to 2..30; for example, 1 becomes 2 and 50 becomes 30.
                timing.ResetConfirmFrames = Math.Clamp(confirmFrames, 2, 30);
                timing.ScoreAndFoulConfirmFrames = timing.ResetConfirmFrames;
            }
            if (int.TryParse(TxtRefereeHoldMs.Text, out int holdMs))
                timing.SteadyRefereeCorrectionMs = Math.Clamp(holdMs, 250, 5000);
        }

        /// <summary>
        /// Reads back a list shown as "24, 14": commas or spaces separate the numbers, tokens that
        /// are not integers are skipped, and a blank box gives an empty list.
        /// </summary>
        private static List<int> ParseIntList(string? text)
        {
            var list = new List<int>();
            foreach (var token in (text ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(token, out int v)) list.Add(v);
            }
            return list;
        }

        // ---------------------------------------------------------
        // EVENTOS E IMPLEMENTACIÓN - VMIX
        // ---------------------------------------------------------
        private ComboBox[] GetVmixFieldCombos()
        {
            // The order here is the order the field lists are refreshed in; each combo maps one of
            // the vMix map keys written in SyncVmixMapFromControls.
            return new[]
            {
                VmixKeyClock, VmixKeyShot, VmixKeyHome, VmixKeyAway, VmixKeyHomeF, VmixKeyAwayF,
                VmixKeyPeriod, VmixKeyHomeTo, VmixKeyAwayTo, VmixKeyHomeB, VmixKeyAwayB, VmixKeyHomeArr, VmixKeyAwayArr
            };
        }

        /// <summary>
        /// Queries vMix over HTTP for open GT Titles, fills the title combo, and reselects the
        /// title saved in the profile when one matches.
        /// </summary>
        private async void BtnDiscoverVmixTitles_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the duration of the await so repeated clicks cannot start overlapping
            // queries; the finally block re-enables it on every exit path, including the early
            // returns.
            BtnDiscoverVmixTitles.IsEnabled = false;
            string host = string.IsNullOrWhiteSpace(TxtVmixHost.Text) ? "127.0.0.1" : TxtVmixHost.Text.Trim();
            // A non-numeric port falls back to 8088, and a numeric one is clamped, so 70000
            // becomes 65535.
            int httpPort = int.TryParse(TxtVmixHttpPort.Text, out int hp) ? Math.Clamp(hp, 1, 65535) : 8088;

            // Store the connection settings in the profile.
            _coordinator.Profile.Output.VmixTcpHost = host;
            _coordinator.Profile.Output.VmixHttpPort = httpPort;

            TxtVmixConnStatus.Text = $"Consultando GT Titles en http://{host}:{httpPort}/api ...";
            TxtVmixConnStatus.Foreground = new SolidColorBrush(Color.FromRgb(0, 210, 255));

            try
            {
                var (titles, error) = await VmixApiDiscovery.DiscoverTitlesAsync(host, httpPort);
                // A non-empty error string means the query failed; it is shown in both status
                // lines and the combo keeps its previous list.
                if (!string.IsNullOrEmpty(error))
                {
                    TxtVmixConnStatus.Text = error;
                    TxtVmixConnStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 123, 114));
                    TxtStatusMsg.Text = error;
                    return;
                }

                _discoveredVmixTitles = titles;
                // The flag stops CmbVmixTitles_SelectionChanged from running while the items are
                // being replaced.
                _suppressUiEvents = true;
                CmbVmixTitles.ItemsSource = _discoveredVmixTitles;
                _suppressUiEvents = false;

                if (titles.Count == 0)
                {
                    TxtVmixConnStatus.Text = $"Conectado a vMix ({host}:{httpPort}), pero no hay ningún GT Title / XAML abierto.";
                    TxtVmixConnStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                    TxtVmixDiscoveredVars.Text = "Añade un GT Title en vMix y vuelve a pulsar 'Buscar GT'.";
                    return;
                }

                string savedInput = _coordinator.Profile.Output.VmixTitleInput;
                // The saved input is matched case-insensitively against title, short title or key,
                // because CmbVmixTitles_SelectionChanged may have stored any of these.
                int idx = titles.FindIndex(t =>
                    string.Equals(t.Title, savedInput, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t.ShortTitle, savedInput, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t.Key, savedInput, StringComparison.OrdinalIgnoreCase));
                // The flag is already cleared here, so this selection runs
                // CmbVmixTitles_SelectionChanged, which loads the fields and auto-maps them; with
                // no match, the first title is chosen.
                CmbVmixTitles.SelectedIndex = idx >= 0 ? idx : 0;

                TxtStatusMsg.Text = $"{titles.Count} GT Title(s) detectado(s) en vMix ({host}:{httpPort}).";
            }
            finally
            {
                BtnDiscoverVmixTitles.IsEnabled = true;
            }
        }

        /// <summary>
        /// Loads the chosen title's field names into every mapping combo, lists its variables with
        /// their current values, and auto-maps the fields.
        /// </summary>
        private void CmbVmixTitles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressUiEvents) return;
            if (CmbVmixTitles.SelectedItem is not VmixTitleInputInfo title) return;

            _selectedVmixTitle = title;
            // Prefer the input key as VmixTitleInput, falling back to the short title or title.
            string titleName = !string.IsNullOrWhiteSpace(title.ShortTitle) ? title.ShortTitle : title.Title;
            _coordinator.Profile.Output.VmixTitleInput = !string.IsNullOrWhiteSpace(title.Key) ? title.Key : titleName;

            // The leading empty entry lets the user pick "no field" for any value.
            var fieldNames = new List<string> { "" };
            foreach (var f in title.Fields) fieldNames.Add(f.Name);

            // While the lists are swapped, the per-field combos' selection handlers return early,
            // so no partial mapping is written to the profile.
            _suppressUiEvents = true;
            foreach (var combo in GetVmixFieldCombos())
            {
                string keep = combo.Text; // preserve user input even when list changes
                combo.ItemsSource = fieldNames;
                combo.Text = keep;
            }
            string customKeep = CmbCustomVmixTarget.Text;
            CmbCustomVmixTarget.ItemsSource = fieldNames;
            CmbCustomVmixTarget.Text = customKeep;
            _suppressUiEvents = false;

            TxtVmixVarsHeader.Text = $"VARIABLES DE '{titleName}' ({title.TextFieldCount} texto, {title.ImageFieldCount} imagen)";
            if (title.Fields.Count == 0)
            {
                TxtVmixDiscoveredVars.Text = "(Este título no expone campos de texto ni imagen en la API de vMix)";
            }
            else
            {
                var lines = title.Fields.Select(f =>
                    string.IsNullOrEmpty(f.CurrentValue)
                        ? $"[{f.Kind}] {f.Name}"
                        : $"[{f.Kind}] {f.Name}  =  \"{f.CurrentValue}\"");
                // Each field appears as "[Kind] Name" and gains "= \"value\"" only when vMix
                // reports a current value.
                TxtVmixDiscoveredVars.Text = string.Join("\r\n", lines);
            }

            // Auto-map straight away; manual overrides via the per-field combos still work after.
            ApplyVmixAutoMap(title);

            TxtVmixConnStatus.Text = $"GT Title #{title.Number} '{titleName}' cargado ({title.Fields.Count} variables).";
            TxtVmixConnStatus.Foreground = new SolidColorBrush(Color.FromRgb(126, 231, 135));
        }

        private void BtnVmixAutoMap_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedVmixTitle == null)
            {
                TxtVmixConnStatus.Text = "Pulsa primero 'Buscar GT' y selecciona un GT Title.";
                TxtVmixConnStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                return;
            }
            ApplyVmixAutoMap(_selectedVmixTitle);
        }

        /// <summary>
        /// Fills the thirteen mapping combos from the auto-mapper's result; keys it did not return
        /// become empty, which overwrites any earlier manual choice for those fields.
        /// </summary>
        private void ApplyVmixAutoMap(VmixTitleInputInfo title)
        {
            var auto = VmixApiDiscovery.AutoMapFields(title);
            // The flag suppresses the change handlers for each assignment; a single
            // SyncVmixMapFromControls afterwards writes the whole map and sends once.
            _suppressUiEvents = true;
            VmixKeyClock.Text = auto.GetValueOrDefault("clock", "");
            VmixKeyShot.Text = auto.GetValueOrDefault("shotclock", "");
            VmixKeyHome.Text = auto.GetValueOrDefault("home_score", "");
            VmixKeyAway.Text = auto.GetValueOrDefault("away_score", "");
            VmixKeyHomeF.Text = auto.GetValueOrDefault("home_fouls", "");
            VmixKeyAwayF.Text = auto.GetValueOrDefault("away_fouls", "");
            VmixKeyPeriod.Text = auto.GetValueOrDefault("period", "");
            VmixKeyHomeTo.Text = auto.GetValueOrDefault("home_timeouts", "");
            VmixKeyAwayTo.Text = auto.GetValueOrDefault("away_timeouts", "");
            VmixKeyHomeB.Text = auto.GetValueOrDefault("home_bonus", "");
            VmixKeyAwayB.Text = auto.GetValueOrDefault("away_bonus", "");
            VmixKeyHomeArr.Text = auto.GetValueOrDefault("home_arrow", "");
            VmixKeyAwayArr.Text = auto.GetValueOrDefault("away_arrow", "");
            _suppressUiEvents = false;
            SyncVmixMapFromControls();
            TxtStatusMsg.Text = $"Auto-mapeadas {auto.Count} variable(s) de '{title.ShortTitle}'. Puedes ajustar cualquier campo en su desplegable.";
        }

        /// <summary>
        /// Commits vMix connection settings and the chosen title, then requests a full resync and
        /// an immediate send.
        /// </summary>
        private void VmixConfig_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressUiEvents) return;
            var o = _coordinator.Profile.Output;
            o.EnableVmixTcpTitle = ChkEnableVmixTcp.IsChecked == true;
            o.VmixTcpHost = string.IsNullOrWhiteSpace(TxtVmixHost.Text) ? "127.0.0.1" : TxtVmixHost.Text.Trim();
            // Ports that fail to parse keep their old values; parsed ports are clamped to
            // 1..65535.
            if (int.TryParse(TxtVmixPort.Text, out int tcp)) o.VmixTcpPort = Math.Clamp(tcp, 1, 65535);
            if (int.TryParse(TxtVmixHttpPort.Text, out int http)) o.VmixHttpPort = Math.Clamp(http, 1, 65535);

            // A listed title takes priority over typed text; if neither exists, the stored title
            // input is left unchanged.
            if (CmbVmixTitles.SelectedItem is VmixTitleInputInfo selected)
            {
                // Use the key when available, otherwise the short title or the title.
                o.VmixTitleInput = !string.IsNullOrWhiteSpace(selected.Key) ? selected.Key : !string.IsNullOrWhiteSpace(selected.ShortTitle) ? selected.ShortTitle : selected.Title;
            }
            else if (!string.IsNullOrWhiteSpace(CmbVmixTitles.Text))
            {
                o.VmixTitleInput = CmbVmixTitles.Text.Trim();
            }
            o.VmixToggleIndicatorVisibility = ChkVmixIndicatorVis.IsChecked == true;
            // The full-sync request comes before the forced send so that the send it triggers
            // pushes all mapped fields.
            _coordinator.OutputDispatcher.ForceVmixFullSync();
            _coordinator.ForceSendOutputsNow();
        }

        /// <summary>
        /// When a field is picked from a mapping combo's list, it is copied into Text, because
        /// SyncVmixMapFromControls reads Text and would otherwise miss the new choice during this
        /// event.
        /// </summary>
        private void VmixMapCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressUiEvents) return;
            if (sender is ComboBox combo && combo.SelectedItem is string chosen)
            {
                _suppressUiEvents = true;
                combo.Text = chosen;
                _suppressUiEvents = false;
                SyncVmixMapFromControls();
            }
        }

        private void VmixMap_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressUiEvents) return;
            SyncVmixMapFromControls();
        }

        /// <summary>
        /// Writes all thirteen mapping combos into the profile's vMix map under fixed keys; empty
        /// boxes are stored as empty strings. This method does not check the suppress flag itself,
        /// so callers must.
        /// </summary>
        private void SyncVmixMapFromControls()
        {
            var o = _coordinator.Profile.Output;
            // A profile without a map first gets the default map, so the assignments below never
            // hit null.
            var map = o.VmixTitleMap ?? (o.VmixTitleMap = OutputConfig.CreateDefaultVmixTitleMap());
            map["clock"] = VmixKeyClock.Text.Trim();
            map["shotclock"] = VmixKeyShot.Text.Trim();
            map["home_score"] = VmixKeyHome.Text.Trim();
            map["away_score"] = VmixKeyAway.Text.Trim();
            map["home_fouls"] = VmixKeyHomeF.Text.Trim();
            map["away_fouls"] = VmixKeyAwayF.Text.Trim();
            map["period"] = VmixKeyPeriod.Text.Trim();
            map["home_timeouts"] = VmixKeyHomeTo.Text.Trim();
            map["away_timeouts"] = VmixKeyAwayTo.Text.Trim();
            map["home_bonus"] = VmixKeyHomeB.Text.Trim();
            map["away_bonus"] = VmixKeyAwayB.Text.Trim();
            map["home_arrow"] = VmixKeyHomeArr.Text.Trim();
            map["away_arrow"] = VmixKeyAwayArr.Text.Trim();
            _coordinator.OutputDispatcher.ForceVmixFullSync();
            _coordinator.ForceSendOutputsNow();
        }

        /// <summary>
        /// Commits the connection settings and then the map, each requesting a full vMix sync and a
        /// send, and reports the target title and TCP endpoint.
        /// </summary>
        private void BtnVmixForceSync_Click(object sender, RoutedEventArgs e)
        {
            VmixConfig_Changed(sender, e);
            SyncVmixMapFromControls();
            TxtStatusMsg.Text = $"Sincronización completa enviada al GT Title '{_coordinator.Profile.Output.VmixTitleInput}' en vMix {_coordinator.Profile.Output.VmixTcpHost}:{_coordinator.Profile.Output.VmixTcpPort}.";
        }

        /// <summary>
        /// Commits UDP, XML file, HTTP XML and HTTP JSON output settings from the controls and
        /// sends immediately.
        /// </summary>
        private void OutputConfig_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressUiEvents) return;
            var o = _coordinator.Profile.Output;
            o.EnableUdpKeyValue = ChkEnableUdp.IsChecked == true;
            o.UdpHost = string.IsNullOrWhiteSpace(TxtUdpHost.Text) ? "127.0.0.1" : TxtUdpHost.Text.Trim();
            // The UDP port is clamped to 1..65535, but the HTTP XML port below is clamped to
            // 1024..65535, so 80 there becomes 1024.
            if (int.TryParse(TxtUdpPort.Text, out int udp)) o.UdpPort = Math.Clamp(udp, 1, 65535);
            o.EnableXmlFile = ChkEnableXml.IsChecked == true;
            // The path is stored as typed, trimmed, and may be empty.
            o.XmlFilePath = TxtXmlPath.Text.Trim();
            o.EnableHttpXmlEndpoint = ChkEnableHttpXml.IsChecked == true;
            if (int.TryParse(TxtHttpXmlPort.Text, out int hx)) o.HttpXmlPort = Math.Clamp(hx, 1024, 65535);
            o.EnableCharacterWorksHttpJson = ChkEnableCwHttp.IsChecked == true;
            o.CharacterWorksHttpEndpoint = TxtCwHttpUrl.Text.Trim();
            _coordinator.ForceSendOutputsNow();
        }

        /// <summary>
        /// Writes the key-value output names under fixed keys; unlike the vMix map, this map has
        /// "possession" and no arrow keys.
        /// </summary>
        private void KeyMap_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressUiEvents) return;
            var map = _coordinator.Profile.Output.KeyMap;
            map["clock"] = KeyClock.Text.Trim();
            map["shotclock"] = KeyShot.Text.Trim();
            map["home_score"] = KeyHome.Text.Trim();
            map["away_score"] = KeyAway.Text.Trim();
            map["home_fouls"] = KeyHomeF.Text.Trim();
            map["away_fouls"] = KeyAwayF.Text.Trim();
            map["period"] = KeyPeriod.Text.Trim();
            map["possession"] = KeyPoss.Text.Trim();
            map["home_timeouts"] = KeyHomeTo.Text.Trim();
            map["away_timeouts"] = KeyAwayTo.Text.Trim();
            map["home_bonus"] = KeyHomeB.Text.Trim();
            map["away_bonus"] = KeyAwayB.Text.Trim();
            _coordinator.ForceSendOutputsNow();
        }

        private void BtnForceSend_Click(object sender, RoutedEventArgs e)
        {
            // Commits the output settings first so the forced send uses what is on screen.
            OutputConfig_Changed(sender, e);
            _coordinator.ForceSendOutputsNow();
            TxtStatusMsg.Text = $"Paquete Key-Value enviado a UDP {_coordinator.Profile.Output.UdpHost}:{_coordinator.Profile.Output.UdpPort} y XML.";
        }

        private void BtnBrowseXml_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the current path; if it is cancelled, neither the text box nor
            // the profile changes.
            var d = new SaveFileDialog { Filter = "Archivo XML (*.xml)|*.xml", FileName = TxtXmlPath.Text };
            if (d.ShowDialog() == true)
            {
                TxtXmlPath.Text = d.FileName;
                OutputConfig_Changed(sender, e);
            }
        }

        /// <summary>
        /// Pushes every control into the profile by calling each config handler, so edits whose
        /// handlers never fired are still captured. If _suppressUiEvents is set, those handlers
        /// return without writing anything.
        /// </summary>
        private void FlushAllControlsToProfile()
        {
            var p = _coordinator.Profile;
            // The selected index is cast straight to the video source kind, clamped to 0..4.
            if (CmbVideoSource.SelectedIndex >= 0) p.VideoSource = (VideoSourceKind)Math.Clamp(CmbVideoSource.SelectedIndex, 0, 4);
            if (!string.IsNullOrWhiteSpace(CmbDevices.Text)) p.SelectedDeviceName = CmbDevices.Text.Trim();
            // FPS index 1 means 50; any other index, including none, means 60.
            p.PreferredFps = CmbFps.SelectedIndex == 1 ? 50 : 60;
            if (CmbBmConnector.SelectedIndex >= 0) p.BlackmagicConnector = (BlackmagicInputConnector)CmbBmConnector.SelectedIndex;
            // Width is clamped to 160..1280 and height to 80..720; for example, 2000 wide becomes
            // 1280.
            if (int.TryParse(TxtResizeW.Text, out int w)) p.RectifiedWidth = Math.Clamp(w, 160, 1280);
            if (int.TryParse(TxtResizeH.Text, out int h)) p.RectifiedHeight = Math.Clamp(h, 80, 720);
            TimingConfig_Changed(this, new RoutedEventArgs());
            VmixConfig_Changed(this, new RoutedEventArgs());
            SyncVmixMapFromControls();
            OutputConfig_Changed(this, new RoutedEventArgs());
            KeyMap_Changed(this, new RoutedEventArgs());
            // The custom vMix target applies only when the selected field index is in range and
            // that field is custom.
            if (_selectedFieldIndex >= 0 && _selectedFieldIndex < p.Fields.Count && p.Fields[_selectedFieldIndex].IsCustom)
                ApplyCustomVmixTarget(CmbCustomVmixTarget.Text ?? string.Empty);
        }

        private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            // The profile is flushed before the dialog opens, so the in-memory profile is updated
            // even if saving is cancelled.
            FlushAllControlsToProfile();
            var d = new SaveFileDialog { Filter = "Perfil Live ScoreBoard OCR (*.json)|*.json", FileName = "perfil_marcador.json" };
            if (d.ShowDialog() == true)
            {
                _coordinator.Profile.SaveToFile(d.FileName);
                TxtStatusMsg.Text = AppLocalizer.T(
                    $"Configuración completa guardada en {Path.GetFileName(d.FileName)} ({_coordinator.Profile.Fields.Count} campos, {_coordinator.Profile.LearnedGlyphs.Count} caracteres).",
                    $"Full configuration saved to {Path.GetFileName(d.FileName)} ({_coordinator.Profile.Fields.Count} fields, {_coordinator.Profile.LearnedGlyphs.Count} glyphs).");
            }
        }

        /// <summary>
        /// Loads a profile file, hands it to the coordinator with its own fields, restarting the
        /// source, and then rebuilds every view from it.
        /// </summary>
        private void BtnLoadProfile_Click(object sender, RoutedEventArgs e)
        {
            var d = new OpenFileDialog { Filter = "Perfil Live ScoreBoard OCR (*.json)|*.json" };
            if (d.ShowDialog() == true)
            {
                var loaded = ScoreboardProfile.LoadFromFile(d.FileName);
                _coordinator.LoadProfile(loaded, restartSource: true);
                // The field index is reset before the list and editor refresh so the editor does
                // not use an index from the previous profile.
                _selectedFieldIndex = 0;
                SyncProfileToControls();
                RefreshFieldsList(null);
                LstFields.SelectedIndex = 0;
                LoadSelectedFieldToEditor();
                RefreshLearnedCatalogUi();
                RedrawPerspectiveOverlay();
                RedrawRoiOverlays();
                TxtStatusMsg.Text = AppLocalizer.T(
                    $"Perfil cargado: {Path.GetFileName(d.FileName)} ({loaded.Fields.Count} campos, {loaded.LearnedGlyphs.Count} caracteres).",
                    $"Profile loaded: {Path.GetFileName(d.FileName)} ({loaded.Fields.Count} fields, {loaded.LearnedGlyphs.Count} glyphs).");
            }
        }

        /// <summary>
        /// Each simulator button drives the simulator when it is the active capture source, so the
        /// change flows through recognition; otherwise it edits the logic engine state directly
        /// through ApplyManualOverride.
        /// </summary>
        private void BtnSimToggleClock_Click(object sender, RoutedEventArgs e)
        {
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.ToggleClockRunning();
            else
                _coordinator.LogicEngine.ApplyManualOverride(s => s.IsClockRunning = !s.IsClockRunning);
        }

        private void BtnSimReset24_Click(object sender, RoutedEventArgs e)
        {
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.ResetShotClock(24);
            else _coordinator.LogicEngine.ApplyManualOverride(s => { s.ShotClock = 24; s.ShotClockTenths = 0; });
        }

        private void BtnSimReset14_Click(object sender, RoutedEventArgs e)
        {
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.ResetShotClock(14);
            else _coordinator.LogicEngine.ApplyManualOverride(s => { s.ShotClock = 14; s.ShotClockTenths = 0; });
        }

        private void BtnSimResetQuarter_Click(object sender, RoutedEventArgs e)
        {
            // On the simulator, the next period wraps after four, so period 4 gives 1 and period 2
            // gives 3; the manual path resets the clock to 10:00.0 and the shot clock to 24 but
            // leaves the period unchanged.
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.ResetPeriod(10, _coordinator.LogicEngine.CurrentState.Period % 4 + 1);
            else _coordinator.LogicEngine.ApplyManualOverride(s => { s.Minutes = 10; s.Seconds = 0; s.Tenths = 0; s.ShotClock = 24; });
        }

        private void BtnSimHome2_Click(object sender, RoutedEventArgs e)
        {
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.AddScore(true, 2);
            else _coordinator.LogicEngine.ApplyManualOverride(s => s.HomeScore += 2);
        }

        private void BtnSimAway3_Click(object sender, RoutedEventArgs e)
        {
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.AddScore(false, 3);
            else _coordinator.LogicEngine.ApplyManualOverride(s => s.AwayScore += 3);
        }

        private void BtnSimFoulHome_Click(object sender, RoutedEventArgs e)
        {
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.AddFoul(true);
            else _coordinator.LogicEngine.ApplyManualOverride(s => s.HomeFouls++);
        }

        private void BtnSimFoulAway_Click(object sender, RoutedEventArgs e)
        {
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.AddFoul(false);
            else _coordinator.LogicEngine.ApplyManualOverride(s => s.AwayFouls++);
        }

        private void BtnSimTimeoutHome_Click(object sender, RoutedEventArgs e)
        {
            // The manual path cycles timeouts through 0..3, so 3 becomes 0.
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.CycleTimeouts(true);
            else _coordinator.LogicEngine.ApplyManualOverride(s => s.HomeTimeouts = (s.HomeTimeouts + 1) % 4);
        }

        private void BtnSimArrow_Click(object sender, RoutedEventArgs e)
        {
            // Any possession value other than Home becomes Home.
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim) sim.TogglePossessionArrow();
            else _coordinator.LogicEngine.ApplyManualOverride(s => s.Possession = s.Possession == PossessionDirection.Home ? PossessionDirection.Away : PossessionDirection.Home);
        }

        /// <summary>
        /// Does nothing unless the simulator is the active source.
        /// </summary>
        private void BtnSimInjectGlitch_Click(object sender, RoutedEventArgs e)
        {
            if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim)
            {
                sim.InjectCameraGlitch();
                TxtStatusMsg.Text = "Inyectado salto falso de segundos durante 2 frames — comprueba el contador 'Saltos Bloq'.";
            }
        }
    }
}
