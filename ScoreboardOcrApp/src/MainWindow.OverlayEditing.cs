/*
 * Handles the mouse-driven editing of a scoreboard profile on two overlay canvases: one holds the
 * four perspective corners over the full frame, the other holds the reading boxes and the anchor
 * over the straightened image. All geometry lives in the coordinator's profile as fractions from 0
 * to 1 of the container size, so each redraw multiplies by the container's actual pixel size and
 * each drag divides by it. Mouse-down handlers record the drag state and capture the mouse, move
 * handlers write new positions straight into the profile and redraw, and up handlers release
 * capture and finish the action. The _suppressUiEvents flag is raised around programmatic control
 * changes so that their change handlers return early instead of acting as if the user had made the
 * edit.
 */
using ScoreboardOcr.App.Localization;
using ScoreboardOcr.Core.Engine;
using ScoreboardOcr.Core.Models;
using ScoreboardOcr.Core.Vision;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;

namespace ScoreboardOcr.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Allowed range of the horizontal and vertical drag offset for a right-drag move, in
    /// normalized units, worked out once on button press so that every moved box stays inside 0..1.
    /// </summary>
    private double _roiMoveMinDx;
    private double _roiMoveMaxDx;
    private double _roiMoveMinDy;
    private double _roiMoveMaxDy;

    /// <summary>
    /// Rebuilds the corner overlay from scratch by clearing the canvas, so it can be called after
    /// any corner change or resize without leaving stale shapes behind.
    /// </summary>
    private void RedrawPerspectiveOverlay()
    {
        CanvasPerspective.Children.Clear();
        double cw = FullFrameContainer.ActualWidth;
        double ch = FullFrameContainer.ActualHeight;
        // Below 10 pixels the container is not laid out yet, and the normalized coordinates would
        // collapse to the origin.
        if (cw < 10 || ch < 10) return;

        var prof = _coordinator.Profile;
        // Corner order is TL, TR, BR, BL, which walks the edge of the quad, so the polygon draws
        // as a single outline rather than a crossed shape; the drag index in the mouse handlers
        // uses the same order.
        var uiCorners = new Point[]
        {
            new Point(prof.QuadTopLeft.X * cw, prof.QuadTopLeft.Y * ch),
            new Point(prof.QuadTopRight.X * cw, prof.QuadTopRight.Y * ch),
            new Point(prof.QuadBottomRight.X * cw, prof.QuadBottomRight.Y * ch),
            new Point(prof.QuadBottomLeft.X * cw, prof.QuadBottomLeft.Y * ch)
        };

        var polygon = new Polygon
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0, 212, 255)),
            StrokeThickness = 2.2,
            Fill = new SolidColorBrush(Color.FromArgb(24, 0, 212, 255))
        };
        foreach (var pt in uiCorners) polygon.Points.Add(pt);
        CanvasPerspective.Children.Add(polygon);

        string[] labels = { "TL", "TR", "BR", "BL" };
        for (int i = 0; i < 4; i++)
        {
            var dot = new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(Color.FromRgb(0, 212, 255)), Stroke = Brushes.Black, StrokeThickness = 1.5 };
            // The dots are 14 px wide, so shifting by 7 centres each dot on its corner; the label
            // sits just to the right of it.
            Canvas.SetLeft(dot, uiCorners[i].X - 7);
            Canvas.SetTop(dot, uiCorners[i].Y - 7);
            CanvasPerspective.Children.Add(dot);

            var lbl = new TextBlock { Text = labels[i], FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)), Padding = new Thickness(3, 0, 3, 0) };
            Canvas.SetLeft(lbl, uiCorners[i].X + 8);
            Canvas.SetTop(lbl, uiCorners[i].Y - 8);
            CanvasPerspective.Children.Add(lbl);
        }
    }

    /// <summary>
    /// Picks the corner nearest the click, but only within a 28 px radius, and starts dragging it;
    /// a click farther from every corner does nothing.
    /// </summary>
    private void CanvasPerspective_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        double cw = FullFrameContainer.ActualWidth;
        double ch = FullFrameContainer.ActualHeight;
        if (cw < 10 || ch < 10) return;
        Point mousePos = e.GetPosition(CanvasPerspective);

        var prof = _coordinator.Profile;
        var normCorners = new[] { prof.QuadTopLeft, prof.QuadTopRight, prof.QuadBottomRight, prof.QuadBottomLeft };

        int closest = -1;
        // Starting minDist at the radius means only corners closer than 28 px can win, and the
        // strict comparison keeps the earlier corner on an exact tie.
        double minDist = 28.0;
        for (int i = 0; i < 4; i++)
        {
            var pt = new Point(normCorners[i].X * cw, normCorners[i].Y * ch);
            double d = (pt - mousePos).Length;
            if (d < minDist)
            {
                minDist = d;
                closest = i;
            }
        }

        if (closest >= 0)
        {
            _draggingCornerIndex = closest;
            // Capturing the mouse keeps the move and up events arriving even when the cursor
            // leaves the canvas mid-drag.
            CanvasPerspective.CaptureMouse();
        }
    }

    private void CanvasPerspective_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggingCornerIndex < 0) return;
        double cw = FullFrameContainer.ActualWidth;
        double ch = FullFrameContainer.ActualHeight;
        if (cw < 10 || ch < 10) return;

        Point mousePos = e.GetPosition(CanvasPerspective);
        // Clamping to 0.01..0.99 keeps a dragged corner inside the frame; for example, releasing
        // at x = -30 px in an 800 px container stores 0.01, not a negative value.
        var newPt = new NormalizedPoint(Math.Clamp(mousePos.X / cw, 0.01, 0.99), Math.Clamp(mousePos.Y / ch, 0.01, 0.99));

        var prof = _coordinator.Profile;
        switch (_draggingCornerIndex)
        {
            case 0: prof.QuadTopLeft = newPt; break;
            case 1: prof.QuadTopRight = newPt; break;
            case 2: prof.QuadBottomRight = newPt; break;
            case 3: prof.QuadBottomLeft = newPt; break;
        }
        // The profile is updated on every move event, so the corner moves with the cursor rather
        // than only on release.
        RedrawPerspectiveOverlay();
    }

    private void CanvasPerspective_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggingCornerIndex >= 0)
        {
            _draggingCornerIndex = -1;
            CanvasPerspective.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// The overlay positions depend on the container's actual size, so any resize has to redraw
    /// them.
    /// </summary>
    private void FullFrameContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RedrawPerspectiveOverlay();
    }

    /// <summary>
    /// Rebuilds the box overlay: a rectangle and name label for each enabled field, then the anchor
    /// box and its status label when needed. Disabled fields are neither drawn nor hit-tested by
    /// the right-drag handler.
    /// </summary>
    private void RedrawRoiOverlays()
    {
        CanvasRois.Children.Clear();
        double cw = RectifiedContainer.ActualWidth;
        double ch = RectifiedContainer.ActualHeight;
        if (cw < 10 || ch < 10) return;

        var fields = _coordinator.Profile.Fields;
        for (int i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            if (!field.Enabled) continue;

            bool isSelected = (i == _selectedFieldIndex);
            Brush stroke = isSelected ? new SolidColorBrush(Color.FromRgb(255, 196, 0)) : new SolidColorBrush(Color.FromArgb(185, 0, 212, 255));

            // The 4 px minimum keeps a very thin box visible and clickable on a small container.
            var rect = new Rectangle
            {
                Width = Math.Max(4, field.Width * cw),
                Height = Math.Max(4, field.Height * ch),
                Stroke = stroke,
                StrokeThickness = isSelected ? 2.4 : 1.2,
                Fill = isSelected ? new SolidColorBrush(Color.FromArgb(38, 255, 196, 0)) : Brushes.Transparent
            };

            Canvas.SetLeft(rect, field.X * cw);
            Canvas.SetTop(rect, field.Y * ch);
            CanvasRois.Children.Add(rect);

            var lbl = new TextBlock
            {
                Text = AppLocalizer.FieldName(field.Field, field.DisplayName),
                FontSize = 9.5,
                FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal,
                Foreground = isSelected ? Brushes.Black : Brushes.White,
                Background = isSelected ? new SolidColorBrush(Color.FromRgb(255, 196, 0)) : new SolidColorBrush(Color.FromArgb(170, 13, 17, 23)),
                Padding = new Thickness(3, 0, 3, 0)
            };
            Canvas.SetLeft(lbl, field.X * cw);
            // The label sits 13 px above its box, clamped to 0 so a box at the top edge keeps its
            // label on the canvas.
            Canvas.SetTop(lbl, Math.Max(0, field.Y * ch - 13));
            CanvasRois.Children.Add(lbl);
        }

        var anchor = _coordinator.Profile.Anchor;
        // The anchor box stays visible while it is being drawn, while tracking is on, or while a
        // reference is stored with tracking off, so the operator can still see where it is.
        if (_isDrawingAnchorMode || anchor.Enabled || _coordinator.AnchorTracker.HasReference(_coordinator.Profile))
        {
            var rectAnchor = new Rectangle
            {
                Width = Math.Max(8, anchor.Width * cw),
                Height = Math.Max(8, anchor.Height * ch),
                Stroke = new SolidColorBrush(Color.FromRgb(210, 168, 255)),
                StrokeThickness = _isDrawingAnchorMode ? 2.4 : 1.6,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                Fill = new SolidColorBrush(Color.FromArgb(30, 163, 113, 247))
            };
            Canvas.SetLeft(rectAnchor, anchor.X * cw);
            Canvas.SetTop(rectAnchor, anchor.Y * ch);
            CanvasRois.Children.Add(rectAnchor);

            var tracker = _coordinator.AnchorTracker;
            // Chooses among off, occluded (with a different text while a global scan runs) and
            // live; the live text shows the correlation truncated to a whole percent, so 0.873
            // gives "87%", followed by the total correction count.
            string statusMsg = anchor.Enabled
                ? (tracker.IsOccluded
                    ? (tracker.IsSearchingGlobal ? AppLocalizer.T("ANCLA: BUSCANDO EN TODO EL FRAME...", "ANCHOR: GLOBAL SCAN...") : AppLocalizer.T("ANCLA: OCLUIDA", "ANCHOR: OCCLUDED"))
                    : $"{AppLocalizer.T("ANCLA", "ANCHOR")} {(int)(tracker.LastCorrelation * 100)}% (Adj:{tracker.TotalCorrections})")
                : AppLocalizer.T("ANCLA (OFF)", "ANCHOR (OFF)");
            var lbl = new TextBlock
            {
                Text = statusMsg,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(137, 87, 229)),
                Padding = new Thickness(4, 0, 4, 0)
            };
            Canvas.SetLeft(lbl, anchor.X * cw);
            Canvas.SetTop(lbl, Math.Max(0, anchor.Y * ch - 13));
            CanvasRois.Children.Add(lbl);
        }
    }

    /// <summary>
    /// When the box is ticked and no reference is stored yet, a reference is captured first; a
    /// failed capture unticks the box again and shows the reason. Otherwise the flag is written
    /// directly and the tracker state is reset.
    /// </summary>
    private void ChkAnchorEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressUiEvents) return;
        bool enabled = ChkAnchorEnabled.IsChecked == true;
        if (enabled && !_coordinator.AnchorTracker.HasReference(_coordinator.Profile))
        {
            if (!_coordinator.CaptureAnchorReference(out string message))
            {
                // Unticking from code would run this handler again, so the suppress flag is raised
                // around the change.
                _suppressUiEvents = true;
                ChkAnchorEnabled.IsChecked = false;
                _suppressUiEvents = false;
                TxtStatusMsg.Text = message;
                RedrawRoiOverlays();
                return;
            }
            TxtStatusMsg.Text = message;
        }
        else
        {
            _coordinator.Profile.Anchor.Enabled = enabled;
            _coordinator.AnchorTracker.ResetState();
            TxtStatusMsg.Text = enabled ? AppLocalizer.T("Auto-tracking de ancla anti-golpes activado.", "Static anchor bump auto-tracking enabled.") : AppLocalizer.T("Auto-tracking de ancla desactivado.", "Static anchor auto-tracking disabled.");
        }
        RedrawRoiOverlays();
    }

    /// <summary>
    /// Toggles anchor draw mode; while it is on, a left-drag on the box canvas shapes the anchor
    /// instead of the selected field.
    /// </summary>
    private void BtnDrawAnchor_Click(object sender, RoutedEventArgs e)
    {
        _isDrawingAnchorMode = !_isDrawingAnchorMode;
        BtnDrawAnchor.Background = _isDrawingAnchorMode ? new SolidColorBrush(Color.FromRgb(137, 87, 229)) : new SolidColorBrush(Color.FromRgb(45, 33, 71));
        CanvasRois.Cursor = _isDrawingAnchorMode ? Cursors.Cross : Cursors.Arrow;
        TxtStatusMsg.Text = _isDrawingAnchorMode ? AppLocalizer.T("Arrastra con el botón izquierdo sobre una palabra/logo FIJO del marcador (ej. HOME o PERIOD) para fijar el ancla.", "Left-drag over a STATIC printed word/logo on the scoreboard (e.g. HOME or PERIOD) to lock the anchor.") : AppLocalizer.T("Modo dibujo de ancla finalizado.", "Anchor draw mode exited.");
        RedrawRoiOverlays();
    }

    private void BtnLockAnchor_Click(object sender, RoutedEventArgs e)
    {
        bool ok = _coordinator.CaptureAnchorReference(out string message);
        _suppressUiEvents = true;
        // The checkbox only shows ticked when the capture worked and the profile reports the
        // anchor as enabled.
        ChkAnchorEnabled.IsChecked = ok && _coordinator.Profile.Anchor.Enabled;
        _suppressUiEvents = false;
        TxtStatusMsg.Text = message;
        RedrawRoiOverlays();
    }

    /// <summary>
    /// Restores the perspective corners stored with the anchor; both overlays are redrawn because
    /// the corners and the straightened image geometry change together.
    /// </summary>
    private void BtnResetAnchorQuad_Click(object sender, RoutedEventArgs e)
    {
        if (_coordinator.RestoreAnchorBaseQuad())
        {
            RedrawPerspectiveOverlay();
            RedrawRoiOverlays();
            TxtStatusMsg.Text = AppLocalizer.T("4 esquinas del marcador restauradas a la posición original del ancla.", "4 perspective corners restored to the anchor baseline position.");
        }
        else
        {
            TxtStatusMsg.Text = AppLocalizer.T("Fija primero un ancla para guardar la posición original.", "Lock an anchor first to store the baseline position.");
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // ROI canvas interactions
    //
    //   • LEFT-drag  → redraw the selected ROI (or draw the static anchor).
    //   • RIGHT-drag → move the ROI box under the cursor. RIGHT-drag on an empty
    //     area, or SHIFT+RIGHT-drag, moves ALL enabled boxes together.
    // ─────────────────────────────────────────────────────────────────────────
    private void CanvasRois_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A right-drag move in progress blocks a left-drag draw, so the two drags never run
        // together. Drawing, the anchor included, starts only while a valid field is selected.
        if (_isMovingRois) return;
        if (_selectedFieldIndex < 0 || _selectedFieldIndex >= _coordinator.Profile.Fields.Count) return;
        _roiDragStart = e.GetPosition(CanvasRois);
        _isDrawingRoi = true;
        CanvasRois.CaptureMouse();
    }

    private void CanvasRois_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A left-drag draw in progress blocks a right-drag move.
        if (_isDrawingRoi) return;

        double cw = RectifiedContainer.ActualWidth;
        double ch = RectifiedContainer.ActualHeight;
        if (cw < 10 || ch < 10) return;

        var pos = e.GetPosition(CanvasRois);
        double nx = pos.X / cw;
        double ny = pos.Y / ch;
        var fields = _coordinator.Profile.Fields;
        bool shiftHeld = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        // Hit-test the ROI under the cursor: the selected ROI wins if it contains the
        // cursor, otherwise the smallest containing area so an inner ROI is preferred
        // over a larger one it overlaps.
        int hitIdx = -1;
        // With Shift held, the hit test is skipped entirely, so hitIdx stays -1 and the all-boxes
        // branch runs.
        if (!shiftHeld)
        {
            if (_selectedFieldIndex >= 0 && _selectedFieldIndex < fields.Count)
            {
                var f = fields[_selectedFieldIndex];
                if (f.Enabled && nx >= f.X && nx <= f.X + f.Width && ny >= f.Y && ny <= f.Y + f.Height)
                {
                    hitIdx = _selectedFieldIndex;
                }
            }
            if (hitIdx < 0)
            {
                double bestArea = double.MaxValue;
                for (int i = 0; i < fields.Count; i++)
                {
                    var f = fields[i];
                    if (!f.Enabled) continue;
                    if (nx >= f.X && nx <= f.X + f.Width && ny >= f.Y && ny <= f.Y + f.Height)
                    {
                        // Example: a click inside both a 0.4×0.3 box (area 0.12) and a 0.1×0.05
                        // box (area 0.005) picks the second one.
                        double area = f.Width * f.Height;
                        if (area < bestArea)
                        {
                            bestArea = area;
                            hitIdx = i;
                        }
                    }
                }
            }
        }

        // Starting from -1..1 lets the all-boxes branch narrow the range to the intersection of
        // every box's own allowed range.
        _roiMoveOrig.Clear();
        _roiMoveMinDx = -1.0;
        _roiMoveMaxDx = 1.0;
        _roiMoveMinDy = -1.0;
        _roiMoveMaxDy = 1.0;

        if (hitIdx >= 0)
        {
            _movingAllRois = false;
            var field = fields[hitIdx];
            _roiMoveOrig.Add((hitIdx, field.X, field.Y));
            _roiMoveMinDx = -field.X;
            // For one box the offset may reach its left or top edge at 0 and its right or bottom
            // edge at 1; Math.Max(0, …) stops a box that already sticks out past the edge from
            // getting a negative upper bound. Example: X = 0.2, Width = 0.3 gives a range of
            // -0.2..0.5.
            _roiMoveMaxDx = Math.Max(0, 1 - field.Width - field.X);
            _roiMoveMinDy = -field.Y;
            _roiMoveMaxDy = Math.Max(0, 1 - field.Height - field.Y);

            if (_selectedFieldIndex != hitIdx)
            {
                // The list selection is set under the suppress flag so its handler does not run,
                // and the editor is loaded directly instead.
                _selectedFieldIndex = hitIdx;
                _suppressUiEvents = true;
                LstFields.SelectedIndex = hitIdx;
                _suppressUiEvents = false;
                LoadSelectedFieldToEditor();
            }
            string fieldName = AppLocalizer.FieldName(field.Field, field.DisplayName);
            TxtStatusMsg.Text = AppLocalizer.T("Moviendo caja '" + fieldName + "' (botón derecho)...", "Moving box '" + fieldName + "' (right-click drag)...");
        }
        else
        {
            _movingAllRois = true;
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                if (!field.Enabled) continue;
                _roiMoveOrig.Add((i, field.X, field.Y));
                // The tightest bound wins. Example: boxes at X = 0.2 (W 0.3) and X = 0.6 (W 0.3)
                // give min = max(-0.2, -0.6) = -0.2 and max = min(0.5, 0.1) = 0.1, so the group
                // can move 0.2 left and 0.1 right. As for one box, Math.Max(0, …) keeps a box that
                // already sticks out past the edge from giving a negative upper bound.
                _roiMoveMinDx = Math.Max(_roiMoveMinDx, -field.X);
                _roiMoveMaxDx = Math.Min(_roiMoveMaxDx, Math.Max(0, 1 - field.Width - field.X));
                _roiMoveMinDy = Math.Max(_roiMoveMinDy, -field.Y);
                _roiMoveMaxDy = Math.Min(_roiMoveMaxDy, Math.Max(0, 1 - field.Height - field.Y));
            }
            // No enabled boxes means there is nothing to move, so the drag is not started and the
            // mouse is not captured.
            if (_roiMoveOrig.Count == 0) return;
            TxtStatusMsg.Text = AppLocalizer.T($"Moviendo TODAS las cajas ({_roiMoveOrig.Count}) juntas...", $"Moving ALL boxes ({_roiMoveOrig.Count}) together...");
        }

        _roiDragStart = pos;
        _isMovingRois = true;
        CanvasRois.Cursor = Cursors.SizeAll;
        CanvasRois.CaptureMouse();
        RedrawRoiOverlays(); // refresh the highlight immediately on right-click press
        // Marking the event handled keeps the right-button press from reaching other handlers.
        e.Handled = true;
    }

    private void CanvasRois_MouseMove(object sender, MouseEventArgs e)
    {
        double cw = RectifiedContainer.ActualWidth;
        double ch = RectifiedContainer.ActualHeight;
        if (cw < 10 || ch < 10) return;

        if (_isMovingRois)
        {
            var pos = e.GetPosition(CanvasRois);
            // The offset is measured from the press point and applied to the stored original
            // positions, not added step by step, so repeated move events cannot build up drift,
            // and clamping once keeps the whole group rigid at an edge.
            double dx = Math.Clamp((pos.X - _roiDragStart.X) / cw, _roiMoveMinDx, _roiMoveMaxDx);
            double dy = Math.Clamp((pos.Y - _roiDragStart.Y) / ch, _roiMoveMinDy, _roiMoveMaxDy);

            var fields = _coordinator.Profile.Fields;
            for (int i = 0; i < _roiMoveOrig.Count; i++)
            {
                var (idx, ox, oy) = _roiMoveOrig[i];
                if (idx >= 0 && idx < fields.Count)
                {
                    fields[idx].X = ox + dx;
                    fields[idx].Y = oy + dy;
                }
            }
            RedrawRoiOverlays();
            return;
        }

        if (!_isDrawingRoi) return;

        var curPos = e.GetPosition(CanvasRois);
        // The top-left corner is the smaller of the start and current points, so a drag in any
        // direction works; it is capped at 0.98 to leave room for the minimum size.
        double nx = Math.Clamp(Math.Min(_roiDragStart.X, curPos.X) / cw, 0.00, 0.98);
        double ny = Math.Clamp(Math.Min(_roiDragStart.Y, curPos.Y) / ch, 0.00, 0.98);
        // nRight and nBottom hold the right and bottom edges; each edge is forced at least
        // 0.015 (or 0.02) past the left or top edge. Example: a drag from 100 to 102 px across
        // 1000 px gives nx = 0.1, right edge 0.115, width 0.015.
        double nRight = Math.Clamp(Math.Max(_roiDragStart.X, curPos.X) / cw, nx + 0.015, 1.00);
        double nBottom = Math.Clamp(Math.Max(_roiDragStart.Y, curPos.Y) / ch, ny + 0.02, 1.00);

        if (_isDrawingAnchorMode)
        {
            var anchor = _coordinator.Profile.Anchor;
            anchor.X = nx; anchor.Y = ny; anchor.Width = nRight - nx; anchor.Height = nBottom - ny;
            RedrawRoiOverlays();
        }
        else
        {
            // Safe to index here because a draw only starts after the selected index was checked
            // on button press.
            var field = _coordinator.Profile.Fields[_selectedFieldIndex];
            field.X = nx; field.Y = ny; field.Width = nRight - nx; field.Height = nBottom - ny;
            RedrawRoiOverlays();
        }
    }

    private void CanvasRois_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDrawingRoi)
        {
            _isDrawingRoi = false;
            CanvasRois.ReleaseMouseCapture();

            if (_isDrawingAnchorMode)
            {
                _isDrawingAnchorMode = false;
                BtnDrawAnchor.Background = new SolidColorBrush(Color.FromRgb(45, 33, 71));
                CanvasRois.Cursor = Cursors.Arrow;

                // Finishing an anchor drag leaves draw mode and immediately captures a reference
                // from the new box; the checkbox follows the result under the suppress flag.
                bool ok = _coordinator.CaptureAnchorReference(out string message);
                _suppressUiEvents = true;
                ChkAnchorEnabled.IsChecked = ok && _coordinator.Profile.Anchor.Enabled;
                _suppressUiEvents = false;
                TxtStatusMsg.Text = message;
            }
            RedrawRoiOverlays();
        }
    }

    /// <summary>
    /// Finishes a right-drag; the positions were already written during the moves, so only the drag
    /// state, cursor and status change here.
    /// </summary>
    private void CanvasRois_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isMovingRois)
        {
            _isMovingRois = false;
            CanvasRois.Cursor = Cursors.Arrow;
            CanvasRois.ReleaseMouseCapture();
            TxtStatusMsg.Text = _movingAllRois
                ? AppLocalizer.T("Posición de todas las cajas actualizada.", "All boxes repositioned.")
                : AppLocalizer.T("Posición de la caja actualizada.", "Box repositioned.");
            RedrawRoiOverlays();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Release in the up handlers also raises this event, which harmlessly clears flags that are
    /// already clear.
    /// </summary>
    private void CanvasRois_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Fail-safe: if the capture is ever lost mid-drag, stop the drag so a stuck
        // rectangle cannot keep chasing the cursor.
        _isDrawingRoi = false;
        if (_isMovingRois)
        {
            _isMovingRois = false;
            CanvasRois.Cursor = Cursors.Arrow;
        }
    }

    /// <summary>
    /// Box and anchor pixel positions depend on the straightened container size, so a resize needs
    /// a full redraw.
    /// </summary>
    private void RectifiedContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RedrawRoiOverlays();
    }

    private void LstFields_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic selection changes and the -1 index that a cleared selection reports.
        if (_suppressUiEvents || LstFields.SelectedIndex < 0) return;
        _selectedFieldIndex = LstFields.SelectedIndex;
        LoadSelectedFieldToEditor();
        RedrawRoiOverlays();
    }

    /// <summary>
    /// Copies the selected field's settings into the editor controls and points the OCR engine at
    /// that field; the suppress flag stops each control's change handler from writing the values
    /// back while they load.
    /// </summary>
    private void LoadSelectedFieldToEditor()
    {
        if (_selectedFieldIndex < 0 || _selectedFieldIndex >= _coordinator.Profile.Fields.Count) return;
        _suppressUiEvents = true;

        var f = _coordinator.Profile.Fields[_selectedFieldIndex];
        _coordinator.OcrEngine.InspectedField = f.Field;
        _coordinator.OcrEngine.InspectedFieldKey = f.UniqueId;

        TxtSelectedFieldTitle.Text = AppLocalizer.T("Campo seleccionado: " + AppLocalizer.FieldName(f.Field, f.DisplayName), "Selected field: " + AppLocalizer.FieldName(f.Field, f.DisplayName));
        ChkFieldEnabled.IsChecked = f.Enabled;
        // These combo indexes follow the enum values in order, so the item order in the combo
        // boxes must match the enums.
        CmbFieldMode.SelectedIndex = (int)f.Mode;
        CmbFieldChannel.SelectedIndex = (int)f.Channel;
        // MaxDigits 1..4 maps to items 0..3; an out-of-range value is clamped, so 6 shows item 3
        // and 0 shows item 0.
        CmbMaxDigits.SelectedIndex = Math.Clamp(f.MaxDigits - 1, 0, 3);
        CmbDilate.SelectedIndex = Math.Clamp(f.DilateRadius, 0, 2);

        ChkAutoThreshold.IsChecked = f.AutoThreshold;
        SldThreshold.Value = f.ManualThreshold;
        TxtThresholdVal.Text = f.ManualThreshold.ToString();

        SldSlant.Value = f.ItalicSlant;
        TxtSlantVal.Text = f.ItalicSlant.ToString("0.00");

        // The remove button and the custom editor panel only apply to custom fields; built-in
        // fields hide the panel.
        BtnRemoveCustomParam.IsEnabled = f.IsCustom;
        if (f.IsCustom)
        {
            PanelCustomParamEditor.Visibility = Visibility.Visible;
            CmbCustomKind.SelectedIndex = (int)f.CustomKind;
            TxtCustomKeyBadge.Text = "[" + f.CustomKey + "]";
            // Load this parameter's own mapping, falling back to any value already
            // stored under its variable key so an older mapping is not shown empty.
            string mapped = f.VmixTargetName;
            // The stored map is keyed by "custom:" plus the field's key, so a field with an empty
            // own mapping still shows a value saved under that key.
            if (string.IsNullOrWhiteSpace(mapped) &&
                _coordinator.Profile.Output.VmixTitleMap.TryGetValue("custom:" + f.CustomKey, out var stored))
            {
                mapped = stored;
            }
            CmbCustomVmixTarget.Text = mapped ?? string.Empty;
        }
        else
        {
            PanelCustomParamEditor.Visibility = Visibility.Collapsed;
        }

        // The flag is cleared only at the end, and both early-return paths above come before it
        // was raised, so it cannot be left set.
        _suppressUiEvents = false;
    }
}
