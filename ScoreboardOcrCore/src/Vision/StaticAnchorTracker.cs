/*
 * Keeps a normalized four-corner region in place as the camera moves by matching a stored
 * grayscale patch against each frame with zero-mean normalized cross-correlation.
 * CaptureReferenceFromFullFrame samples the patch and records the region's corners as a base pose.
 * TrackInFullFrameAndAdjustQuad then predicts where the patch should be from the region's current
 * offset, searches a small window there, and falls back to a whole-frame scan at reduced
 * resolution when the match is weak. A found position must repeat within tolerance on two
 * processed frames before all four corners move by the same offset from the base pose. Reusable
 * buffers, a cached reduced template and counters carry state from one call to the next.
 */
using System;
using ScoreboardOcr.Core.Capture;
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.Core.Vision;

/// <summary>
/// Auto-tracking sub-píxel del marcador frente a movimientos de cámara PTZ usando correlación cruzada normalizada de media cero (ZNCC):
/// 1. Escaneo global en el marco completo reducido (coarse 128x72) para recuperar el ancla tras un paneo o zoom.
/// 2. Búsqueda local en un parche alrededor de la posición predicha, en rejilla fina 320x180 (grueso con paso 2 y refinado con paso 1).
/// 3. Ajuste parabólico sub-píxel sobre los vecinos del máximo en X e Y.
/// </summary>
public sealed class StaticAnchorTracker
{
    /// <summary>
    /// The fine grid sets the pixel scale of the stored template: a normalized width of 1.0 spans
    /// 320 template pixels, so search padding and LastShiftPxX/Y are in these units.
    /// </summary>
    private const int FineGridW = 320;
    private const int FineGridH = 180;
    /// <summary>
    /// The whole-frame scan runs at this resolution, and the reduced template is sized on the same
    /// scale so both match pixel for pixel.
    /// </summary>
    private const int CoarseGridW = 128;
    private const int CoarseGridH = 72;

    // Caché de la plantilla coarse reducida
    private int _coarseTplW;
    /// <summary>
    /// Size of the reduced template, valid only while _cachedTplSourceRef still points to the
    /// current reference array.
    /// </summary>
    private int _coarseTplH;
    /// <summary>
    /// Identity of the template array the reduced copy was built from; it is compared by reference,
    /// so any new array forces a rebuild.
    /// </summary>
    private byte[]? _cachedTplSourceRef;

    // Buffers pre-alocados para el escaneo global coarse
    private readonly byte[] _coarseFullBuf = new byte[CoarseGridW * CoarseGridH];
    /// <summary>
    /// Holds the frame sampled at twice the coarse grid so that Downsample2xBox can average it into
    /// _coarseFullBuf.
    /// </summary>
    private readonly byte[] _coarseSubBuf = new byte[256 * 144]; // Muestreo 2:1 previo a la reducción coarse

    // Buffers reutilizables del parche local y la plantilla coarse
    private byte[] _localPatchBuf = Array.Empty<byte>();
    /// <summary>
    /// Grows only when a larger window is needed and is never shrunk; reads use the window width as
    /// stride, so extra length is ignored.
    /// </summary>
    private byte[] _coarseTplBuf = Array.Empty<byte>();
    /// <summary>
    /// The parity of _frameCounter decides which frames are searched; _globalScanCounter counts
    /// consecutive weak local searches to throttle whole-frame scans.
    /// </summary>
    private int _frameCounter;
    private int _globalScanCounter;

    // Candidato de desplazamiento pendiente de confirmación
    private double _candShiftX;
    private double _candShiftY;
    /// <summary>
    /// Shift awaiting confirmation, measured from the reference position; _candFrames counts
    /// agreeing measurements, and zero means there is no candidate, so the stored shift is then not
    /// read.
    /// </summary>
    private int _candFrames;

    public float LastCorrelation { get; private set; }
    public float LastShiftPxX { get; private set; }
    public float LastShiftPxY { get; private set; }
    /// <summary>
    /// Running totals that ResetState leaves untouched; GlobalRecoveries counts applied corrections
    /// whose match came from the whole-frame scan.
    /// </summary>
    public long TotalCorrections { get; private set; }
    public long GlobalRecoveries { get; private set; }
    public bool IsOccluded { get; private set; }
    public bool IsSearchingGlobal { get; private set; }

