/*
 * Renders each pipeline snapshot onto the window and carries out operator actions for the
 * diagnostic log and the learned-glyph list. OnPipelineSnapshot marshals onto the dispatcher and
 * writes the preview images, live state, telemetry, output status and per-field raw readings. Log
 * lines enter through OnDiagnosticLogLine into a bounded queue guarded by _clockLogLock, and reach
 * the text box only on a later snapshot while the dirty flag is set. _suppressUiEvents is raised
 * around programmatic changes to checkboxes and lists so their guarded change handlers do not push
 * the UI's own updates back into the coordinator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using ScoreboardOcr.App.Localization;

namespace ScoreboardOcr.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Queues the whole refresh with BeginInvoke, so the caller does not wait for rendering and
    /// every control is touched on the dispatcher thread. Telemetry, output and sanity values are
    /// read from the coordinator when the lambda runs, so they can be newer than the snapshot
    /// itself.
    /// </summary>
    private void OnPipelineSnapshot(ScoreboardOcr.Core.Engine.PipelineFrameSnapshot snap)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // A null full-frame buffer leaves the previous full preview on screen. The rectified
            // buffer is passed on without a check, and UpdateWriteableBitmap rejects bad sizes.
            if (snap.FullPreviewBgra != null)
            {
                UpdateWriteableBitmap(ref _wbFull, ImgFullFrame, snap.FullPreviewBgra, snap.FullPreviewWidth, snap.FullPreviewHeight);
            }
            UpdateWriteableBitmap(ref _wbRect, ImgRectified, snap.RectifiedBgra, snap.RectifiedWidth, snap.RectifiedHeight);

            // The inspected mask is optional; with a null, empty or zero-sized buffer, the last
            // mask image stays visible.
            if (snap.InspectedMaskBgra != null && snap.InspectedMaskBgra.Length > 0 && snap.InspectedMaskWidth > 0 && snap.InspectedMaskHeight > 0)
            {
                UpdateWriteableBitmap(ref _wbMask, ImgInspectedMask, snap.InspectedMaskBgra, snap.InspectedMaskWidth, snap.InspectedMaskHeight);
            }

            var st = snap.State;
            var timing = _coordinator.Profile.Timing;
            TxtLiveClock.Text = st.FormatGameClock(timing.ShowClockTenthsUnderOneMinute);

            // The suffix is added to the running and stopped badge texts only, not to the
            // occlusion text, to show the clock is read as seconds and tenths.
            var subMinSuffix = st.IsSubMinuteMode ? " SS.D" : "";
            // Occlusion takes priority over the running/stopped state in the badge.
            if (st.IsClockOccluded)
            {
                TxtClockRunBadge.Text = AppLocalizer.T(" ● OCLUSIÓN (INT)", " ● OCCLUDED (INT)");
                TxtClockRunBadge.Foreground = new SolidColorBrush(Color.FromRgb(255, 184, 0));
            }
            else
            {
                TxtClockRunBadge.Text = st.IsClockRunning ? AppLocalizer.T(" ● INTERNO" + subMinSuffix, " ● INTERNAL" + subMinSuffix) : AppLocalizer.T(" ⏸ PARADO" + subMinSuffix, " ⏸ STOPPED" + subMinSuffix);
                TxtClockRunBadge.Foreground = st.IsClockRunning
                    ? new SolidColorBrush(Color.FromRgb(63, 185, 80))
                    : new SolidColorBrush(Color.FromRgb(139, 148, 158));
            }

            // A blank shot clock shows "--", and its tenths setting is not used.
            TxtLiveShot.Text = st.IsShotClockBlank ? "--" : st.FormatShotClock(timing.ShowShotClockTenthsUnderFiveSeconds);
            if (st.IsShotClockOccluded)
            {
                TxtShotRunBadge.Text = AppLocalizer.T(" ● OCL", " ● OCC");
                TxtShotRunBadge.Foreground = new SolidColorBrush(Color.FromRgb(255, 184, 0));
            }
            else
            {
                TxtShotRunBadge.Text = st.IsShotClockRunning ? " ● INT" : " ⏸";
                TxtShotRunBadge.Foreground = st.IsShotClockRunning
                    ? new SolidColorBrush(Color.FromRgb(63, 185, 80))
                    : new SolidColorBrush(Color.FromRgb(139, 148, 158));
            }

            TxtLiveHomeScore.Text = st.HomeScore.ToString();
            TxtLiveAwayScore.Text = st.AwayScore.ToString();
            TxtLiveHomeMeta.Text = AppLocalizer.T($"Faltas: {st.HomeFouls} | TM: {st.HomeTimeouts}", $"Fouls: {st.HomeFouls} | TO: {st.HomeTimeouts}");
            TxtLiveAwayMeta.Text = AppLocalizer.T($"Faltas: {st.AwayFouls} | TM: {st.AwayTimeouts}", $"Fouls: {st.AwayFouls} | TO: {st.AwayTimeouts}");
            TxtLivePeriod.Text = st.Period.ToString();

            // Each team's bonus badge swaps background, border and label colors together. New
            // brushes are created on every frame.
            BadgeHomeBonus.Background = st.HomeBonus
                ? new SolidColorBrush(Color.FromRgb(200, 30, 30))
                : new SolidColorBrush(Color.FromRgb(27, 32, 40));
            BadgeHomeBonus.BorderBrush = st.HomeBonus
                ? new SolidColorBrush(Color.FromRgb(255, 123, 114))
                : new SolidColorBrush(Color.FromRgb(48, 54, 61));
            TxtHomeBonusLabel.Foreground = st.HomeBonus ? Brushes.White : new SolidColorBrush(Color.FromRgb(72, 79, 88));

            BadgeAwayBonus.Background = st.AwayBonus
                ? new SolidColorBrush(Color.FromRgb(200, 30, 30))
                : new SolidColorBrush(Color.FromRgb(27, 32, 40));
            BadgeAwayBonus.BorderBrush = st.AwayBonus
                ? new SolidColorBrush(Color.FromRgb(255, 123, 114))
                : new SolidColorBrush(Color.FromRgb(48, 54, 61));
            TxtAwayBonusLabel.Foreground = st.AwayBonus ? Brushes.White : new SolidColorBrush(Color.FromRgb(72, 79, 88));

            // Posesión
            TxtHomePossArrow.Visibility = st.Possession == ScoreboardOcr.Core.Models.PossessionDirection.Home ? Visibility.Visible : Visibility.Hidden;
            // The arrows use Hidden rather than Collapsed so they keep their layout space. Any
            // possession value other than the two teams hides both arrows.
            TxtAwayPossArrow.Visibility = st.Possession == ScoreboardOcr.Core.Models.PossessionDirection.Away ? Visibility.Visible : Visibility.Hidden;

            // Telemetría en vivo
            TxtTelemetryFps.Text = $"FPS: {st.CaptureFps:0.0}";
            TxtTelemetryLatency.Text = $"OCR: {st.ProcessingLatencyMs:0.00} ms";
            // Glitch jumps rejected by the logic engine are shown as a running total read from the
            // engine, not from the snapshot.
            TxtTelemetryGlitches.Text = AppLocalizer.T($"Bloq: {_coordinator.LogicEngine.RejectedGlitchJumpsCount}", $"Blocked: {_coordinator.LogicEngine.RejectedGlitchJumpsCount}");
            TxtTelemetryUdp.Text = $"UDP {_coordinator.Profile.Output.UdpPort}: {_coordinator.OutputDispatcher.TotalUdpPacketsSent}";

            // vMix TCP connection state indicator
            if (_coordinator.Profile.Output.EnableVmixTcpTitle)
            {
                // The connection flag chooses both the counter text and the color. The status line
                // below copies that color, so the two indicators always match.
                bool isConnected = _coordinator.OutputDispatcher.IsVmixTcpConnected;
                TxtTelemetryVmix.Text = isConnected ? $"vMix: {_coordinator.OutputDispatcher.TotalVmixCommandsSent}" : AppLocalizer.T("vMix: BUSCANDO", "vMix: CONNECTING");
                TxtTelemetryVmix.Foreground = isConnected
                    ? new SolidColorBrush(Color.FromRgb(63, 185, 80))
                    : new SolidColorBrush(Color.FromRgb(255, 184, 0));

                TxtVmixConnStatus.Text = AppLocalizer.T("Estado vMix TCP: " + _coordinator.OutputDispatcher.VmixTcpStatus, "vMix TCP Status: " + _coordinator.OutputDispatcher.VmixTcpStatus);
                TxtVmixConnStatus.Foreground = TxtTelemetryVmix.Foreground;
            }
            else
            {
                // While the title output is disabled, the detailed status line keeps its last
                // text; only the telemetry label changes.
                TxtTelemetryVmix.Text = "vMix: OFF";
                TxtTelemetryVmix.Foreground = new SolidColorBrush(Color.FromRgb(139, 148, 158));
            }

            // The preview text is refreshed even when the title output is disabled.
            TxtVmixLivePreview.Text = _coordinator.OutputDispatcher.LatestVmixPreview;

            // Lógica Activa / Sanidad
            TxtSanityBanner.Text = AppLocalizer.T("Estado Lógico: " + _coordinator.LogicEngine.LastSanityEvent, "Logic Status: " + _coordinator.LogicEngine.LastSanityEvent);

            // Lecturas crudas de celdas ROI
            RefreshFieldsList(snap.RawReadings);

            // Payload live
            TxtLivePayloadPreview.Text = _coordinator.OutputDispatcher.LatestKeyValuePreview;

            // The log text is rebuilt only when new lines arrived since the last flush and the
            // pause box is unchecked. While paused the flag stays set, so unpausing shows
            // everything queued meanwhile on the next snapshot.
            if (_clockLogDirty)
            {
                bool isPaused = ChkPauseLog.IsChecked ?? false;
                if (!isPaused)
                {
                    // The flag is cleared before copying. A line that arrives after this sets it
                    // again and is drawn on the following frame.
                    _clockLogDirty = false;
                    string text;
                    int count;
                    // Only the copy is done under the lock; the text box is updated afterwards so
                    // UI work never holds the lock.
                    lock (_clockLogLock)
                    {
                        count = _clockLogLines.Count;
                        text = string.Join("\r\n", _clockLogLines);
                    }
                    TxtClockDiagLog.Text = text;
                    TxtClockDiagLog.ScrollToEnd();
                    TxtLogCount.Text = AppLocalizer.T($"{count} líneas", $"{count} lines");
                }
            }
        });
    }

    /// <summary>
    /// Touches only the queue and the dirty flag, under _clockLogLock, and leaves display to
    /// OnPipelineSnapshot. The oldest lines are dropped once the count exceeds MaxClockLogLines:
    /// with a limit of 3 and lines a, b, c queued, adding d leaves b, c, d.
    /// </summary>
    private void OnDiagnosticLogLine(string line)
    {
        lock (_clockLogLock)
        {
            _clockLogLines.Enqueue(line);
            while (_clockLogLines.Count > MaxClockLogLines)
                _clockLogLines.Dequeue();
            _clockLogDirty = true;
        }
    }

    private void ChkVerboseFrameLog_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while the checkbox is being set by code.
        if (_suppressUiEvents) return;
        _coordinator.LogicEngine.VerboseFrameLogging = ChkVerboseFrameLog.IsChecked == true;
    }

    private void BtnCopyClockLog_Click(object sender, RoutedEventArgs e)
    {
        string content;
        lock (_clockLogLock)
        {
            content = string.Join("\r\n", _clockLogLines);
        }
        // A false result from App.TryCopyToClipboard shows a message pointing at the save option
        // instead.
        TxtStatusMsg.Text = App.TryCopyToClipboard(content)
            ? "Log de diagnóstico copiado al portapapeles."
            : "El portapapeles de Windows está ocupado; usa 'Guardar .txt' para exportar el log.";
    }

    private void BtnSaveClockLog_Click(object sender, RoutedEventArgs e)
    {
        // The default file name carries the local time to the second, so repeated saves get
        // distinct suggested names.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Archivo de Log (*.txt)|*.txt",
            FileName = $"clock_diag_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
        };
        if (dlg.ShowDialog() == true)
        {
            string content;
            // Lines are copied after the dialog closes, so the file holds what was queued at that
            // moment, not when the button was pressed.
            lock (_clockLogLock)
            {
                content = string.Join("\r\n", _clockLogLines);
            }
            File.WriteAllText(dlg.FileName, content);
            TxtStatusMsg.Text = "Log guardado en " + Path.GetFileName(dlg.FileName);
        }
    }

    /// <summary>
    /// Empties the queue and the text box at once. The dirty flag is not touched, so if it was
    /// already set, the next snapshot redraws whatever has been queued since.
    /// </summary>
    private void BtnClearClockLog_Click(object sender, RoutedEventArgs e)
    {
        lock (_clockLogLock)
        {
            _clockLogLines.Clear();
        }
        TxtClockDiagLog.Text = string.Empty;
        TxtLogCount.Text = AppLocalizer.T("0 líneas", "0 lines");
    }

    /// <summary>
    /// The bitmap is passed by ref so the caller's field is updated. It is replaced, and the Image
    /// rebound, only when the size changes; steady frames only copy pixels. Non-positive sizes or a
    /// buffer shorter than w*h*4 bytes are ignored and the old picture stays: a 320x180 frame needs
    /// 230400 bytes.
    /// </summary>
    private static void UpdateWriteableBitmap(ref WriteableBitmap? wb, Image targetImg, byte[] bgra, int w, int h)
    {
        if (w <= 0 || h <= 0 || bgra.Length < w * h * 4) return;

        if (wb == null || wb.PixelWidth != w || wb.PixelHeight != h)
        {
            wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            targetImg.Source = wb;
        }
        // The stride is four bytes per pixel to match Bgra32, so rows must be tightly packed; for
        // 320 pixels that is 1280 bytes.
        wb.WritePixels(new Int32Rect(0, 0, w, h), bgra, w * 4, 0);
    }

    /// <summary>
    /// Matches each configured field to its latest reading by key and rewrites one list row per
    /// field. Rows exist for every configured field even when no reading came in.
    /// </summary>
    private void RefreshFieldsList(IReadOnlyList<ScoreboardOcr.Core.Models.RawFieldReading>? readings)
    {
        var fields = _coordinator.Profile.Fields;
        var byKey = new Dictionary<string, ScoreboardOcr.Core.Models.RawFieldReading>(StringComparer.Ordinal);
        if (readings != null)
        {
            foreach (var r in readings)
            {
                // Custom parameters with a key are indexed as "custom:" plus the key; all others
                // use the field type name. The lookup below uses f.UniqueId, so a field whose id
                // does not match either form stays "--". A later reading with the same key
                // replaces an earlier one.
                var key = r.Field == ScoreboardOcr.Core.Models.ScoreboardFieldType.Custom && !string.IsNullOrEmpty(r.CustomKey)
                    ? "custom:" + r.CustomKey
                    : r.Field.ToString();
                byKey[key] = r;
            }
        }

        // Placeholder rows are rebuilt only when the field count changes. Otherwise rows are
        // edited in place, so the selection survives each frame.
        if (LstFields.Items.Count != fields.Count)
        {
            _suppressUiEvents = true;
            LstFields.Items.Clear();
            for (int k = 0; k < fields.Count; k++)
                LstFields.Items.Add(string.Empty);
            // The stored index is clamped to the new row count: a stored index of 7 with 5 fields
            // selects row 4.
            LstFields.SelectedIndex = Math.Clamp(_selectedFieldIndex, 0, Math.Max(0, fields.Count - 1));
            _suppressUiEvents = false;
        }

        _suppressUiEvents = true;
        for (int i = 0; i < fields.Count; i++)
        {
            var f = fields[i];
            string valueStr = "--";
            string confInfo = "";

            // Disabled fields show OFF whatever was read. Enabled fields without a reading keep
            // "--" with no confidence.
            if (!f.Enabled)
            {
                valueStr = "OFF";
            }
            else if (byKey.TryGetValue(f.UniqueId, out var reading))
            {
                // The clock format is used only when both minutes and seconds were read. A clock
                // field missing either falls through to the indicator check and then to the plain
                // numeric branch.
                if ((f.Field == ScoreboardOcr.Core.Models.ScoreboardFieldType.GameClock ||
                    (f.IsCustom && f.CustomKind == ScoreboardOcr.Core.Models.CustomParameterKind.ClockTimer)) && reading.ClockMinutes.HasValue && reading.ClockSeconds.HasValue)
                {
                    // Sub-minute readings show seconds and one tenths digit, with tenths
                    // defaulting to 0 when missing. So 7 s and 3 tenths gives "07.3", and 2 min 5
                    // s gives "02:05".
                    valueStr = reading.ClockIsSubMinute == true
                        ? $"{reading.ClockSeconds:00}.{reading.ClockTenths ?? 0}"
                        : $"{reading.ClockMinutes:00}:{reading.ClockSeconds:00}";
                    // Confidence is a fraction scaled to a percentage: 0.874 becomes " (87%)".
                    confInfo = $" ({reading.Confidence * 100f:0}%)";

                    // The detail line is written only for the selected row, so it keeps its last
                    // text while the selected field has no reading.
                    if (i == _selectedFieldIndex)
                    {
                        TxtInspectedRaw.Text = AppLocalizer.T(
                            $"Reloj: {valueStr} [{reading.ClockFormatHint}] | Conf: {reading.Confidence * 100f:0}% | Mov: {reading.ActivityDelta:0.000}",
                            $"Clock: {valueStr} [{reading.ClockFormatHint}] | Conf: {reading.Confidence * 100f:0}% | Mot: {reading.ActivityDelta:0.000}");
                    }
                }
                else if (f.Mode == ScoreboardOcr.Core.Models.OcrRecognitionMode.IndicatorLit || (f.IsCustom && f.CustomKind == ScoreboardOcr.Core.Models.CustomParameterKind.Indicator))
                {
                    // A value of 1 means lit; any other value, including null, shows OFF. The
                    // lit-pixel count takes the place of the confidence.
                    valueStr = reading.Value == 1 ? "ON" : "OFF";
                    confInfo = $" ({reading.LitPixels}px)";

                    if (i == _selectedFieldIndex)
                    {
                        TxtInspectedRaw.Text = AppLocalizer.T(
                            $"Testigo: {(reading.Value == 1 ? "ENCENDIDO" : "APAGADO")} | {reading.LitPixels} px | Contraste: {reading.Contrast}",
                            $"Indicator: {(reading.Value == 1 ? "LIT" : "OFF")} | {reading.LitPixels} px | Contrast: {reading.Contrast}");
                    }
                }
                else
                {
                    // Blank takes priority over any value. A null value that is not blank shows
                    // "?".
                    valueStr = reading.IsBlank ? AppLocalizer.T("BLANCO", "BLANK") : (reading.Value?.ToString() ?? "?");
                    confInfo = $" ({reading.Confidence * 100f:0}%)";

                    if (i == _selectedFieldIndex)
                    {
                        TxtInspectedRaw.Text = AppLocalizer.T(
                            $"Crudo: {valueStr} ({reading.DetectedDigitCount} díg) | Conf: {reading.Confidence * 100f:0}% | Mov: {reading.ActivityDelta:0.000}",
                            $"Raw: {valueStr} ({reading.DetectedDigitCount} dig) | Conf: {reading.Confidence * 100f:0}% | Mot: {reading.ActivityDelta:0.000}");
                    }
                }
            }

            string localizedName = AppLocalizer.FieldName(f.Field, f.DisplayName);
            // The name is left-aligned in 18 characters and the value right-aligned in 6, so the
            // arrows and values line up across rows.
            var rowText = $"{localizedName,-18} -> {valueStr,6}{confInfo}";
            // A row is assigned only when its text changed, so unchanged items are not replaced
            // every frame.
            if (!Equals(LstFields.Items[i], rowText))
            {
                LstFields.Items[i] = rowText;
            }
        }
        // Restores the stored selection if replacing rows moved it, but only when the stored index
        // is within the list.
        if (LstFields.SelectedIndex != _selectedFieldIndex && _selectedFieldIndex < LstFields.Items.Count)
            LstFields.SelectedIndex = _selectedFieldIndex;
        _suppressUiEvents = false;
    }

    /// <summary>
    /// Mirrors the coordinator's learning flag on both the checkbox and the top button. Callers
    /// raise _suppressUiEvents first, because setting IsChecked fires ChkAutoLearnMode_Changed.
    /// </summary>
    private void UpdateLearningModeVisualState()
    {
        bool enabled = _coordinator.IsLearningModeEnabled;
        ChkAutoLearnMode.IsChecked = enabled;
        BtnTopLearningToggle.Content = enabled ? AppLocalizer.T("● Aprendizaje: ON", "● Learning: ON") : AppLocalizer.T("Aprendizaje: OFF", "Learning: OFF");
        BtnTopLearningToggle.Background = enabled
            ? new SolidColorBrush(Color.FromRgb(26, 127, 55)) // Emerald Green
            : new SolidColorBrush(Color.FromRgb(38, 44, 54));
    }

    private void BtnTopLearningToggle_Click(object sender, RoutedEventArgs e)
    {
        // The new state is taken from the coordinator rather than from the button, so the two
        // controls cannot disagree.
        bool newState = !_coordinator.IsLearningModeEnabled;
        _coordinator.SetLearningMode(newState);
        _suppressUiEvents = true;
        UpdateLearningModeVisualState();
        _suppressUiEvents = false;
        if (newState)
        {
            // Turning learning on also switches to the learning tab and captures every visible
            // glyph at once; the returned count is not used here.
            MainTabs.SelectedItem = TabLearning;
            _coordinator.CaptureVisibleCharactersNow(onlyInspectedField: false);
            TxtStatusMsg.Text = "Modo Aprendizaje ACTIVO: auto-capturando caracteres nuevos en el listado.";
        }
        else
        {
            TxtStatusMsg.Text = "Modo Aprendizaje desactivado (los caracteres corregidos siguen aplicándose en vivo).";
        }
    }

    private void ChkAutoLearnMode_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped while code is setting the checkbox, which would otherwise call SetLearningMode
        // again with the same value.
        if (_suppressUiEvents) return;
        bool enabled = ChkAutoLearnMode.IsChecked == true;
        _coordinator.SetLearningMode(enabled);
        _suppressUiEvents = true;
        UpdateLearningModeVisualState();
        _suppressUiEvents = false;
    }

    /// <summary>
    /// Rebuilds the view items from a fresh coordinator snapshot. The selection is kept by Id
    /// rather than by index, because the list is cleared and refilled.
    /// </summary>
    private void RefreshLearnedCatalogUi()
    {
        var selectedId = (LstLearnedGlyphs.SelectedItem as LearnedGlyphViewItem)?.Id;
        var snapshot = _coordinator.GetLearnedCharactersSnapshot();
        _learnedItems.Clear();
        int verifiedCount = 0;
        LearnedGlyphViewItem? itemToReSelect = null;
        foreach (var s in snapshot)
        {
            if (s.IsUserVerified) verifiedCount++;
            var vm = LearnedGlyphViewItem.FromSample(s);
            _learnedItems.Add(vm);
            if (selectedId != null && vm.Id == selectedId)
                itemToReSelect = vm;
        }
        TxtCatalogStats.Text = AppLocalizer.T($"Caracteres en listado: {snapshot.Count} ({verifiedCount} corregidos)", $"Glyphs in list: {snapshot.Count} ({verifiedCount} manual)");
        // When the previous item is gone, the first item is selected if nothing is selected after
        // the refill.
        if (itemToReSelect != null)
        {
            LstLearnedGlyphs.SelectedItem = itemToReSelect;
        }
        else if (_learnedItems.Count > 0 && LstLearnedGlyphs.SelectedIndex < 0)
        {
            LstLearnedGlyphs.SelectedIndex = 0;
        }
        UpdateSelectedGlyphZoomPanel();
    }

    private void LstLearnedGlyphs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedGlyphZoomPanel();
    }

    private void UpdateSelectedGlyphZoomPanel()
    {
        // The zoom panel shows the thumbnail, the current value and whether the glyph was
        // corrected manually; with no selection it is cleared.
        if (LstLearnedGlyphs.SelectedItem is LearnedGlyphViewItem sel)
        {
            ImgSelectedLearnedZoom.Source = sel.Thumbnail;
            TxtSelectedGlyphInfo.Text = $"Actual: {sel.ValueBadgeText}\n({(sel.IsUserVerified ? "✓ Manual" : "Auto")})";
            return;
        }
        ImgSelectedLearnedZoom.Source = null;
        TxtSelectedGlyphInfo.Text = "Sin selección";
    }

    private void BtnCaptureAllVisible_Click(object sender, RoutedEventArgs e)
    {
        // The count covers newly added glyphs only; zero means every visible glyph was already
        // listed.
        int added = _coordinator.CaptureVisibleCharactersNow(onlyInspectedField: false);
        MainTabs.SelectedItem = TabLearning;
        TxtStatusMsg.Text = added > 0
            ? $"Se capturaron {added} carácter(es) nuevo(s) desde la pantalla actual."
            : "Todos los caracteres actualmente en pantalla ya están en el listado.";
    }

    private void BtnCaptureSelectedField_Click(object sender, RoutedEventArgs e)
    {
        int added = _coordinator.CaptureVisibleCharactersNow(onlyInspectedField: true);
        MainTabs.SelectedItem = TabLearning;
        TxtStatusMsg.Text = added > 0
            ? $"Se añadieron {added} carácter(es) del campo seleccionado al listado."
            : "No había dígitos visibles en el campo seleccionado en este instante.";
    }

    private void BtnAssignDigit_Click(object sender, RoutedEventArgs e)
    {
        if (LstLearnedGlyphs.SelectedItem is not LearnedGlyphViewItem item)
        {
            TxtStatusMsg.Text = "Selecciona primero un carácter del listado central para cambiar su valor.";
            return;
        }
        // The value comes from the clicked button's Tag, and a tag that is not an integer does
        // nothing. A negative value marks the glyph as empty or ignored, and a failed update shows
        // no message.
        if (sender is Button btn && btn.Tag is string tag && int.TryParse(tag, out int v))
        {
            if (_coordinator.UpdateLearnedCharacterValue(item.Id, v))
            {
                string vstr = v < 0 ? "VACÍO / IGNORAR" : v.ToString();
                TxtStatusMsg.Text = "Carácter actualizado manualmente a '" + vstr + "' — aplicándose en tiempo real.";
            }
        }
    }

    private void BtnDeleteSelectedGlyph_Click(object sender, RoutedEventArgs e)
    {
        if (LstLearnedGlyphs.SelectedItem is LearnedGlyphViewItem item)
        {
            // The index is taken before deletion so the selection stays at the same position,
            // clamped by _learnedItems.Count as it stands after DeleteLearnedCharacter returns.
            int prevIdx = LstLearnedGlyphs.SelectedIndex;
            _coordinator.DeleteLearnedCharacter(item.Id);
            if (_learnedItems.Count > 0)
                LstLearnedGlyphs.SelectedIndex = Math.Clamp(prevIdx, 0, _learnedItems.Count - 1);
            TxtStatusMsg.Text = "Carácter eliminado del listado.";
        }
    }

    private void BtnClearUnverified_Click(object sender, RoutedEventArgs e)
    {
        // Only glyphs the user has not verified are removed, and the returned count is reported.
        int removed = _coordinator.ClearUnverifiedLearnedCharacters();
        TxtStatusMsg.Text = $"Eliminados {removed} caracteres auto-detectados (conservados los editados manualmente).";
    }

    private void BtnClearAllGlyphs_Click(object sender, RoutedEventArgs e)
    {
        // Removes every glyph, including manually corrected ones.
        _coordinator.ClearAllLearnedCharacters();
        TxtStatusMsg.Text = "Listado de caracteres vaciado.";
    }
}
