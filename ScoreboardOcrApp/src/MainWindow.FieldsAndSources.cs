/*
 * Handlers that let the operator edit the profile held by _coordinator: adding and removing custom
 * parameters with their vMix title mapping, tuning per-field recognition settings, choosing and
 * starting a video source, and resetting the perspective quad or the rectified size.
 * _selectedFieldIndex is the shared index into Profile.Fields. _suppressUiEvents is raised while
 * code writes to controls, so the matching change handlers return early instead of writing back
 * into the profile. Every change to VmixTitleMap is followed by ForceVmixFullSync. Source
 * discovery runs in Task.Run, and the results are applied after the await, on the window's UI
 * context.
 */
using System.Windows;
using ScoreboardOcr.App.Localization;
using ScoreboardOcr.Core.Capture;
using ScoreboardOcr.Core.Engine;
using ScoreboardOcr.Core.Models;
using ScoreboardOcr.Core.Outputs;

namespace ScoreboardOcr.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The dialog gets the keys of the existing custom fields and the field names of the selected
    /// vMix title; that second argument is null when no title is selected. Cancelling, or a true
    /// result with no CreatedField, leaves the profile untouched.
    /// </summary>
    private void BtnAddCustomParam_Click(object sender, RoutedEventArgs e)
    {
        var existingKeys = _coordinator.Profile.Fields.Where(f => f.IsCustom).Select(f => f.CustomKey);
        var vmixFields = _selectedVmixTitle?.Fields.Select(v => v.Name);
        var dialog = new AddParameterWindow(existingKeys, vmixFields) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.CreatedField is null)
        {
            return;
        }

        var newField = dialog.CreatedField;
        _coordinator.Profile.Fields.Add(newField);
        // A blank target adds no map entry. Otherwise the key is "custom:" plus CustomKey, the
        // same format used by the remove handler and ApplyCustomVmixTarget, so all three must stay
        // in step.
        if (!string.IsNullOrWhiteSpace(newField.VmixTargetName))
        {
            _coordinator.Profile.Output.VmixTitleMap["custom:" + newField.CustomKey] =
                newField.VmixTargetName;
            _coordinator.OutputDispatcher.ForceVmixFullSync();
        }

        // The new field was appended, so it is the last index; selecting it and loading it into
        // the editor prepares it for drawing its ROI.
        _selectedFieldIndex = _coordinator.Profile.Fields.Count - 1;
        RefreshFieldsList(null);
        LstFields.SelectedIndex = _selectedFieldIndex;
        LoadSelectedFieldToEditor();
        RedrawRoiOverlays();
        TxtStatusMsg.Text = AppLocalizer.T(
            $"Parámetro '{newField.DisplayName}' ({newField.CustomKey}) añadido. Arrastra sobre el marcador para dibujar su ROI.",
            $"Parameter '{newField.DisplayName}' ({newField.CustomKey}) added. Drag on the rectified scoreboard to draw its ROI.");
    }

    private void BtnRemoveCustomParam_Click(object sender, RoutedEventArgs e)
    {
        // An out-of-range selection, including the -1 of no selection, does nothing.
        if (_selectedFieldIndex < 0 || _selectedFieldIndex >= _coordinator.Profile.Fields.Count)
        {
            return;
        }

        var field = _coordinator.Profile.Fields[_selectedFieldIndex];
        // Only custom fields can be removed; a selected built-in field is ignored.
        if (!field.IsCustom)
        {
            return;
        }

        // The name is kept before RemoveAt so the status message can still show it.
        var removedName = field.DisplayName;
        // The vMix mapping is dropped together with the field, so no entry is left under this
        // field's key.
        _coordinator.Profile.Output.VmixTitleMap.Remove(
            "custom:" + field.CustomKey);
        _coordinator.Profile.Fields.RemoveAt(_selectedFieldIndex);
        // Selection moves to the previous row. Removing index 3 selects 2, and removing index 0
        // stays at 0; when the list becomes empty the bound is Math.Max(0, -1) = 0, so the index
        // is still 0.
        _selectedFieldIndex = Math.Clamp(_selectedFieldIndex - 1, 0, Math.Max(0, _coordinator.Profile.Fields.Count - 1));
        RefreshFieldsList(null);
        LstFields.SelectedIndex = _selectedFieldIndex;
        LoadSelectedFieldToEditor();
        RedrawRoiOverlays();
        TxtStatusMsg.Text = AppLocalizer.T(
            "Parámetro personalizado '" + removedName + "' eliminado.",
            "Custom parameter '" + removedName + "' removed.");
    }

    private void CmbCustomKind_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The guard skips combo changes made by code and any change while no valid field is
        // selected.
        if (_suppressUiEvents || _selectedFieldIndex < 0 || _selectedFieldIndex >= _coordinator.Profile.Fields.Count)
        {
            return;
        }

        var field = _coordinator.Profile.Fields[_selectedFieldIndex];
        if (!field.IsCustom || CmbCustomKind.SelectedIndex < 0)
        {
            return;
        }

        // The combo index is cast straight to CustomParameterKind, so the item order in the combo
        // must match the enum order.
        field.CustomKind = (CustomParameterKind)CmbCustomKind.SelectedIndex;
        // The kind decides the recognition mode: Indicator uses the lit-indicator mode, DotCounter
        // the dot-count mode, and every other kind (clocks included) uses Auto.
        field.Mode = field.CustomKind switch
        {
            CustomParameterKind.Indicator => OcrRecognitionMode.IndicatorLit,
            CustomParameterKind.DotCounter => OcrRecognitionMode.IndicatorDots,
            _ => OcrRecognitionMode.AutoHybrid
        };
        // Only the Number kind resets MaxDigits, to 4; other kinds keep their current digit count.
        if (field.CustomKind == CustomParameterKind.Number)
        {
            field.MaxDigits = 4;
        }

        // The editor combos are synced under suppression so FieldSetting_Changed does not fire and
        // re-read them. MaxDigits 1..4 maps to index 0..3, for example 4 gives 3, and the clamp
        // turns any larger value into index 3.
        _suppressUiEvents = true;
        CmbFieldMode.SelectedIndex = (int)field.Mode;
        CmbMaxDigits.SelectedIndex = Math.Clamp(field.MaxDigits - 1, 0, 3);
        _suppressUiEvents = false;
    }

    private void CmbCustomVmixTarget_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Reacts only when a string item is picked from the list; typed text is handled on
        // LostFocus.
        if (_suppressUiEvents || CmbCustomVmixTarget.SelectedItem is not string target)
        {
            return;
        }

        ApplyCustomVmixTarget(target);
    }

    private void CmbCustomVmixTarget_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppressUiEvents)
        {
            return;
        }

        // Covers a name typed by hand that is not in the list; null text is treated as empty,
        // which clears the mapping.
        ApplyCustomVmixTarget(CmbCustomVmixTarget.Text ?? string.Empty);
    }

    /// <summary>
    /// Stores the trimmed name on the field. A blank name removes the "custom:" map entry and any
    /// other name sets it. A full vMix sync is forced in both cases.
    /// </summary>
    private void ApplyCustomVmixTarget(string target)
    {
        if (_selectedFieldIndex < 0 || _selectedFieldIndex >= _coordinator.Profile.Fields.Count)
        {
            return;
        }

        var field = _coordinator.Profile.Fields[_selectedFieldIndex];
        if (!field.IsCustom)
        {
            return;
        }

        var cleaned = target.Trim();
        field.VmixTargetName = cleaned;
        if (string.IsNullOrEmpty(cleaned))
        {
            _coordinator.Profile.Output.VmixTitleMap.Remove(
                "custom:" + field.CustomKey);
        }
        else
        {
            _coordinator.Profile.Output.VmixTitleMap["custom:" + field.CustomKey] =
                cleaned;
        }

        _coordinator.OutputDispatcher.ForceVmixFullSync();
    }

    // ----------------------------------------------------------- field editor
    private void FieldSetting_Changed(object sender, RoutedEventArgs e)
    {
        // Copies every editor control back into the selected field at once. A combo with no
        // selection (-1) leaves that setting unchanged. Mode and channel are enum casts that
        // depend on item order, MaxDigits is index + 1, and the dilate radius equals the index.
        if (_suppressUiEvents || _selectedFieldIndex < 0)
        {
            return;
        }

        var field = _coordinator.Profile.Fields[_selectedFieldIndex];
        field.Enabled = ChkFieldEnabled.IsChecked == true;
        if (CmbFieldMode.SelectedIndex >= 0) field.Mode = (OcrRecognitionMode)CmbFieldMode.SelectedIndex;
        if (CmbFieldChannel.SelectedIndex >= 0) field.Channel = (ColorChannelFilter)CmbFieldChannel.SelectedIndex;
        if (CmbMaxDigits.SelectedIndex >= 0) field.MaxDigits = CmbMaxDigits.SelectedIndex + 1;
        if (CmbDilate.SelectedIndex >= 0) field.DilateRadius = CmbDilate.SelectedIndex;
        field.AutoThreshold = ChkAutoThreshold.IsChecked == true;
        RedrawRoiOverlays();
    }

    private void SldThreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label is updated even under suppression, so it also follows values set by code; the
        // null check covers the window while it is still being built.
        if (TxtThresholdVal is not null)
        {
            TxtThresholdVal.Text = ((int)e.NewValue).ToString();
        }
        if (_suppressUiEvents || _selectedFieldIndex < 0)
        {
            return;
        }
        // The value is truncated and then clamped to 1..254 before the byte cast, so 0 becomes 1,
        // 255 becomes 254 and 127.8 becomes 127.
        _coordinator.Profile.Fields[_selectedFieldIndex].ManualThreshold = (byte)Math.Clamp((int)e.NewValue, 1, 254);
    }

    private void SldSlant_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtSlantVal is not null)
        {
            // The slant label shows two decimals; the stored value below keeps full float
            // precision.
            TxtSlantVal.Text = e.NewValue.ToString("0.00");
        }
        if (_suppressUiEvents || _selectedFieldIndex < 0)
        {
            return;
        }
        _coordinator.Profile.Fields[_selectedFieldIndex].ItalicSlant = (float)e.NewValue;
    }

    private void BtnLearnGlyph_Click(object sender, RoutedEventArgs e)
    {
        // The index is clamped to 0..9, so with nothing selected (-1) the glyph is learned as 0.
        var digit = Math.Clamp(CmbLearnDigit.SelectedIndex, 0, 9);
        // A false result means the coordinator had nothing to learn from the inspected field. On
        // success the learning tab is shown, together with the new catalog count.
        if (_coordinator.LearnCurrentInspectedDigit(digit))
        {
            MainTabs.SelectedItem = TabLearning;
            TxtStatusMsg.Text = $"Glifo añadido al listado como '{digit}' ({_coordinator.Profile.LearnedGlyphs.Count} en catálogo).";
        }
        else
        {
            TxtStatusMsg.Text = "Selecciona primero un campo con un dígito visible en la máscara binarizada.";
        }
    }

    // --------------------------------------------------------- capture field
    private async void CmbVideoSource_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressUiEvents) return;
        // Nothing about the source changes until the license check passes.
        if (!EnsureLicenseOperationalOrPrompt())
        {
            return;
        }

        // The index is clamped to 0..4 and cast to VideoSourceKind, so the combo order must follow
        // the enum.
        var kind = (VideoSourceKind)Math.Clamp(CmbVideoSource.SelectedIndex, 0, 4);
        _coordinator.Profile.VideoSource = kind;
        // The connector picker is shown only for DeckLink.
        CmbBmConnector.Visibility = kind == VideoSourceKind.BlackmagicDeckLink ? Visibility.Visible : Visibility.Collapsed;

        // The simulated sources need no device: a preset quad is applied, the device name is
        // cleared and capture starts at once.
        if (kind == VideoSourceKind.SimulatorCleanGraphic)
        {
            ApplyFlatQuad();
            _coordinator.Profile.SelectedDeviceName = string.Empty;
            _coordinator.StartCapture();
            BtnStartStop.Content = AppLocalizer.T("Detener", "Stop");
            return;
        }

        if (kind == VideoSourceKind.SimulatorLedArena)
        {
            ApplyArenaQuad();
            _coordinator.Profile.SelectedDeviceName = string.Empty;
            _coordinator.StartCapture();
            BtnStartStop.Content = AppLocalizer.T("Detener", "Stop");
            return;
        }

        // For the device-based sources the current capture is stopped first; discovery then
        // selects a device and starts it.
        _coordinator.StopCapture();
        await DiscoverAndPopulateSourcesAsync(kind, autoStartFirst: true);
    }

    private void CmbDevices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressUiEvents || CmbDevices.SelectedItem is null)
        {
            return;
        }

        // Only device-based sources use this list; choosing an entry stores its name and calls
        // StartCapture.
        if (_coordinator.Profile.VideoSource is VideoSourceKind.BlackmagicDeckLink or VideoSourceKind.NdiNetwork or VideoSourceKind.OmtNetwork)
        {
            _coordinator.Profile.SelectedDeviceName = CmbDevices.SelectedItem.ToString() ?? string.Empty;
            _coordinator.StartCapture();
            BtnStartStop.Content = AppLocalizer.T("Detener", "Stop");
        }
    }

    private void CmbBmConnector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressUiEvents || CmbBmConnector.SelectedIndex < 0) return;
        // The connector is always saved, but capture is started again only when DeckLink is the
        // active source.
        _coordinator.Profile.BlackmagicConnector = (BlackmagicInputConnector)CmbBmConnector.SelectedIndex;
        if (_coordinator.Profile.VideoSource == VideoSourceKind.BlackmagicDeckLink)
        {
            _coordinator.StartCapture();
            BtnStartStop.Content = AppLocalizer.T("Detener", "Stop");
        }
    }

    private void CmbFps_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressUiEvents) return;
        // Index 1 means 50 fps; any other index, including -1, means 60.
        _coordinator.Profile.PreferredFps = CmbFps.SelectedIndex == 1 ? 50 : 60;
        // A running simulator changes its rate in place; any other active source goes through
        // StartCapture again, and with capture stopped the rate waits for the next start.
        if (_coordinator.ActiveCaptureSource is SimulatorCaptureSource sim)
        {
            sim.SetTargetFps(_coordinator.Profile.PreferredFps);
        }
        else if (_coordinator.ActiveCaptureSource is not null)
        {
            _coordinator.StartCapture();
        }
    }

    private async void BtnRefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        var kind = _coordinator.Profile.VideoSource;
        // For a device-based source only that kind is rescanned, and capture is not started.
        if (kind is VideoSourceKind.BlackmagicDeckLink or VideoSourceKind.NdiNetwork or VideoSourceKind.OmtNetwork)
        {
            await DiscoverAndPopulateSourcesAsync(kind, autoStartFirst: false);
            return;
        }

        BtnRefreshDevices.IsEnabled = false;
        TxtStatusMsg.Text = AppLocalizer.T("Buscando tarjetas Blackmagic, fuentes NDI y fuentes OMT...",
            "Scanning Blackmagic cards, NDI sources and OMT sources...");
        try
        {
            // The three enumerations run one after another in a single Task.Run, so the window
            // stays responsive during the scan.
            var (deckLinkList, bmError, ndiList, ndiStatus, omtList, omtStatus) = await Task.Run(() =>
            {
                var dl = DeckLinkCaptureSource.EnumerateDevices(out var e1);
                var n = NdiCaptureSource.DiscoverSourcesDetailed(900, out var e2);
                var o = OmtCaptureSource.DiscoverSourcesDetailed(900, out var e3);
                return (dl, e1, n, e2, o, e3);
            });

            // The list mixes DeckLink display names, NDI names and OMT addresses, in that order.
            // Suppression keeps selecting index 0 from starting capture through
            // CmbDevices_SelectionChanged.
            _suppressUiEvents = true;
            CmbDevices.Items.Clear();
            foreach (var dev in deckLinkList)
            {
                CmbDevices.Items.Add(dev.DisplayName);
            }

            foreach (var src in ndiList)
            {
                CmbDevices.Items.Add(src.Name);
            }

            foreach (var omt in omtList)
            {
                CmbDevices.Items.Add(omt.Address);
            }

            if (CmbDevices.Items.Count > 0)
            {
                CmbDevices.SelectedIndex = 0;
            }
            _suppressUiEvents = false;

            // The text from each backend is appended only when it is non-empty.
            TxtStatusMsg.Text = AppLocalizer.T(
                $"Detectadas {deckLinkList.Count} Blackmagic, {ndiList.Count} NDI y {omtList.Count} OMT.",
                $"Found {deckLinkList.Count} Blackmagic, {ndiList.Count} NDI, and {omtList.Count} OMT.")
                + (!string.IsNullOrEmpty(bmError) ? " [BM: " + bmError + "]" : "")
                + (!string.IsNullOrEmpty(ndiStatus) ? " [NDI: " + ndiStatus + "]" : "")
                + (!string.IsNullOrEmpty(omtStatus) ? " [OMT: " + omtStatus + "]" : "");
        }
        finally
        {
            // The button is re-enabled even if a scan throws.
            BtnRefreshDevices.IsEnabled = true;
        }
    }

    /// <summary>
    /// Scans only the given kind. Every kind other than DeckLink and OMT takes the NDI branch.
    /// </summary>
    private async Task DiscoverAndPopulateSourcesAsync(VideoSourceKind kind, bool autoStartFirst)
    {
        BtnRefreshDevices.IsEnabled = false;
        TxtStatusMsg.Text = kind switch
        {
            VideoSourceKind.BlackmagicDeckLink => AppLocalizer.T(
                "Buscando tarjetas Blackmagic DeckLink...",
                "Scanning Blackmagic DeckLink cards..."),
            VideoSourceKind.OmtNetwork => AppLocalizer.T(
                "Buscando fuentes OMT (Open Media Transport) en la red...",
                "Scanning OMT (Open Media Transport) network sources..."),
            _ => AppLocalizer.T(
                "Buscando fuentes NDI 6 en la red...",
                "Scanning NDI 6 network sources...")
        };
        try
        {
            List<string> names;
            string status;
            if (kind == VideoSourceKind.BlackmagicDeckLink)
            {
                var (list, s) = await Task.Run(() =>
                {
                    var listLocal = DeckLinkCaptureSource
                        .EnumerateDevices(out var e).Select(d => d.DisplayName).ToList();
                    return (listLocal, e);
                });
                names = list;
                status = s;
            }
            else if (kind == VideoSourceKind.OmtNetwork)
            {
                var (list, s) = await Task.Run(() =>
                {
                    var listLocal = OmtCaptureSource
                        .DiscoverSourcesDetailed(1100, out var e).Select(src => src.Address).ToList();
                    return (listLocal, e);
                });
                names = list;
                status = s;
            }
            else
            {
                var (list, s) = await Task.Run(() =>
                {
                    var listLocal = NdiCaptureSource
                        .DiscoverSourcesDetailed(1200, out var e).Select(src => src.Name).ToList();
                    return (listLocal, e);
                });
                names = list;
                status = s;
            }

            // The source may have been changed during the await; stale results are discarded so
            // they do not overwrite the list of the newer choice.
            if (_coordinator.Profile.VideoSource != kind)
            {
                return;
            }

            _suppressUiEvents = true;
            CmbDevices.Items.Clear();
            foreach (var name in names)
            {
                CmbDevices.Items.Add(name);
            }

            // The saved device is kept if it is still listed, compared without case, so "cam 2"
            // matches "CAM 2"; otherwise the first entry is used and saved.
            if (names.Count > 0)
            {
                var existing = names.FindIndex(n => n.Equals(_coordinator.Profile.SelectedDeviceName, StringComparison.OrdinalIgnoreCase));
                var selectedIndex = existing >= 0 ? existing : 0;
                CmbDevices.SelectedIndex = selectedIndex;
                _coordinator.Profile.SelectedDeviceName = names[selectedIndex];
            }
            else
            {
                // With no sources found, both the combo text and the saved device name are
                // cleared.
                CmbDevices.Text = string.Empty;
                _coordinator.Profile.SelectedDeviceName = string.Empty;
            }
            _suppressUiEvents = false;

            // When the list is empty, capture is not started and the button is reset to Start;
            // backend status is added in parentheses when present.
            if (names.Count == 0)
            {
                var noSourcesMessage = kind switch
                {
                    VideoSourceKind.BlackmagicDeckLink => AppLocalizer.T(
                        "No se detectaron tarjetas Blackmagic de captura activas.",
                        "No active Blackmagic capture cards detected."),
                    VideoSourceKind.OmtNetwork => AppLocalizer.T(
                        "No se encontraron fuentes OMT activas en la red (puedes escribir omt://IP:puerto y pulsar Iniciar).",
                        "No active OMT sources found on LAN (you can also type omt://IP:port and click Start)."),
                    _ => AppLocalizer.T(
                        "No se encontraron fuentes NDI activas en la red (comprueba red/firewall o NDI Test Patterns).",
                        "No active NDI sources found on LAN (check network/firewall).")
                };
                TxtStatusMsg.Text = noSourcesMessage + (string.IsNullOrEmpty(status) ? "" : " (" + status + ")");
                BtnStartStop.Content = AppLocalizer.T("Iniciar", "Start");
                return;
            }

            TxtStatusMsg.Text = $"{names.Count} fuente(s) detectada(s). Conectando con '{_coordinator.Profile.SelectedDeviceName}'...";
            // Refresh calls pass false, so they update the list without starting capture.
            if (autoStartFirst)
            {
                _coordinator.StartCapture();
                BtnStartStop.Content = AppLocalizer.T("Detener", "Stop");
            }
        }
        finally
        {
            BtnRefreshDevices.IsEnabled = true;
        }
    }

    private void BtnStartStop_Click(object sender, RoutedEventArgs e)
    {
        var active = _coordinator.ActiveCaptureSource;
        // Acts as a toggle: a running source is stopped, and anything else is started after the
        // license check.
        if (active is not null && active.IsRunning)
        {
            _coordinator.StopCapture();
            BtnStartStop.Content = AppLocalizer.T("Iniciar", "Start");
        }
        else
        {
            if (!EnsureLicenseOperationalOrPrompt())
            {
                return;
            }

            // The device name comes from the combo's editable text, trimmed, so a typed address is
            // used as well as a listed one.
            _coordinator.Profile.SelectedDeviceName = CmbDevices.Text.Trim();
            _coordinator.StartCapture();
            BtnStartStop.Content = AppLocalizer.T("Detener", "Stop");
        }
    }

    // -------------------------------------------------------- quad buttons
    private void BtnResetArenaQuad_Click(object sender, RoutedEventArgs e)
    {
        ApplyArenaQuad();
    }

    private void BtnResetFlatQuad_Click(object sender, RoutedEventArgs e)
    {
        ApplyFlatQuad();
    }

    /// <summary>
    /// The arena preset is a slightly skewed quad, while the flat preset is an axis-aligned
    /// rectangle. Both give points as fractions between 0 and 1, in the order top-left, top-right,
    /// bottom-right, bottom-left.
    /// </summary>
    private void ApplyArenaQuad()
    {
        var profile = _coordinator.Profile;
        profile.QuadTopLeft = new NormalizedPoint(0.14, 0.16);
        profile.QuadTopRight = new NormalizedPoint(0.86, 0.19);
        profile.QuadBottomRight = new NormalizedPoint(0.88, 0.82);
        profile.QuadBottomLeft = new NormalizedPoint(0.12, 0.79);
        RedrawPerspectiveOverlay();
    }

    private void ApplyFlatQuad()
    {
        var profile = _coordinator.Profile;
        profile.QuadTopLeft = new NormalizedPoint(0.15, 0.15);
        profile.QuadTopRight = new NormalizedPoint(0.85, 0.15);
        profile.QuadBottomRight = new NormalizedPoint(0.85, 0.82);
        profile.QuadBottomLeft = new NormalizedPoint(0.15, 0.82);
        RedrawPerspectiveOverlay();
    }

    private void BtnApplyResize_Click(object sender, RoutedEventArgs e)
    {
        // Both boxes must parse or nothing changes. Width is clamped to 160..1280 and height to
        // 80..720, so 2000x50 becomes 1280x80, and the clamped values are written back to the
        // boxes.
        if (int.TryParse(TxtResizeW.Text, out var w) && int.TryParse(TxtResizeH.Text, out var h))
        {
            _coordinator.Profile.RectifiedWidth = Math.Clamp(w, 160, 1280);
            _coordinator.Profile.RectifiedHeight = Math.Clamp(h, 80, 720);
            TxtResizeW.Text = _coordinator.Profile.RectifiedWidth.ToString();
            TxtResizeH.Text = _coordinator.Profile.RectifiedHeight.ToString();
            TxtStatusMsg.Text = $"Resize previo al OCR actualizado a {_coordinator.Profile.RectifiedWidth}x{_coordinator.Profile.RectifiedHeight}.";
        }
    }
}