    /// <summary>
    /// Requires a non-empty template of at least 8x6, a reference box wider and taller than 0.005
    /// of the frame, and a stored top-left base corner; the other three base corners are not
    /// checked here.
    /// </summary>
    public bool HasReference(ScoreboardProfile p)
    {
        var a = p.Anchor;
        return a.ReferenceTemplateGray is { Length: > 0 }
               && a.TemplateWidth >= 8
               && a.TemplateHeight >= 6
               && a.FullFrameRefW > 0.005
               && a.FullFrameRefH > 0.005
               && a.BaseQuadTopLeft.HasValue;
    }

    /// <summary>
    /// Clears per-sequence tracking state so the next frame starts with no candidate and a local
    /// search first; the totals and the reduced-template cache are kept.
    /// </summary>
    public void ResetState()
    {
        _frameCounter = 0;
        _globalScanCounter = 0;
        _candFrames = 0;
        LastCorrelation = 0;
        LastShiftPxX = 0;
        LastShiftPxY = 0;
        IsOccluded = false;
        IsSearchingGlobal = false;
    }

    /// <summary>
    /// Builds the reference from the current frame and region and stores it on the profile's
    /// anchor; on success the current corners become the base pose that later corrections offset
    /// from. Returns false with a message when the frame is missing or too small, or the patch is
    /// too flat.
    /// </summary>
    public bool CaptureReferenceFromFullFrame(in RawVideoFrame rawFrame, ScoreboardProfile profile, out string message)
    {
        var a = profile.Anchor;
        if (rawFrame.Data == IntPtr.Zero || rawFrame.Width < 32 || rawFrame.Height < 32)
        {
            message = "Frame de cámara no disponible aún.";
            return false;
        }

        // Proyectar bbox local del ancla (a.X/Y/W/H) en espacio full-frame usando la homografía actual del scoreboard
        var hUnit = PerspectiveWarper.ComputeHomography(0, 0, 1, 0, 1, 1, 0, 1,
            profile.QuadTopLeft.X, profile.QuadTopLeft.Y, profile.QuadTopRight.X, profile.QuadTopRight.Y,
            profile.QuadBottomRight.X, profile.QuadBottomRight.Y, profile.QuadBottomLeft.X, profile.QuadBottomLeft.Y);

        // The anchor box is given in the region's unit square; each of its corners is mapped into
        // frame coordinates and the axis-aligned box around them is used, so a tilted region
        // yields a slightly larger patch.
        var p0 = ProjectPoint(hUnit, a.X, a.Y);
        var p1 = ProjectPoint(hUnit, a.X + a.Width, a.Y);
        var p2 = ProjectPoint(hUnit, a.X + a.Width, a.Y + a.Height);
        var p3 = ProjectPoint(hUnit, a.X, a.Y + a.Height);

        // Clamping keeps the box inside the frame with at least 0.02 of width and height: a
        // projected span of 0.99 to 1.2 becomes 0.98 to 1.0.
        var minX = Math.Clamp(Math.Min(Math.Min(p0.X, p1.X), Math.Min(p2.X, p3.X)), 0.0, 0.98);
        var minY = Math.Clamp(Math.Min(Math.Min(p0.Y, p1.Y), Math.Min(p2.Y, p3.Y)), 0.0, 0.98);
        var maxX = Math.Clamp(Math.Max(Math.Max(p0.X, p1.X), Math.Max(p2.X, p3.X)), minX + 0.02, 1.0);
        var maxY = Math.Clamp(Math.Max(Math.Max(p0.Y, p1.Y), Math.Max(p2.Y, p3.Y)), minY + 0.02, 1.0);

        var srcW = maxX - minX;
        var srcH = maxY - minY;

        // Template size follows the box's extent on the fine grid, bounded to 12..44 by 8..24
        // pixels; a box 0.1 by 0.08 of the frame gives 32x14.
        var tmplW = Math.Clamp((int)Math.Round(srcW * FineGridW), 12, 44);
        var tmplH = Math.Clamp((int)Math.Round(srcH * FineGridH), 8, 24);

        var tmplBuf = new byte[tmplW * tmplH];

        // Sample 2x upscale and box downsample para filtrar aliasing en plantilla
        var highRes = new byte[(tmplW * 2) * (tmplH * 2)];
        // Sampling at double size and averaging each 2x2 block means every template pixel mixes
        // four samples.
        PerspectiveWarper.SampleGrayPatch(in rawFrame, highRes, tmplW * 2, tmplH * 2, minX, minY, srcW, srcH);
        Downsample2xBox(highRes, tmplW * 2, tmplH * 2, tmplBuf, tmplW, tmplH);

        // Rechazar parches de muy bajo contraste
        double sum = 0, sumSq = 0;
        // Population variance over all template pixels, taken from the sum and the sum of squares;
        // on rejection none of the anchor's fields are changed.
        for (var i = 0; i < tmplBuf.Length; i++) { sum += tmplBuf[i]; sumSq += tmplBuf[i] * tmplBuf[i]; }
        var n = (double)tmplBuf.Length;
        var mean = sum / n;
        var variance = (sumSq / n) - (mean * mean);
        if (variance < 85.0) // Umbral de varianza (SD >= 9.2) imprescindible para fijación robusta
        {
            message = "El ancla no tiene suficiente contraste (colócala sobre un rótulo fijo como HOME/PERIOD o un logo).";
            return false;
        }

        // All reference fields are written together; the reference box is kept as its top-left
        // corner plus size, and tracking later offsets that corner by the current shift.
        a.ReferenceTemplateGray = tmplBuf;
        a.TemplateWidth = tmplW;
        a.TemplateHeight = tmplH;
        a.FullFrameRefX = minX;
        a.FullFrameRefY = minY;
        a.FullFrameRefW = srcW;
        a.FullFrameRefH = srcH;
        a.BaseQuadTopLeft = profile.QuadTopLeft;
        a.BaseQuadTopRight = profile.QuadTopRight;
        a.BaseQuadBottomRight = profile.QuadBottomRight;
        a.BaseQuadBottomLeft = profile.QuadBottomLeft;
        a.Enabled = true;

        // Clearing the cache identity makes the next tracking call rebuild the reduced template.
        _cachedTplSourceRef = null;
        ResetState();
        // Set after ResetState, which zeroes it, so a fresh reference reports a perfect match
        // until the next search.
        LastCorrelation = 1.0f;

        message = $"Ancla full-frame fijada ({tmplW}x{tmplH}) — Auto-tracking global anti-golpes activo.";
        return true;
    }

    /// <summary>
    /// Puts the region back to the stored base pose and clears tracking state; returns false with
    /// nothing changed when any base corner is missing.
    /// </summary>
    public bool RestoreBaseQuad(ScoreboardProfile profile)
    {
        var a = profile.Anchor;
        if (a.BaseQuadTopLeft is null || a.BaseQuadTopRight is null || a.BaseQuadBottomRight is null || a.BaseQuadBottomLeft is null)
            return false;
        profile.QuadTopLeft = a.BaseQuadTopLeft.Value;
        profile.QuadTopRight = a.BaseQuadTopRight.Value;
        profile.QuadBottomRight = a.BaseQuadBottomRight.Value;
        profile.QuadBottomLeft = a.BaseQuadBottomLeft.Value;
        ResetState();
        return true;
    }

    /// <summary>
    /// Handles one frame and returns true only when the region's corners were moved. Per call it
    /// predicts from the current offset, searches locally, falls back to the whole-frame scan,
    /// treats a weak match as occlusion, ignores tiny corrections, and requires a repeated
    /// measurement before moving.
    /// </summary>
    public bool TrackInFullFrameAndAdjustQuad(in RawVideoFrame rawFrame, ScoreboardProfile profile)
    {
        var a = profile.Anchor;
        if (!a.Enabled || !HasReference(profile) || rawFrame.Data == IntPtr.Zero || rawFrame.Width < 32 || rawFrame.Height < 32)
            return false;

        // Counted before the skip test, so the first call after ResetState (count 1) is skipped
        // unless a candidate or an occlusion is pending.
        _frameCounter++;

        // Procesar 1 de cada 2 frames, salvo si hay un candidato pendiente de confirmación o el ancla está ocluida
        if (_candFrames == 0 && !IsOccluded && (_frameCounter & 1) == 1)
            return false;

        var tpl = a.ReferenceTemplateGray!;
        var tw = a.TemplateWidth;
        var th = a.TemplateHeight;

        // Builds the reduced template once per reference array; later calls reuse it.
        EnsureCoarseTemplate(tpl, tw, th, a.FullFrameRefW, a.FullFrameRefH);

        // Predicción de la posición del ancla según la traslación actual del marcador
        var shiftX = profile.QuadTopLeft.X - a.BaseQuadTopLeft!.Value.X;
        var shiftY = profile.QuadTopLeft.Y - a.BaseQuadTopLeft!.Value.Y;

        // The patch is expected where the reference box was, moved by the offset already applied
        // to the region: a reference at 0.40 with the region shifted +0.05 predicts 0.45.
        var predRefX = a.FullFrameRefX + shiftX;
        var predRefY = a.FullFrameRefY + shiftY;

        // Whatever the profile asks for, the acceptance threshold stays within 0.55..0.95; the
        // whole-frame scan also demands at least 0.75.
        var minCorr = Math.Clamp(a.MinCorrelation, 0.55f, 0.95f);

        // Búsqueda fina local alrededor de la posición predicha (padding 12px en rejilla 320x180)
        var fineFound = SearchLocalPatchFine(in rawFrame, tpl, tw, th, predRefX, predRefY, a.FullFrameRefW, a.FullFrameRefH, padFinePx: 12, out var foundNormX, out var foundNormY, out var bestFineCorr);

        // Si la zona local no supera el umbral, se recurre a la búsqueda global en el frame completo
        var emergencyGlobal = false;
        if (!fineFound || bestFineCorr < minCorr)
        {
            IsSearchingGlobal = true;
            // Counts 1 and 2 scan, 3 skips, 4 scans, 5 skips; a skipped scan leaves the weak local
            // result in place, which then fails the occlusion test below.
            _globalScanCounter++;
            double gAbsNormX, gAbsNormY = 0;
            float gCorr = -1f;
            // Los dos primeros intentos son seguidos; después, uno de cada dos
            if ((_globalScanCounter <= 2 || (_globalScanCounter & 1) == 0) &&
                SearchGlobalFullFrame(in rawFrame, tpl, tw, th, a.FullFrameRefW, a.FullFrameRefH, Math.Max(minCorr, 0.75f), out gAbsNormX, out gAbsNormY, out gCorr))
            {
                foundNormX = gAbsNormX;
                foundNormY = gAbsNormY;
                bestFineCorr = gCorr;
                fineFound = true;
                // Remembered only so that GlobalRecoveries can count this match if it later leads
                // to a correction.
                emergencyGlobal = true;
            }
        }
        else
        {
            IsSearchingGlobal = false;
            _globalScanCounter = 0;
        }

        // Reported even when the match is rejected below, so callers can see how weak it was.
        LastCorrelation = bestFineCorr;

        // Oclusión: descartar el candidato pendiente
        if (!fineFound || bestFineCorr < minCorr)
        {
            IsOccluded = true;
            _candFrames = 0;
            return false;
        }

        // A good match clears occlusion and the global-search state, whichever search produced it.
        IsOccluded = false;
        IsSearchingGlobal = false;
        _globalScanCounter = 0;

        // Desplazamiento absoluto del ancla respecto a la referencia
        var absFoundShiftX = foundNormX - a.FullFrameRefX;
        var absFoundShiftY = foundNormY - a.FullFrameRefY;

        // Corrección necesaria respecto a la posición actual del marcador
        var corrDeltaX = absFoundShiftX - shiftX;
        // absFoundShift is the offset from the reference and corrDelta is what remains beyond the
        // region's current offset: reference 0.40, region shifted +0.05 and patch found at 0.47
        // give 0.07 and 0.02.
        var corrDeltaY = absFoundShiftY - shiftY;

        // Expressed in fine-grid pixels, so 0.02 of the width becomes 6.4 pixels.
        LastShiftPxX = (float)(corrDeltaX * FineGridW);
        LastShiftPxY = (float)(corrDeltaY * FineGridH);

        // 1. Zona muerta: ignorar correcciones mínimas
        if (Math.Abs(corrDeltaX) < 0.0014 && Math.Abs(corrDeltaY) < 0.0020)
        {
            // Both axes fall inside the band, about 0.45 pixels horizontally and 0.36 vertically
            // on the fine grid; dropping the candidate means a later move restarts confirmation.
            _candFrames = 0;
            return false;
        }

        // 2. Validación de movimientos sostenidos (Tilt/Pan/Zoom coherente)
        if (_candFrames > 0 && Math.Abs(absFoundShiftX - _candShiftX) < 0.015 && Math.Abs(absFoundShiftY - _candShiftY) < 0.020)
        {
            // The new measurement agrees with the candidate within 0.015 by 0.020 of the frame
            // (about 4.8 by 3.6 fine-grid pixels); the candidate keeps its first values, not the
            // latest.
            _candFrames++;
        }
        else
        {
            // A new or disagreeing measurement starts a fresh candidate and waits, so the earliest
            // move comes on the next processed frame.
            _candFrames = 1;
            _candShiftX = absFoundShiftX;
            _candShiftY = absFoundShiftY;
            return false;
        }

        // 3. Aplicación restrictiva (esperar 2 confirmaciones)
        if (_candFrames < 2)
            return false;

        // Quad absoluta con los 4 puntos desplazados a la vez (rígido) hacia la nueva pose clampada
        var dX = Math.Clamp(absFoundShiftX, -0.75, 0.75);
        var dY = Math.Clamp(absFoundShiftY, -0.75, 0.75);

        // Each corner is its base position plus the same offset, clamped to ±0.75, so the region
        // keeps its shape and corrections never pile up on the current corners; the offset is the
        // latest measurement, not the candidate's first.
        profile.QuadTopLeft = new NormalizedPoint(a.BaseQuadTopLeft!.Value.X + dX, a.BaseQuadTopLeft!.Value.Y + dY);
        profile.QuadTopRight = new NormalizedPoint(a.BaseQuadTopRight!.Value.X + dX, a.BaseQuadTopRight!.Value.Y + dY);
        profile.QuadBottomRight = new NormalizedPoint(a.BaseQuadBottomRight!.Value.X + dX, a.BaseQuadBottomRight!.Value.Y + dY);
        profile.QuadBottomLeft = new NormalizedPoint(a.BaseQuadBottomLeft!.Value.X + dX, a.BaseQuadBottomLeft!.Value.Y + dY);

        // Clearing the candidate means the next correction needs two fresh agreeing measurements.
        _candFrames = 0;
        TotalCorrections++;
        if (emergencyGlobal) GlobalRecoveries++;

        return true;
    }

    // =================================================================================
    // CORRELACIÓN ZNCC Y AJUSTE SUB-PÍXEL
    // =================================================================================

    private bool SearchLocalPatchFine(
        in RawVideoFrame rawFrame, byte[] tpl, int tw, int th,
        double expectedRefX, double expectedRefY, double refW, double refH,
        int padFinePx,
        out double foundNormX, out double foundNormY, out float bestCorr)
    {
        // Searches a window around an expected template top-left given in normalized frame
        // coordinates; the window is the template grown by padFinePx template pixels on each side
        // and sampled at template scale. On failure the outputs keep the expected position and a
        // correlation of -1.
        foundNormX = expectedRefX;
        foundNormY = expectedRefY;
        bestCorr = -1f;

        var sx = refW / tw; // tamaño normalizado de un píxel de plantilla
        var sy = refH / th;

        // With a 32x14 template and padding 12 the window is 56x38, and offsets run 0..24 on both
        // axes.
        var patchW = tw + padFinePx * 2;
        var patchH = th + padFinePx * 2;

        if (_localPatchBuf.Length < patchW * patchH)
            _localPatchBuf = new byte[patchW * patchH];

        // Parche de búsqueda en coordenadas normalizadas del frame
        var startRefX = expectedRefX - padFinePx * sx;
        var startRefY = expectedRefY - padFinePx * sy;
        var patchRefW = patchW * sx;
        var patchRefH = patchH * sy;

        // Verificar que el parche no quede fuera de los límites normalizados
        if (startRefX + patchRefW <= 0.02 || startRefX >= 0.98 || startRefY + patchRefH <= 0.02 || startRefY >= 0.98)
            return false;

        // Windows lying wholly beyond 0.02 of an edge were refused above; a window that only
        // partly overlaps the frame is still sampled.
        PerspectiveWarper.SampleGrayPatch(in rawFrame, _localPatchBuf, patchW, patchH, startRefX, startRefY, patchRefW, patchRefH);

        // Stats must be taken with the same step as the ZNCC that uses them, which is why the
        // template is measured once per step.
        ComputeTemplateStats(tpl, tw, th, step: 2, out var tMean, out var tNorm);
        // A flat template would make the ZNCC denominator close to zero.
        if (tNorm < 0.001f) return false;

        // Fase 1: Escaneo grueso con paso 2 dentro del parche
        var coarseX = padFinePx;
        var coarseY = padFinePx;
        // -2 is below any ZNCC value, so the first offset always becomes the best.
        var coarseC = -2f;

        var maxOx = patchW - tw;
        var maxOy = patchH - th;

        // Only even offsets and every second template pixel are compared, roughly a sixteenth of
        // the full work.
        for (var oy = 0; oy <= maxOy; oy += 2)
        {
            for (var ox = 0; ox <= maxOx; ox += 2)
            {
                var z = ComputeZncc(tpl, tw, th, _localPatchBuf, patchW, ox, oy, step: 2, tMean, tNorm);
                if (z > coarseC)
                {
                    coarseC = z;
                    coarseX = ox;
                    coarseY = oy;
                }
            }
        }

        // Fase 2: Refinado con paso 1 alrededor del máximo grueso
        ComputeTemplateStats(tpl, tw, th, step: 1, out var tMeanFine, out var tNormFine);
        var bestX = coarseX;
        var bestY = coarseY;
        var bestC = -2f;

        // Refinement checks offsets within ±2 of the coarse best, clamped to the valid range,
        // which also covers the odd offsets the coarse pass skipped.
        var minOy = Math.Max(0, coarseY - 2);
        var maxOyBound = Math.Min(maxOy, coarseY + 2);
        var minOx = Math.Max(0, coarseX - 2);
        var maxOxBound = Math.Min(maxOx, coarseX + 2);

        for (var oy = minOy; oy <= maxOyBound; oy++)
        {
            for (var ox = minOx; ox <= maxOxBound; ox++)
            {
                var z = ComputeZncc(tpl, tw, th, _localPatchBuf, patchW, ox, oy, step: 1, tMeanFine, tNormFine);
                if (z > bestC)
                {
                    bestC = z;
                    bestX = ox;
                    bestY = oy;
                }
            }
        }

        // Fase 3: Interpolación parabólica sub-píxel en X e Y
        var fineTx = (double)bestX;
        var fineTy = (double)bestY;

        // Needs a neighbor on each side, so a best offset on the window edge keeps its integer
        // position.
        if (bestX > 0 && bestX < maxOx)
        {
            var zL = ComputeZncc(tpl, tw, th, _localPatchBuf, patchW, bestX - 1, bestY, 1, tMeanFine, tNormFine);
            var zR = ComputeZncc(tpl, tw, th, _localPatchBuf, patchW, bestX + 1, bestY, 1, tMeanFine, tNormFine);
            // Vertex of the parabola through three scores: with 0.80, 0.90 and 0.85 on left,
            // center and right, den is -0.3 and delta +0.17, moving toward the higher right
            // neighbor; the step is capped at half a pixel.
            var den = 2f * (zL - 2f * bestC + zR);
            if (Math.Abs(den) > 1e-5f)
            {
                var delta = (zL - zR) / den;
                fineTx += Math.Clamp(delta, -0.5f, 0.5f);
            }
        }

        if (bestY > 0 && bestY < maxOy)
        {
            var zT = ComputeZncc(tpl, tw, th, _localPatchBuf, patchW, bestX, bestY - 1, 1, tMeanFine, tNormFine);
            var zB = ComputeZncc(tpl, tw, th, _localPatchBuf, patchW, bestX, bestY + 1, 1, tMeanFine, tNormFine);
            var den = 2f * (zT - 2f * bestC + zB);
            if (Math.Abs(den) > 1e-5f)
            {
                var delta = (zT - zB) / den;
                fineTy += Math.Clamp(delta, -0.5f, 0.5f);
            }
        }

        // Converts the offset back to normalized frame coordinates of the template's top-left;
        // bestCorr is the score at the integer position, not an interpolated one.
        foundNormX = startRefX + fineTx * sx;
        foundNormY = startRefY + fineTy * sy;
        bestCorr = bestC;
        return true;
    }

    private bool SearchGlobalFullFrame(
        in RawVideoFrame rawFrame, byte[] fineTpl, int fineTw, int fineTh,
        double refW, double refH, float minFineCorr,
        out double foundNormX, out double foundNormY, out float bestFineCorr)
    {
        // Scans the whole frame on the coarse grid, keeps up to four separated peaks and confirms
        // each with a small fine search; it succeeds only if the best confirmed score reaches
        // minFineCorr.
        foundNormX = 0;
        foundNormY = 0;
        bestFineCorr = -1f;

        // The reduced template needs room to slide across the 128x72 frame, so one nearly as large
        // as the grid is refused.
        if (_coarseTplW < 6 || _coarseTplH < 4 || _coarseTplW >= CoarseGridW - 2 || _coarseTplH >= CoarseGridH - 2)
            return false;

        // 1. Submuestreo del frame completo a 128x72
        PerspectiveWarper.SampleGrayPatch(in rawFrame, _coarseSubBuf, 256, 144, 0, 0, 1.0, 1.0);
        Downsample2xBox(_coarseSubBuf, 256, 144, _coarseFullBuf, CoarseGridW, CoarseGridH);

        ComputeTemplateStats(_coarseTplBuf, _coarseTplW, _coarseTplH, step: 1, out var cMean, out var cNorm);
        if (cNorm < 0.001f) return false;

        // 2. Barrido ZNCC completo conservando los 4 mejores picos separados
        Span<float> topScores = stackalloc float[4];
        Span<int> topX = stackalloc int[4];
        Span<int> topY = stackalloc int[4];

        // -2 marks an empty slot; the > -1 test below keeps empty slots out of the proximity
        // check.
        topScores[0] = -2f; topScores[1] = -2f; topScores[2] = -2f; topScores[3] = -2f;

        var maxOx = CoarseGridW - _coarseTplW;
        var maxOy = CoarseGridH - _coarseTplH;

        for (var oy = 0; oy <= maxOy; oy++)
        {
            for (var ox = 0; ox <= maxOx; ox++)
            {
                var z = ComputeZncc(_coarseTplBuf, _coarseTplW, _coarseTplH, _coarseFullBuf, CoarseGridW, ox, oy, step: 1, cMean, cNorm);
                // Scores under 0.45 never enter the list, so the scan fails quietly when nothing
                // looks similar.
                if (z < 0.45f) continue;

                var isNewPeak = true;
                for (var p = 0; p < 4; p++)
                {
                    // A score within 5 coarse pixels of a kept peak competes only with that peak,
                    // which keeps the entries at separate places.
                    if (topScores[p] > -1f && Math.Abs(topX[p] - ox) <= 5 && Math.Abs(topY[p] - oy) <= 5)
                    {
                        if (z > topScores[p])
                        {
                            topScores[p] = z;
                            topX[p] = ox;
                            topY[p] = oy;
                        }
                        isNewPeak = false;
                        break;
                    }
                }

                if (isNewPeak)
                {
                    // Otherwise it replaces the lowest slot if it beats it; empty slots hold -2,
                    // so they fill first.
                    var worstIdx = 0;
                    for (var p = 1; p < 4; p++)
                    {
                        if (topScores[p] < topScores[worstIdx]) worstIdx = p;
                    }
                    if (z > topScores[worstIdx])
                    {
                        topScores[worstIdx] = z;
                        topX[worstIdx] = ox;
                        topY[worstIdx] = oy;
                    }
                }
            }
        }

        for (var cand = 0; cand < 4; cand++)
        {
            if (topScores[cand] < 0.45f) continue;

            // The coarse offset is taken as the template's top-left in normalized coordinates and
            // refined with 6 pixels of fine padding, about 2.4 coarse pixels on each side.
            var normX = topX[cand] / (double)CoarseGridW;
            var normY = topY[cand] / (double)CoarseGridH;

            if (SearchLocalPatchFine(in rawFrame, fineTpl, fineTw, fineTh, normX, normY, refW, refH, padFinePx: 6,
                out var fineFoundX, out var fineFoundY, out var fineCorr))
            {
                // Keeps the highest fine score among the candidates regardless of threshold; the
                // threshold is applied once at the end.
                if (fineCorr > bestFineCorr)
                {
                    bestFineCorr = fineCorr;
                    foundNormX = fineFoundX;
                    foundNormY = fineFoundY;
                }
            }
        }

        return bestFineCorr >= minFineCorr;
    }

    private void EnsureCoarseTemplate(byte[] fineTpl, int fineTw, int fineTh, double refW, double refH)
    {
        // Skipped when the reduced copy already belongs to this exact array.
        if (_cachedTplSourceRef == fineTpl && _coarseTplBuf.Length > 0) return;

        // Sized from the reference box on the coarse grid and capped at 36x20; a box 0.1 by 0.08 of
        // the frame gives 13x6. One under 6x4 keeps its size and the whole-frame scan refuses it.
        _coarseTplW = Math.Clamp((int)Math.Round(refW * CoarseGridW), 1, 36);
        _coarseTplH = Math.Clamp((int)Math.Round(refH * CoarseGridH), 1, 20);

        _coarseTplBuf = new byte[_coarseTplW * _coarseTplH];

        for (var y = 0; y < _coarseTplH; y++)
        {
            // Each reduced pixel averages the block of template pixels its area covers, using
            // integer bounds, and Math.Max keeps at least one pixel per block; 32 columns into 13
            // gives column 0 the pixels 0..1 and column 1 the pixels 2..3.
            var fineYStart = (y * fineTh) / _coarseTplH;
            var fineYEnd = Math.Max(fineYStart + 1, ((y + 1) * fineTh) / _coarseTplH);
            var outOff = y * _coarseTplW;

            for (var x = 0; x < _coarseTplW; x++)
            {
                var fineXStart = (x * fineTw) / _coarseTplW;
                var fineXEnd = Math.Max(fineXStart + 1, ((x + 1) * fineTw) / _coarseTplW);

                var sum = 0;
                var count = 0;
                for (var fy = fineYStart; fy < fineYEnd && fy < fineTh; fy++)
                {
                    var rowOff = fy * fineTw;
                    for (var fx = fineXStart; fx < fineXEnd && fx < fineTw; fx++)
                    {
                        sum += fineTpl[rowOff + fx];
                        count++;
                    }
                }

                _coarseTplBuf[outOff + x] = (byte)(count > 0 ? sum / count : 0);
            }
        }

        _cachedTplSourceRef = fineTpl;
    }

    private static void Downsample2xBox(byte[] src, int srcW, int srcH, byte[] dst, int dstW, int dstH)
    {
        // Averages each 2x2 block with rounding (adding 2 before dividing by 4); for an odd source
        // size the last row or column is reused instead of reading past it.
        for (var y = 0; y < dstH; y++)
        {
            var srcY = y * 2;
            var rowOff = srcY * srcW;
            var rowOffNext = Math.Min(srcY + 1, srcH - 1) * srcW;
            var outOff = y * dstW;

            for (var x = 0; x < dstW; x++)
            {
                var srcX = x * 2;
                var srcXNext = Math.Min(srcX + 1, srcW - 1);

                var p1 = src[rowOff + srcX];
                var p2 = src[rowOff + srcXNext];
                var p3 = src[rowOffNext + srcX];
                var p4 = src[rowOffNext + srcXNext];

                dst[outOff + x] = (byte)((p1 + p2 + p3 + p4 + 2) >> 2);
            }
        }
    }

    /// <summary>
    /// Applies a 3x3 homography stored row-major as nine values, with perspective division; a
    /// near-zero divisor returns the input point unchanged.
    /// </summary>
    private static NormalizedPoint ProjectPoint(double[] H, double x, double y)
    {
        var den = H[6] * x + H[7] * y + H[8];
        if (Math.Abs(den) < 1e-9)
            return new NormalizedPoint(x, y);

        return new NormalizedPoint(
            (H[0] * x + H[1] * y + H[2]) / den,
            (H[3] * x + H[4] * y + H[5]) / den);
    }

    /// <summary>
    /// Mean, and the root of the summed squared deviations, over every step-th pixel in both
    /// directions; norm is not divided by the count, which matches how ComputeZncc forms its
    /// denominator.
    /// </summary>
    private static void ComputeTemplateStats(byte[] tpl, int tw, int th, int step, out float mean, out float norm)
    {
        var sum = 0f;
        var count = 0;
        for (var y = 0; y < th; y += step)
        {
            var rowOff = y * tw;
            for (var x = 0; x < tw; x += step)
            {
                sum += tpl[rowOff + x];
                count++;
            }
        }
        mean = count > 0 ? sum / count : 0f;

        var sumSq = 0f;
        for (var y = 0; y < th; y += step)
        {
            var rowOff = y * tw;
            for (var x = 0; x < tw; x += step)
            {
                var diff = tpl[rowOff + x] - mean;
                sumSq += diff * diff;
            }
        }
        norm = MathF.Sqrt(sumSq);
    }

    /// <summary>
    /// Zero-mean normalized correlation of the template against the search buffer at offset (ox,
    /// oy) with row stride sw, sampling every step-th pixel; results lie in -1..1, and a flat
    /// search area returns -1 so it never wins. The caller keeps the template inside the buffer.
    /// </summary>
    private static float ComputeZncc(byte[] tpl, int tw, int th, byte[] search, int sw, int ox, int oy, int step, float tMean, float tNorm)
    {
        var sSum = 0f;
        var count = 0;
        for (var y = 0; y < th; y += step)
        {
            var rowOff = (oy + y) * sw + ox;
            for (var x = 0; x < tw; x += step)
            {
                sSum += search[rowOff + x];
                count++;
            }
        }
        // Count is zero only for an empty template.
        if (count == 0) return -1f;
        var sMean = sSum / count;

        var dot = 0f;
        var sSumSq = 0f;
        for (var y = 0; y < th; y += step)
        {
            var tRow = y * tw;
            var sRow = (oy + y) * sw + ox;
            for (var x = 0; x < tw; x += step)
            {
                var dt = tpl[tRow + x] - tMean;
                var ds = search[sRow + x] - sMean;
                dot += dt * ds;
                sSumSq += ds * ds;
            }
        }

        var denom = tNorm * MathF.Sqrt(sSumSq);
        if (denom <= 0.001f) return -1f;
        return dot / denom;
    }
}
