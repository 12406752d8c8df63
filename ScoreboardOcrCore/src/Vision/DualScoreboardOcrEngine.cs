/*
 * Turns a straightened BGRA scoreboard frame into one raw reading per enabled region. For each
 * region it builds a single-channel image, thresholds it into a 0/1 mask and then takes one of
 * three routes: it counts lit pixels or dot slots for indicators, splits a clock into two digit
 * groups at a ':' or '.' gap, or reads the digits of a plain number one by one. Each digit box
 * becomes a normalized 16×24 vector that is scored against built-in and learned templates; if
 * auto-learning is on, glyphs unlike any learned one are added to the profile. State kept between
 * frames includes one previous gray buffer per region for motion measurement, the learned template
 * cache, the glyphs found in the last frame and the preview mask of the region under inspection.
 */
using ScoreboardOcr.Core.Models;
using System;
using System.Collections.Generic;

namespace ScoreboardOcr.Core.Vision;

/// <summary>
/// Motor OCR Dual Scoreboard.
///
/// Implementa:
///   - Extracción de máscara binaria por canal de color (RED/GREEN/AMBER_YELLOW/BLUE_WHITE/INVERTED).
///   - Umbral automático de brillo o numérico manual.
///   - Segmentación horizontal de dígitos por proyección de columnas.
///   - Reconocimiento de reloj MM:SS / SS.D por separadores entre dígitos.
///   - Normalización a 16×24 y clasificación por similitud coseno (L2-norm).
///   - Autoaprendizaje de fuentes nuevas con deduplicación de muestras.
///   - Exportación de máscara de inspección (BGRA) para la vista previa del panel.
/// </summary>
public sealed partial class DualScoreboardOcrEngine
{
    // ──────────────────────────────────────────────────────────────────────────
    // Parámetros de diseño
    // ──────────────────────────────────────────────────────────────────────────
    public const int MaxLearnedCatalogSize = 150;
    /// <summary>
    /// Minimum cosine similarity to an existing learned template at which a candidate glyph counts
    /// as already known and is not added. Because TryRegisterNovelGlyph compares L2-normalized
    /// bipolar vectors, 1.0 means an identical mask.
    /// </summary>
    public const float NovelGlyphSimilarityThreshold = 0.945f;

    /// <summary>
    /// Holds the previous frame's gray pixels for each region, keyed by FieldRoiConfig.UniqueId. A
    /// buffer is replaced, and the frame treated as the first one, whenever the region's pixel area
    /// changes.
    /// </summary>
    private readonly Dictionary<string, byte[]> _prevGrayBuffers = new(StringComparer.Ordinal);

    /// <summary>
    /// When true, any digit glyph produced while processing through a profile can be appended to
    /// that profile's LearnedGlyphs by TryRegisterNovelGlyph.
    /// </summary>
    public bool AutoLearningModeEnabled { get; set; } = false;
    /// <summary>
    /// Used to pick the inspected region only when InspectedFieldKey is null or empty. In that case
    /// every region whose Field matches passes, and the one processed last decides the preview.
    /// </summary>
    public ScoreboardFieldType? InspectedField { get; set; }
    public string? InspectedFieldKey { get; set; }
    /// <summary>
    /// InspectedFieldKey takes precedence over InspectedField. When the key is set, only the region
    /// with that exact UniqueId (ordinal comparison) feeds the preview and the digit features.
    /// </summary>
    private bool IsInspected(FieldRoiConfig roi) =>
        string.IsNullOrEmpty(InspectedFieldKey)
            ? InspectedField == roi.Field
            : string.Equals(InspectedFieldKey, roi.UniqueId, StringComparison.Ordinal);

    // Máscara binaria (BGRA) de la última trama procesada, lista para la vista previa del panel.
    public byte[] InspectedBinaryBgra { get; private set; } = Array.Empty<byte>();
    /// <summary>
    /// Width and height of InspectedBinaryBgra, set together with it in ExportInspectionPreview.
    /// The buffer holds InspectedWidth × InspectedHeight × 4 bytes.
    /// </summary>
    public int InspectedWidth { get; private set; }
    public int InspectedHeight { get; private set; }

    // Vector 16x24 y miniatura del último dígito del campo inspeccionado en la última trama
    // (null si ese campo no dio ninguna caja de dígito).
    public float[]? LastInspectedDigitFeatures { get; private set; }
    public byte[]? LastInspectedDigitMask { get; private set; }

    // Caracteres individuales detectados en la última trama procesada. Se vacía y repuebla en cada
    // frame: permite mostrar un vivo dato de lo que el OCR está leyendo en vez de solo el último learn.
    private readonly List<CapturedSlotGlyph> _lastFrameGlyphs = new();
    /// <summary>
    /// Read-only view of the glyphs captured while processing. The overload of ProcessAllFields
    /// that takes a profile clears it; the public single-field overload only appends to it.
    /// </summary>
    public IReadOnlyList<CapturedSlotGlyph> LastFrameGlyphs => _lastFrameGlyphs;

    // ──────────────────────────────────────────────────────────────────────────
    // Cache de plantillas de reconocimiento (built-in + custom)
    // ──────────────────────────────────────────────────────────────────────────
    private readonly List<(int Digit, float[] Vec)> _builtInTemplates = new();
    /// <summary>
    /// Learned templates as bipolar, L2-normalized vectors. Entries come from ReloadCustomGlyphs or
    /// from TryRegisterNovelGlyph, and every entry is compared against when deciding whether a
    /// glyph is new.
    /// </summary>
    private readonly List<(string Id, int Digit, bool IsVerified, float[] Vec)> _customTemplates = new();

    /// <summary>
    /// Built-in templates are built once, so classification has reference vectors before any
    /// learned glyph is loaded.
    /// </summary>
    public DualScoreboardOcrEngine()
    {
        BuildBuiltInTemplates();
    }

    /// <summary>
    /// Replaces the whole learned cache, which is also the set TryRegisterNovelGlyph checks new
    /// glyphs against.
    /// </summary>
    public void ReloadCustomGlyphs(IEnumerable<LearnedGlyphSample> customSamples)
    {
        _customTemplates.Clear();
        foreach (var sample in customSamples)
        {
            // Digit -1 is accepted, so samples with no assigned digit still take part in the
            // duplicate check. Anything outside -1..9 is dropped.
            if (sample.Digit is < -1 or > 9)
            {
                continue;
            }

            // A 384-byte 16×24 mask is preferred and turned into a bipolar vector. Otherwise 384
            // float features are thresholded at half their maximum. Samples with neither are
            // skipped.
            if (sample.Mask16x24 is { Length: 384 })
            {
                _customTemplates.Add((sample.Id, sample.Digit, sample.IsUserVerified, BuildBipolarVector(sample.Mask16x24)));
            }
            else if (sample.Features16x24 is { Length: 384 })
            {
                _customTemplates.Add((sample.Id, sample.Digit, sample.IsUserVerified, BuildBipolarFromFeatures(sample.Features16x24)));
            }
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Procesador principal por campo
    // ──────────────────────────────────────────────────────────────────────────

    public List<RawFieldReading> ProcessAllFields(
        byte[] rectifiedBgra, int boardW, int boardH,
        ScoreboardProfile profile, out bool newGlyphsAutoAdded)
    {
        // The flag is only ever set to true by glyph registration during this call, so callers can
        // persist the profile when it comes back true.
        newGlyphsAutoAdded = false;
        _lastFrameGlyphs.Clear();
        LastInspectedDigitFeatures = null;
        LastInspectedDigitMask = null;
        var readings = new List<RawFieldReading>(profile.Fields.Count);

        // A buffer smaller than boardW × boardH × 4 bytes yields an empty list, and no region is
        // read.
        if (rectifiedBgra.Length < boardW * boardH * 4)
        {
            return readings;
        }

        // Disabled regions add no entry, so the returned list is not index-aligned with
        // profile.Fields. The loop runs over a copy, because the UI thread may add or remove a
        // custom field while a frame is being read.
        foreach (var roi in profile.Fields.ToArray())
        {
            if (!roi.Enabled)
            {
                continue;
            }

            readings.Add(ProcessSingleField(rectifiedBgra, boardW, boardH, roi, profile, ref newGlyphsAutoAdded));
        }

        return readings;
    }

    public List<RawFieldReading> ProcessAllFields(byte[] rectifiedBgra, int boardW, int boardH, ScoreboardProfile profile)
    {
        // Runs the same path and discards the auto-learn flag. With a profile present, learning
        // can still add glyphs to it.
        return ProcessAllFields(rectifiedBgra, boardW, boardH, profile, out _);
    }

    /// <summary>
    /// Passes no profile, so auto-learning never runs and _lastFrameGlyphs is not cleared first.
    /// </summary>
    public RawFieldReading ProcessSingleField(byte[] rectifiedBgra, int boardW, int boardH, FieldRoiConfig roi)
    {
        var dummy = false;
        return ProcessSingleField(rectifiedBgra, boardW, boardH, roi, null, ref dummy);
    }

    private RawFieldReading ProcessSingleField(
        byte[] rectifiedBgra, int boardW, int boardH,
        FieldRoiConfig roi, ScoreboardProfile? profile, ref bool newGlyphsAutoAdded)
    {
        var reading = ProcessSingleFieldCore(rectifiedBgra, boardW, boardH, roi, profile, ref newGlyphsAutoAdded);

        // Only custom regions get CustomKey and CustomKind copied onto the reading; the
        // with-expression makes a modified copy.
        if (!roi.IsCustom)
        {
            return reading;
        }

        return reading with { CustomKey = roi.CustomKey, CustomKind = roi.CustomKind };
    }

    /// <summary>
    /// Steps run in a fixed order: crop and channel extraction with motion measurement, threshold,
    /// optional slant correction and dilation, then indicator, low-contrast, clock or digit
    /// handling. Every route returns a RawFieldReading and never returns null.
    /// </summary>
    private RawFieldReading ProcessSingleFieldCore(
        byte[] rectifiedBgra, int boardW, int boardH,
        FieldRoiConfig roi, ScoreboardProfile? profile, ref bool newGlyphsAutoAdded)
    {
        // 1) Espacio ROI.
        int rx = Math.Clamp((int)Math.Round(roi.X * boardW), 0, boardW - 2);
        // Fractional coordinates become pixels. Example: boardW 1000 with X 0.1 and Width 0.2
        // gives rx 100 and rw 200. The origin is kept at least 2 pixels from the far edge, and
        // size is at least 4 pixels but limited to what remains, even when that is less.
        int ry = Math.Clamp((int)Math.Round(roi.Y * boardH), 0, boardH - 2);
        int rw = Math.Min(Math.Max((int)Math.Round(roi.Width * boardW), 4), boardW - rx);
        int rh = Math.Min(Math.Max((int)Math.Round(roi.Height * boardH), 4), boardH - ry);
        int area = rw * rh;

        // 2) Buffer de escala de grises + extracción de canal.
        var gray = new byte[area];
        bool firstFrame = false;
        var roiKey = roi.UniqueId;
        // A missing buffer, or one whose area no longer matches, counts as a first frame. On a
        // first frame totalDiff stays 0 and no clock motion is measured.
        if (!_prevGrayBuffers.TryGetValue(roiKey, out var prevGray) || prevGray.Length != area)
        {
            prevGray = new byte[area];
            _prevGrayBuffers[roiKey] = prevGray;
            firstFrame = true;
        }

        bool isUnifiedClock = roi.Field == ScoreboardFieldType.GameClock ||
                              (roi.IsCustom && roi.CustomKind == CustomParameterKind.ClockTimer);
        // The loop below overwrites prevGray with the current frame. The clock path needs the old
        // values, so it gets this copy; without it, the clock's motion comparison would be against
        // the current frame and always give zero.
        var prevCopy = isUnifiedClock && !firstFrame ? (byte[])prevGray.Clone() : null;
        long totalDiff = 0;
        byte minGray = 255, maxGray = 0;

        for (int y = 0; y < rh; y++)
        {
            int srcRow = (ry + y) * boardW + rx;
            int dstRow = y * rw;
            for (int x = 0; x < rw; x++)
            {
                // The addition is done before the shift, so si = (srcRow + x) × 4, the byte offset
                // of the pixel's blue channel.
                int si = srcRow + x << 2;
                int b = rectifiedBgra[si], g = rectifiedBgra[si + 1], r = rectifiedBgra[si + 2];
                // A lit indicator on the Auto channel uses the brightest of R, G and B, so a lamp
                // of any colour reads bright. Every other case goes through ExtractChannel.
                byte grayValue = (roi.Mode == OcrRecognitionMode.IndicatorLit && roi.Channel == ColorChannelFilter.Auto)
                    ? (byte)Math.Max(r, Math.Max(g, b))
                    : ExtractChannel(r, g, b, roi.Channel);

                int dIdx = dstRow + x;
                gray[dIdx] = grayValue;
                if (!firstFrame)
                {
                    totalDiff += Math.Abs(grayValue - prevGray[dIdx]);
                }

                prevGray[dIdx] = grayValue;

                if (grayValue < minGray)
                {
                    minGray = grayValue;
                }
                if (grayValue > maxGray)
                {
                    maxGray = grayValue;
                }
            }
        }

        // Mean absolute change per pixel, scaled to 0..1. Example: 100 pixels that each changed by
        // 51 give 5100 / 25500 = 0.2.
        float temporalDifference = area > 0 ? totalDiff / (area * 255.0f) : 0.0f;

        // 3) Umbral global (minGray + 0.48*spread).
        int spread = maxGray - minGray;
        // Example: min 20 and max 220 give spread 200 and threshold 20 + 96 = 116. The automatic
        // value is held within 45..235; a manual threshold is used unchanged.
        byte threshold = roi.AutoThreshold
            ? (byte)Math.Clamp(minGray + (int)(spread * 0.48f), 45, 235)
            : roi.ManualThreshold;

        // 4) Máscara binaria para dígito/reloj segmentado.
        var mask = new byte[area];
        // Slant correction applies only to the mask. The gray buffer used by the indicator paths
        // and the clock motion check stays unshifted.
        bool needsSlant = Math.Abs(roi.ItalicSlant) > 0.01f;
        float centerR = rh * 0.5f;

        for (int y = 0; y < rh; y++)
        {
            // Rows above the vertical centre sample further left for a positive slant and rows
            // below sample further right, clamped to the region. Example: rh 20 and slant 0.2 give
            // shift 2 at y = 0, so mask x reads gray x − 2.
            float shift = needsSlant ? (centerR - y) * roi.ItalicSlant : 0.0f;
            int rOfs = y * rw;

            for (int x = 0; x < rw; x++)
            {
                int srcX = needsSlant ? Math.Clamp((int)Math.Round(x - shift), 0, rw - 1) : x;
                // Below a spread of 42 the mask stays empty whatever the threshold, so
                // low-contrast regions never produce false digits.
                mask[rOfs + x] = (gray[rOfs + srcX] >= threshold && spread >= 42) ? (byte)1 : (byte)0;
            }
        }

        // 5) Dilatación de píxeles para LEDs dispersos.
        if (roi.DilateRadius > 0)
        {
            // The radius is held to 1 or 2 whatever is configured. Each output pixel is lit if any
            // pixel in its square neighbourhood is lit.
            mask = Dilate(mask, rw, rh, Math.Clamp(roi.DilateRadius, 1, 2));
        }

        // 6) Evaluación de indicadores específicos.
        if (roi.Mode == OcrRecognitionMode.IndicatorLit ||
            (roi.IsCustom && roi.CustomKind == CustomParameterKind.Indicator))
        {
            // Indicators are judged on the gray buffer with their own thresholds. The digit mask
            // built above is not used here, and the preview shows the indicator's own lit mask.
            var (isLit, litCount, litMask) = EvaluateLitIndicator(gray, rw, rh,
                minGray, maxGray, roi.AutoThreshold, roi.ManualThreshold);

            if (IsInspected(roi))
            {
                ExportInspectionPreview(litMask, rw, rh, null);
            }

            // Value is 1 or 0 with fixed confidence 0.98. An unlit lamp is marked for review, and
            // LitPixels carries the raw lit-pixel count.
            return new RawFieldReading(roi.Field, isLit ? 1 : 0, 0.98f, temporalDifference,
                IsBlank: !isLit, DetectedDigitCount: isLit ? 1 : 0, LitPixels: litCount, Contrast: spread);
        }

        if (roi.Mode == OcrRecognitionMode.IndicatorDots ||
            (roi.IsCustom && roi.CustomKind == CustomParameterKind.DotCounter))
        {
            if (IsInspected(roi))
            {
                ExportInspectionPreview(mask, rw, rh, null);
            }

            // The slot count is at least 1. A result of 0 lit dots is flagged for review.
            int dotCount = EvaluateIndicatorDots(gray, rw, rh, Math.Max(1, roi.MaxIndicatorDots), minGray, maxGray,
                roi.AutoThreshold, roi.ManualThreshold);
            return new RawFieldReading(roi.Field, dotCount, 0.96f, temporalDifference,
                IsBlank: dotCount == 0, DetectedDigitCount: dotCount, LitPixels: 0, Contrast: spread);
        }

        // Validación básica de contraste.
        if (spread < 42)
        {
            // Reaching here means the mask is empty, because of the same 42 limit used when it was
            // built. The reading is null and needs review.
            if (IsInspected(roi))
            {
                ExportInspectionPreview(mask, rw, rh, null);
            }

            return new RawFieldReading(roi.Field, null, 0.90f, temporalDifference, IsBlank: true);
        }

        // 7) Reloj unificado de marcador: MM:SS o SS.D en un solo campo.
        if (isUnifiedClock)
        {
            // When no clone exists (first frame) the current buffer is passed, but the first-frame
            // flag makes the clock path skip the motion comparison.
            return ProcessUnifiedGameClock(
                mask,
                gray,
                prevCopy ?? prevGray,
                firstFrame,
                rw,
                rh,
                roi,
                profile,
                ref newGlyphsAutoAdded);
        }

        // 8) Segmentación de dígitos por ranuras de brillo cero.
        int maxDigitsScan = Math.Clamp(roi.MaxDigits, 1, 4);
        // A plain number reads 1 to 4 boxes, whatever MaxDigits is set to.
        var digitBoxes = SegmentDigitsByProjection(mask, rw, rh, maxDigitsScan);

        if (IsInspected(roi))
        {
            ExportInspectionPreview(mask, rw, rh, digitBoxes);
        }

        if (digitBoxes.Count == 0)
        {
            return new RawFieldReading(roi.Field, null, 0.85f, temporalDifference, IsBlank: true);
        }

        // 9) Clasificación individual por dígito.
        int compositeValue = 0;
        int validClassifiedCount = 0;
        float sumClassConfidence = 0f;

        for (int di = 0; di < digitBoxes.Count; di++)
        {
            var box = digitBoxes[di];
            // The same classifier serves every mode. It returns the best digit, its similarity,
            // the normalized features, the 16×24 thumbnail and an error flag.
            var (classified, similarity, feat16x24, thumb16x24, isErr) = ClassifyDigitBox(mask, rw, rh, box, roi.Mode);

            if (feat16x24 is not null && thumb16x24 is not null)
            {
                if (IsInspected(roi))
                {
                    LastInspectedDigitFeatures = feat16x24;
                    LastInspectedDigitMask = thumb16x24;
                }

                // Multi-digit regions label each glyph with a 1-based position, for example "Home
                // [2]". Single digits use the plain display name.
                string source = digitBoxes.Count > 1 ? $"{roi.DisplayName} [{di + 1}]" : roi.DisplayName;
                var capturedGlyph = new CapturedSlotGlyph
                {
                    Field = roi.Field,
                    SourceLabel = source,
                    RecognizedDigit = isErr ? -1 : classified,
                    Confidence = similarity,
                    Mask16x24 = thumb16x24,
                    Features16x24 = feat16x24
                };
                _lastFrameGlyphs.Add(capturedGlyph);

                // Auto-aprendizaje de muestras nuevas (solo con imagen estable)
                if (AutoLearningModeEnabled && profile is not null && temporalDifference < 0.08f)
                {
                    if (TryRegisterNovelGlyph(profile, capturedGlyph))
                    {
                        newGlyphsAutoAdded = true;
                    }
                }
            }

            // Valid digits are concatenated in box order. Example: 2, 7 gives 27. A failed box is
            // skipped rather than holding a place, so 1, error, 3 gives 13.
            if (!isErr && classified >= 0)
            {
                compositeValue = (compositeValue * 10) + classified;
                validClassifiedCount++;
                sumClassConfidence += similarity;
            }
        }

        if (validClassifiedCount == 0)
        {
            return new RawFieldReading(roi.Field, null, 0.0f, temporalDifference, IsBlank: true);
        }

        // Confidence is the mean similarity of the accepted digits only. DetectedDigitCount reports how
        // many were accepted.
        float meanConf = sumClassConfidence / validClassifiedCount;
        return new RawFieldReading(roi.Field, compositeValue, meanConf, temporalDifference,
            IsBlank: false, DetectedDigitCount: validClassifiedCount, LitPixels: 0, Contrast: 0);
    }

    /// <summary>
    /// Splits the recognised digits into a left and a right group at the most likely ':' or '.'
    /// gap. Range rules then decide between minutes:seconds and seconds with a decimal. The fourth
    /// reading value here is motion measured only to the right of the separator.
    /// </summary>
    private RawFieldReading ProcessUnifiedGameClock(
        byte[] mask,
        byte[] gray,
        byte[] prevGray,
        bool isFirstFrame,
        int w,
        int h,
        FieldRoiConfig roi,
        ScoreboardProfile? profile,
        ref bool newGlyphsAutoAdded)
    {
        var glyphBoxes = SegmentDigitsByProjection(mask, w, h, 4);

        // Fewer than two boxes cannot form a clock, so the result is a null reading flagged for
        // review.
        if (glyphBoxes.Count < 2)
        {
            if (IsInspected(roi))
            {
                ExportInspectionPreview(mask, w, h, glyphBoxes);
            }

            return new RawFieldReading(roi.Field, null, 0f, 0f, true, DetectedDigitCount: glyphBoxes.Count, LitPixels: 0, Contrast: 0);
        }

        var glyphs = new List<SegmentedDigitBox>(glyphBoxes.Count);
        var glyphDigits = new List<int>(glyphBoxes.Count);
        float confidenceSum = 0f;

        for (int gi = 0; gi < glyphBoxes.Count; gi++)
        {
            var box = glyphBoxes[gi];
            var (classified, similarity, feat16x24, thumb16x24, isErr) = ClassifyDigitBox(mask, w, h, box, roi.Mode);

            if (feat16x24 is not null && thumb16x24 is not null)
            {
                if (IsInspected(roi))
                {
                    LastInspectedDigitFeatures = feat16x24;
                    LastInspectedDigitMask = thumb16x24;
                }

                var capturedGlyph = new CapturedSlotGlyph
                {
                    Field = roi.Field,
                    SourceLabel = $"{roi.DisplayName} [{gi + 1}]",
                    RecognizedDigit = isErr ? -1 : classified,
                    Confidence = similarity,
                    Mask16x24 = thumb16x24,
                    Features16x24 = feat16x24
                };
                _lastFrameGlyphs.Add(capturedGlyph);

                // Unlike plain numbers, clock glyphs are offered for learning without a check on
                // image stability.
                if (AutoLearningModeEnabled && profile is not null &&
                    TryRegisterNovelGlyph(profile, capturedGlyph))
                {
                    newGlyphsAutoAdded = true;
                }
            }

            // Only successfully classified glyphs are kept, so the box and digit lists stay
            // parallel and the separator search works on accepted glyphs only.
            if (!isErr && classified >= 0)
            {
                glyphs.Add(box);
                glyphDigits.Add(classified);
                confidenceSum += similarity;
            }
        }

        int count = glyphDigits.Count;
        if (count < 2)
        {
            if (IsInspected(roi))
            {
                ExportInspectionPreview(mask, w, h, glyphs);
            }

            return new RawFieldReading(roi.Field, null, 0f, 0f, true, DetectedDigitCount: count, LitPixels: 0, Contrast: 0);
        }

        // Only the gaps after the first or second accepted glyph are tried, and never one that
        // leaves the right group empty. Example: 4 digits give first = 1 and last = 1, so only the
        // 2|2 split. 3 digits allow 1|2 and 2|1. 2 digits allow only 1|1.
        int lastCandidateIndex = Math.Min(count - 2, 1);
        int first = Math.Max(0, count - 3);
        int unifiedSep = -1;
        bool sepIsPoint = false;       // separador '.' (solo píxeles en la mitad inferior)
        bool sepIsColon = false;       // separador ':' (píxeles alineados arriba y abajo)
        int unifiedSepScore = -1;
        int fallbackSep = first;
        int fallbackScore = int.MinValue;

        for (int sep = first; sep <= lastCandidateIndex; sep++)
        {
            var left = glyphs[sep];
            var right = glyphs[sep + 1];
            int valleyStart = left.MaxX + 1;
            int valleyEnd = right.MinX - 1;
            int gap = right.MinX - left.MaxX;
            int gapCenterOffset = Math.Abs(((left.MaxX + right.MinX) / 2) - (w / 2));
            // The fallback prefers wide gaps near the region's centre. Example: gap 6 with a
            // centre 4 pixels off gives 18 − 4 = 14.
            int candidateFallbackScore = (gap * 3) - gapCenterOffset;

            if (candidateFallbackScore > fallbackScore)
            {
                fallbackScore = candidateFallbackScore;
                fallbackSep = sep;
            }

            // Glyphs that touch or overlap leave no columns to inspect, but they still competed
            // for the fallback above.
            if (valleyEnd < valleyStart)
            {
                continue;
            }

            int valleyY0 = Math.Min(left.MinY, right.MinY);
            int valleyY1 = Math.Max(left.MaxY, right.MaxY);
            // The vertical extent covers both neighbours and is at least 10 pixels. Two bands are
            // inspected in the gap: an upper one from 8% to 48% of that extent and a lower one
            // from 52% to 8% past the bottom.
            int spanH = Math.Max(10, valleyY1 - valleyY0 + 1);
            int upperY0 = Math.Clamp(valleyY0 + (int)(spanH * 0.08f), 0, h - 1);
            int upperY1 = Math.Clamp(valleyY0 + (int)(spanH * 0.48f), 0, h - 1);
            int lowerY0 = Math.Clamp(valleyY0 + (int)(spanH * 0.52f), 0, h - 1);
            int lowerY1 = Math.Clamp(valleyY1 + (int)(spanH * 0.08f), 0, h - 1);

            int upperLit = 0, lowerLit = 0;
            double upperXSum = 0, lowerXSum = 0;

            for (int y = upperY0; y <= upperY1; y++)
            {
                int row = y * w;
                for (int x = valleyStart; x <= valleyEnd; x++)
                {
                    if (mask[row + x] != 0)
                    {
                        upperLit++;
                        upperXSum += x;
                    }
                }
            }

            for (int y = lowerY0; y <= lowerY1; y++)
            {
                int row = y * w;
                for (int x = valleyStart; x <= valleyEnd; x++)
                {
                    if (mask[row + x] != 0)
                    {
                        lowerLit++;
                        lowerXSum += x;
                    }
                }
            }

            double centroidDelta = upperLit > 0 && lowerLit > 0
                ? Math.Abs((upperXSum / upperLit) - (lowerXSum / lowerLit))
                : 999;

            // ':' needs at least 2 lit pixels in each band, with column centroids no more than 3.5
            // pixels apart. '.' is any gap with 2 or more lit pixels in the lower band that did
            // not qualify as ':'.
            bool hasColon = upperLit >= 2 && lowerLit >= 2 && centroidDelta <= 3.5;
            bool hasPointSep = !hasColon && lowerLit >= 2;

            if (!hasColon && !hasPointSep)
            {
                continue;
            }

            // A colon outranks any point (200 against 100), and lit pixels and a wider gap break
            // ties. Example: a colon with 6 + 6 pixels and gap 5 scores 222.
            int score = (hasColon ? 200 : 100) + upperLit + lowerLit + (gap * 2);
            if (score > unifiedSepScore)
            {
                unifiedSepScore = score;
                unifiedSep = sep;
                sepIsColon = hasColon;
                sepIsPoint = hasPointSep;
            }
        }

        if (unifiedSep < 0)
        {
            // With no separator pixels found, the gap with the best width-and-centring score is
            // used.
            unifiedSep = fallbackSep;
        }

        int leftValue = 0;
        // Left and right digits are joined into integers. Example: split after index 1 of 1,2,3,4
        // gives 12 and 34.
        for (int pi = 0; pi <= unifiedSep; pi++)
        {
            leftValue = (leftValue * 10) + glyphDigits[pi];
        }

        int rightValue = 0;
        int rightDigitCount = count - 1 - unifiedSep;
        for (int pi = unifiedSep + 1; pi < count; pi++)
        {
            rightValue = (rightValue * 10) + glyphDigits[pi];
        }

        bool isSeconds, hasPoint;
        int mm;
        int ssOrWhole;
        int? deciDigit;
        string layoutNote;

        // The layout is chosen in order. One right digit with left ≤ 59 means SS.D (2,4 | 5 gives
        // 24.5). Then a colon with two right digits, left ≤ 20 and right ≤ 59 means MM:SS. Then a
        // '.' means SS.D or SS.CC. Then an out-of-range value decides. Otherwise the reading is
        // MM:SS.
        if (rightDigitCount == 1 && leftValue <= 59)
        {
            isSeconds = true; hasPoint = true; mm = 0; ssOrWhole = leftValue;
            deciDigit = Math.Clamp(rightValue, 0, 9);
            layoutNote = sepIsPoint ? "SS.D por '.'" : "SS.D (1 díg der.)";
        }
        else if (sepIsColon && rightDigitCount == 2 && leftValue <= 20 && rightValue <= 59)
        {
            isSeconds = false; hasPoint = false; mm = leftValue; ssOrWhole = rightValue;
            deciDigit = null;
            layoutNote = "MM:SS por ':'";
        }
        else if (sepIsPoint && leftValue <= 59)
        {
            isSeconds = true; hasPoint = true; mm = 0; ssOrWhole = leftValue;
            // Two or more right digits are read as hundredths, and only their tens digit is kept.
            // Example: 45 | 67 gives 45 with decimal 6.
            deciDigit = rightDigitCount >= 2
                ? Math.Clamp(rightValue / 10, 0, 9)
                : Math.Clamp(rightValue, 0, 9);
            layoutNote = rightDigitCount >= 2 ? "SS.CC por '.'" : "SS.D por '.'";
        }
        else if (leftValue > 20 || rightValue > 59)
        {
            if (leftValue <= 59)
            {
                isSeconds = true; hasPoint = true; mm = 0; ssOrWhole = leftValue;
                deciDigit = Math.Clamp(rightValue / 10, 0, 9);
                layoutNote = "SS.CC (rango >20/>59)";
            }
            else
            {
                isSeconds = false; hasPoint = false; mm = leftValue; ssOrWhole = Math.Clamp(rightValue, 0, 59);
                deciDigit = null;
                layoutNote = "MM:SS (2 díg der.)";
            }
        }
        else
        {
            isSeconds = false; hasPoint = false; mm = leftValue; ssOrWhole = Math.Clamp(rightValue, 0, 59);
            deciDigit = null;
            layoutNote = "MM:SS (2 díg der.)";
        }

        // Motion is summed from the first glyph right of the separator to the region's right edge.
        // These columns change most as the clock runs, and the result becomes the reading's
        // temporal value.
        int motionStartX = Math.Clamp(glyphs[unifiedSep + 1].MinX, 0, w - 1);
        long unifiedDiff = 0;
        int unifiedCount = 0;
        if (!isFirstFrame)
        {
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = motionStartX; x < w; x++)
                {
                    unifiedDiff += Math.Abs(gray[row + x] - prevGray[row + x]);
                    unifiedCount++;
                }
            }
        }

        float sepDiffNorm = unifiedCount > 0 ? unifiedDiff / (float)(unifiedCount * 255) : 0f;

        if (IsInspected(roi))
        {
            // The preview draws a marker column midway between the glyphs on either side of the
            // chosen separator.
            int separatorX = (glyphs[unifiedSep].MaxX + glyphs[unifiedSep + 1].MinX) / 2;
            ExportInspectionPreview(mask, w, h, glyphs, separatorX);
        }

        int compositeValue = isSeconds ? ssOrWhole : (mm * 100) + ssOrWhole;

        return new RawFieldReading(
            roi.Field,
            compositeValue,
            confidenceSum / count,
            sepDiffNorm,
            IsBlank: false,
            DetectedDigitCount: count,
            LitPixels: 0,
            Contrast: 0,
            ClockMinutes: mm,
            ClockSeconds: ssOrWhole,
            ClockTenths: deciDigit,
            ClockIsSubMinute: hasPoint,
            ClockFormatHint: layoutNote);
    }

    /// <summary>
    /// Decides from the mask alone whether a box looks like a separator or decoration rather than a
    /// digit. It does so by finding vertical runs of lit rows, where short blank gaps are bridged
    /// and long ones split the box into segments.
    /// </summary>
    private static bool IsVerticalSeparatorOrLogo(byte[] mask, int stride, SegmentedDigitBox b, int roiMaxH)
    {
        int boxH = b.Height;
        if (boxH <= 4)
        {
            return true;
        }

        // A narrow box (width under 34% of its height) with nothing lit in its middle third is
        // rejected outright; a colon's two dots look like this.
        if (b.Width < boxH * 0.34f)
        {
            int innerY0 = b.MinY + (int)(boxH * 0.34f);
            int innerY1 = b.MinY + (int)(boxH * 0.66f);
            int midVerticalPix = 0;
            for (int y = innerY0; y <= innerY1; y++)
            {
                int row = y * stride;
                for (int x = b.MinX; x <= b.MaxX; x++)
                {
                    midVerticalPix += mask[row + x];
                }
            }

            if (midVerticalPix == 0)
            {
                return true;
            }
        }

        // Blank gaps of up to maxGap rows are merged into the current run. Example: roiMaxH 40
        // gives maxGap 2, so a 2-row hole inside a stroke does not split it.
        int maxGap = Math.Max(2, roiMaxH / 16);
        int segmentCount = 0;
        int longestInternalGap = 0;

        int filledRows = 0;
        int maxFilledRun = 0;
        int currentFilledRun = 0;
        int currentInternalGap = 0;
        bool inSegment = false;

        for (int y = b.MinY; y <= b.MaxY; y++)
        {
            int row = y * stride;
            bool filledRow = false;
            for (int x = b.MinX; x <= b.MaxX; x++)
            {
                if (mask[row + x] != 0)
                {
                    filledRow = true;
                    break;
                }
            }

            if (filledRow)
            {
                filledRows++;
                if (!inSegment)
                {
                    // A gap is recorded as internal only when a later lit row starts a new
                    // segment, so blank rows after the last segment never count.
                    if (segmentCount > 0 && currentInternalGap > longestInternalGap)
                    {
                        longestInternalGap = currentInternalGap;
                    }

                    inSegment = true;
                    segmentCount++;
                    currentFilledRun = 1;
                    currentInternalGap = 0;
                }
                else
                {
                    if (currentInternalGap > 0)
                    {
                        currentFilledRun += currentInternalGap;
                        currentInternalGap = 0;
                    }

                    currentFilledRun++;
                }

                if (currentFilledRun > maxFilledRun)
                {
                    maxFilledRun = currentFilledRun;
                }
            }
            else
            {
                if (segmentCount > 0)
                {
                    currentInternalGap++;
                    if (inSegment && currentInternalGap > maxGap)
                    {
                        inSegment = false;
                    }
                }
            }
        }

        int minSepSpanRequired = Math.Max(4, (int)(roiMaxH * 0.1f));
        float fillRatio = (float)filledRows / boxH;

        // Example with roiMaxH 40: the minimum gap is 4 and runs are limited to 16 or 15. Two
        // 6-row dots 10 rows apart form 2 segments with gap 10, longest run 6 and fill 12/22 ≈
        // 0.55, so the box is rejected as a separator.
        if (segmentCount >= 3 && longestInternalGap >= minSepSpanRequired && maxFilledRun <= (int)(roiMaxH * 0.4f))
        {
            return true;
        }

        if (segmentCount >= 2 && longestInternalGap >= minSepSpanRequired && maxFilledRun <= (int)(roiMaxH * 0.38f) && fillRatio <= 0.66f)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shrinks a search window to the lit pixels it contains. The starting bounds are inverted, so
    /// a window with no lit pixel yields zero or negative Width and Height and LitPixels 0, which
    /// callers must check.
    /// </summary>
    private static SegmentedDigitBox ComputeTightBox(byte[] mask, int stride, int x0, int x1, int y0, int y1)
    {
        int minX = x1;
        int maxX = x0 - 1;
        int minY = y1;
        int maxY = y0 - 1;
        int litPixels = 0;

        for (int y = y0; y <= y1; y++)
        {
            int row = y * stride;
            for (int x = x0; x <= x1; x++)
            {
                if (mask[row + x] != 0)
                {
                    litPixels++;
                    if (x < minX)
                    {
                        minX = x;
                    }

                    if (x > maxX)
                    {
                        maxX = x;
                    }

                    if (y < minY)
                    {
                        minY = y;
                    }

                    if (y > maxY)
                    {
                        maxY = y;
                    }
                }
            }
        }

        return new SegmentedDigitBox
        {
            MinX = minX,
            MaxX = maxX,
            MinY = minY,
            MaxY = maxY,
            LitPixels = litPixels
        };
    }

    /// <summary>
    /// Inclusive pixel bounds in region coordinates, so a single lit pixel has Width and Height 1.
    /// </summary>
    private struct SegmentedDigitBox
    {
        public int MinX;
        public int MaxX;
        public int MinY;
        public int MaxY;
        public int LitPixels;
        public int Width => MaxX - MinX + 1;
        public int Height => MaxY - MinY + 1;
    }

    /// <summary>
    /// Adds a glyph to the profile and the cache unless it is full or too similar to a learned one;
    /// forceAdd skips both checks. Only learned templates are checked, not built-in ones, so an
    /// empty cache accepts the first glyph.
    /// </summary>
    public bool TryRegisterNovelGlyph(ScoreboardProfile profile, CapturedSlotGlyph candidate, bool forceAdd = false)
    {
        if (candidate.Features16x24.Length != 384 || candidate.Mask16x24.Length != 384)
        {
            return false;
        }

        // The duplicate test and the stored template use the bipolar form of the 0..255 thumbnail,
        // matching what ReloadCustomGlyphs builds from Mask16x24.
        var normVec = BuildBipolarVector(candidate.Mask16x24);

        if (!forceAdd)
        {
            if (profile.LearnedGlyphs.Count >= MaxLearnedCatalogSize)
            {
                return false;
            }

            float maxSimilarityFound = FindMaxSimilarity(normVec);
            if (maxSimilarityFound >= NovelGlyphSimilarityThreshold)
            {
                return false;
            }
        }

        // An unrecognised glyph (−1) is stored under digit 0, while OriginalOcrDigit keeps −1 and
        // IsUserVerified starts false.
        int targetDigit = candidate.RecognizedDigit is >= 0 and <= 9
            ? candidate.RecognizedDigit
            : 0;

        var sample = new LearnedGlyphSample
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Digit = targetDigit,
            OriginalOcrDigit = candidate.RecognizedDigit,
            OriginalConfidence = candidate.Confidence,
            IsUserVerified = false,
            SourceField = candidate.SourceLabel,
            Mask16x24 = (byte[])candidate.Mask16x24.Clone(),
            Features16x24 = (float[])candidate.Features16x24.Clone()
        };

        profile.LearnedGlyphs.Add(sample);
        // The cache entry is appended directly, so later glyphs in the same frame are already
        // compared against this one.
        _customTemplates.Add((sample.Id, sample.Digit, sample.IsUserVerified, normVec));
        return true;
    }

    /// <summary>
    /// Similarity starts at 0, so negative cosines never count and an empty cache returns 0.
    /// </summary>
    private float FindMaxSimilarity(float[] normVec)
    {
        float best = 0.0f;
        foreach (var (_, _, _, tvec) in _customTemplates)
        {
            float sim = DotProduct(normVec, tvec);
            if (sim > best)
            {
                best = sim;
            }
        }

        return best;
    }

    private static float[] BuildBipolarVector(byte[] mask16x24)
    {
        var src = new float[mask16x24.Length];
        for (int i = 0; i < mask16x24.Length; i++)
        {
            // Maps 0 to −1 and 255 to +1 before normalizing, so unlit cells count against a match
            // instead of being ignored. Example: 127.5 would map to 0.
            src[i] = (mask16x24[i] / 127.5f) - 1.0f;
        }

        return NormalizeL2(src);
    }

    /// <summary>Arma un vector {-1,+1} desde features float[384] en [0,1] (píxel alto = 1, fondo = -1).</summary>
    private static float[] BuildBipolarFromFeatures(float[] feat)
    {
        float max = 0.0f;
        foreach (var x in feat)
        {
            if (x > max) max = x;
        }

        // Cells at or above half the strongest value become +1, the rest −1. An all-zero input
        // uses 0.5, giving an all −1 vector.
        float softThreshold = max > 0.00001f ? max * 0.5f : 0.5f;
        var src = new float[feat.Length];
        for (int i = 0; i < feat.Length; i++)
        {
            src[i] = feat[i] >= softThreshold ? 1.0f : -1.0f;
        }

        return NormalizeL2(src);
    }

    /// <summary>
    /// Over two L2-normalized vectors this is their cosine similarity. Only the shorter length is
    /// used if lengths differ.
    /// </summary>
    private static float DotProduct(float[] a, float[] b)
    {
        float sum = 0;
        int len = Math.Min(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            sum += a[i] * b[i];
        }
        return sum;
    }

    /// <summary>
    /// Returns the lit fraction of a sub-rectangle given as fractions of a box. Example: bw 10, rx0
    /// 0.2 and rx1 0.8 cover columns bx+2 to bx+7. Each range is at least one pixel, and mask
    /// values must be 0 or 1 for the result to be a fraction.
    /// </summary>
    private static float SampleDensity(byte[] mask, int stride,
        int bx, int by, int bw, int bh,
        float rx0, float ry0, float rx1, float ry1)
    {
        int sx0 = bx + (int)Math.Floor(rx0 * bw);
        int sx1 = Math.Max(sx0 + 1, bx + (int)Math.Ceiling(rx1 * bw));
        int sy0 = by + (int)Math.Floor(ry0 * bh);
        int sy1 = Math.Max(sy0 + 1, by + (int)Math.Ceiling(ry1 * bh));

        int hits = 0, total = 0;
        for (int y = sy0; y < sy1; y++)
        {
            int row = y * stride;
            for (int x = sx0; x < sx1; x++)
            {
                hits += mask[row + x];
                total++;
            }
        }

        return total > 0 ? (float)hits / total : 0.0f;
    }

    private static (float[] Features, byte[] Thumb) Extract16x24FeaturesAndThumbnail(byte[] mask, int stride,
        int bx, int by, int bw, int bh)
    {
        var feat = new float[384];
        var thumb = new byte[384];

        // Narrow glyphs are centred in a wider virtual box so that a 1 is not stretched to full
        // width. Example: bw 6 and bh 30 give sourceW 17 and padX 5.
        int sourceW = Math.Max(bw, (int)Math.Round(bh * 0.56f));
        int padX = (sourceW - bw) / 2;

        for (int gy = 0; gy < 24; gy++)
        {
            int row0 = by + (gy * bh) / 24;
            int row1 = Math.Max(row0 + 1, by + ((gy + 1) * bh) / 24);

            for (int gx = 0; gx < 16; gx++)
            {
                int col0 = ((gx * sourceW) / 16) - padX;
                int col1 = Math.Max(col0 + 1, (((gx + 1) * sourceW) / 16) - padX);

                int hits = 0;
                int count = 0;
                for (int y = row0; y < row1; y++)
                {
                    int rOfs = y * stride;
                    for (int x = col0; x < col1; x++)
                    {
                        // Padding cells count in the total but never hit, so padding lowers
                        // density. Hits assume mask values of 0 or 1.
                        count++;
                        if (x < 0 || x >= bw)
                        {
                            continue;
                        }

                        hits += mask[rOfs + bx + x];
                    }
                }

                float v = count > 0 ? (float)hits / count : 0.0f;
                int idx = (gy * 16) + gx;
                feat[idx] = v;
                // The thumbnail keeps density as 0..255 before normalization. The features are
                // L2-normalized and never negative, unlike the bipolar learned vectors.
                thumb[idx] = (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);
            }
        }

        return (NormalizeL2(feat), thumb);
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Clasificación de caracteres basada en plantillas — raw score por dígito
    // ──────────────────────────────────────────────────────────────────────────

    private void ComputeBuiltInTemplateScores(float[] normVec, Span<float> scores)
    {
        // Keeps the best similarity per digit across its built-in variants. scores needs at least
        // 10 slots, and digits with only negative similarity stay at 0.
        scores.Clear();
        foreach (var (digit, tvec) in _builtInTemplates)
        {
            float sim = DotProduct(normVec, tvec);
            if (sim > scores[digit])
            {
                scores[digit] = sim;
            }
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Utilidades matemáticas y color channel extracts
    // ──────────────────────────────────────────────────────────────────────────

    private static float[] NormalizeL2(float[] src)
    {
        double sumSq = 0;
        foreach (var value in src)
        {
            sumSq += value * value;
        }

        float[] normalized = new float[src.Length];
        // An all-zero input comes back as all zeros, so its dot product with any template is 0.
        if (sumSq > 1e-8)
        {
            float invNorm = (float)(1.0 / Math.Sqrt(sumSq));
            for (int i = 0; i < src.Length; i++)
            {
                normalized[i] = src[i] * invNorm;
            }
        }

        return normalized;
    }

    private static (bool IsLit, int LitPixels, byte[] Mask) EvaluateLitIndicator(byte[] gray, int w, int h,
        byte minVal, byte maxVal, bool autoThresh, byte manualThresh)
    {
        int len = w * h;
        var mask = new byte[len];
        int spread = maxVal - minVal;

        // Guardacontraste: sin al menos spread >= 52 sobre un maxVal >= 105, es escena apagada o translúcida
        if (autoThresh)
        {
            // With automatic thresholding, a dim or flat region is unlit before any counting.
            // Manual mode skips this guard.
            if (spread < 52 || maxVal < 105)
            {
                return (false, 0, mask);
            }
        }

        byte threshold = autoThresh
            ? (byte)Math.Clamp(minVal + (int)(spread * 0.52f), 80, 225)
            : manualThresh;

        int litCount = 0;
        for (int i = 0; i < len; i++)
        {
            if (gray[i] >= threshold)
            {
                mask[i] = 1;
                litCount++;
            }
        }

        // At least 5 pixels or 0.5% of the area must be lit. Example: 40×20 = 800 pixels gives
        // 800/200 = 4, so 5 are needed.
        int minLitPix = Math.Max(5, len / 200);
        return (litCount >= minLitPix, litCount, mask);
    }

    private static int EvaluateIndicatorDots(byte[] gray, int w, int h, int maxDots, byte minVal, byte maxVal,
        bool autoThresh, byte manualThresh)
    {
        int spread = maxVal - minVal;
        if (autoThresh && spread < 48)
        {
            return 0;
        }

        byte threshold = autoThresh
            ? (byte)Math.Clamp(minVal + (int)(spread * 0.52f), 70, 230)
            : manualThresh;

        int litCount = 0;
        // The region is split into maxDots equal-width slots, each counted on its own. Example: w
        // 90, h 20 and 3 dots give 30×20 = 600-pixel slots, each needing 33 lit pixels.
        for (int i = 0; i < maxDots; i++)
        {
            int dx0 = (i * w) / maxDots;
            int dx1 = ((i + 1) * w) / maxDots;
            int slotArea = Math.Max(1, (dx1 - dx0) * h);
            int slotLit = 0;

            for (int y = 0; y < h; y++)
            {
                int rOfs = y * w;
                for (int x = dx0; x < dx1; x++)
                {
                    if (gray[rOfs + x] >= threshold)
                    {
                        slotLit++;
                    }
                }
            }

            if (slotLit >= Math.Max(3, slotArea / 18))
            {
                litCount++;
            }
        }

        return litCount;
    }

    private static byte ExtractChannel(int r, int g, int b, ColorChannelFilter filter)
    {
        return filter switch
        {
            ColorChannelFilter.RedLed => (byte)Math.Clamp(r - ((g + b) / 3), 0, 255),
            ColorChannelFilter.AmberYellowLed => (byte)Math.Clamp(((r + g) / 2) - (b * 4 / 5), 0, 255),
            ColorChannelFilter.GreenLed => (byte)Math.Clamp(g - ((r + b) / 3), 0, 255),
            ColorChannelFilter.BlueWhite => (byte)Math.Clamp((b + g + r) / 3, 0, 255),
            ColorChannelFilter.InvertedDarkOnLight => (byte)(255 - (((r * 77) + (g * 150) + (b * 29)) >> 8)),
            _ => (byte)(((r * 77) + (g * 150) + (b * 29)) >> 8),
        };
    }

    private static byte[] Dilate(byte[] src, int w, int h, int radius)
    {
        var res = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            int y0 = Math.Max(0, y - radius);
            int y1 = Math.Min(h - 1, y + radius);
            for (int x = 0; x < w; x++)
            {
                int x0 = Math.Max(0, x - radius);
                int x1 = Math.Min(w - 1, x + radius);

                byte hit = 0;
                // The search stops at the first lit neighbour, since the output pixel cannot
                // change after that.
                for (int yy = y0; yy <= y1 && hit == 0; yy++)
                {
                    int rOfs = yy * w;
                    for (int xx = x0; xx <= x1; xx++)
                    {
                        if (src[rOfs + xx] != 0)
                        {
                            hit = 1;
                            break;
                        }
                    }
                }

                res[(y * w) + x] = hit;
            }
        }
        return res;
    }

    /// <summary>
    /// Rebuilds the preview as opaque BGRA. The lit mask is drawn bright green on a dark
    /// background, then an optional separator column and cyan box outlines go on top. The result
    /// replaces the previous preview with this region's dimensions.
    /// </summary>
    private void ExportInspectionPreview(byte[] mask, int w, int h, List<SegmentedDigitBox>? boxes, int separatorX = -1)
    {
        byte[] bgra = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            bool isLit = mask[i] != 0;
            bgra[i * 4] = isLit ? (byte)110 : (byte)24; // B
            bgra[(i * 4) + 1] = isLit ? (byte)255 : (byte)18; // G
            bgra[(i * 4) + 2] = isLit ? (byte)60 : (byte)18; // R
            bgra[(i * 4) + 3] = 255;
        }

        if (separatorX >= 0 && separatorX < w)
        {
            for (int y = 0; y < h; y++)
            {
                int p = ((y * w) + separatorX) * 4;
                bgra[p] = 0; // B
                bgra[p + 1] = 196; // G
                bgra[p + 2] = 255; // R
                bgra[p + 3] = 255;
            }
        }

        if (boxes is not null)
        {
            foreach (var b in boxes)
            {
                for (int x = Math.Max(0, b.MinX); x <= Math.Min(w - 1, b.MaxX); x++)
                {
                    SetCyan(bgra, w, h, x, b.MinY);
                    SetCyan(bgra, w, h, x, b.MaxY);
                }

                for (int y = Math.Max(0, b.MinY); y <= Math.Min(h - 1, b.MaxY); y++)
                {
                    SetCyan(bgra, w, h, b.MinX, y);
                    SetCyan(bgra, w, h, b.MaxX, y);
                }
            }
        }

        InspectedBinaryBgra = bgra;
        InspectedWidth = w;
        InspectedHeight = h;
    }

    /// <summary>
    /// Pixels outside the image are ignored, so boxes touching the edge draw only partly.
    /// </summary>
    private static void SetCyan(byte[] bgra, int w, int h, int x, int y)
    {
        if (x < 0 || x >= w || y < 0 || y >= h)
        {
            return;
        }

        int p = ((y * w) + x) * 4;
        bgra[p] = 255; // B
        bgra[p + 1] = 212; // G
        bgra[p + 2] = 0; // R
        bgra[p + 3] = 255;
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Baseline synthetic reference templates
    // ──────────────────────────────────────────────────────────────────────────
    private void BuildBuiltInTemplates()
    {
        // Each row uses 5 bits, with the leftmost column in bit 4, as read by Add5x7Template.
        ushort[][] classic5x7Masks = new ushort[][]
        {
            new ushort[] { 0x0E, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0E }, // 0
            new ushort[] { 0x04, 0x0C, 0x04, 0x04, 0x04, 0x04, 0x0E }, // 1
            new ushort[] { 0x0E, 0x11, 0x01, 0x06, 0x08, 0x10, 0x1F }, // 2
            new ushort[] { 0x0E, 0x11, 0x01, 0x06, 0x01, 0x11, 0x0E }, // 3
            new ushort[] { 0x02, 0x06, 0x0A, 0x12, 0x1F, 0x02, 0x02 }, // 4
            new ushort[] { 0x1F, 0x10, 0x1E, 0x01, 0x01, 0x11, 0x0E }, // 5
            new ushort[] { 0x0E, 0x10, 0x1E, 0x11, 0x11, 0x11, 0x0E }, // 6
            new ushort[] { 0x1F, 0x01, 0x02, 0x04, 0x08, 0x08, 0x08 }, // 7
            new ushort[] { 0x0E, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x0E }, // 8
            new ushort[] { 0x0E, 0x11, 0x11, 0x0F, 0x01, 0x01, 0x0E }, // 9
        };

        ushort[][] seg7Masks = new ushort[][]
        {
            new ushort[] { 0x1F, 0x11, 0x11, 0x11, 0x11, 0x11, 0x1F }, // 0
            new ushort[] { 0x06, 0x0E, 0x06, 0x06, 0x06, 0x06, 0x06 }, // 1
            new ushort[] { 0x1F, 0x01, 0x01, 0x1F, 0x10, 0x10, 0x1F }, // 2
            new ushort[] { 0x1F, 0x01, 0x01, 0x0F, 0x01, 0x01, 0x1F }, // 3
            new ushort[] { 0x11, 0x11, 0x11, 0x1F, 0x01, 0x01, 0x01 }, // 4
            new ushort[] { 0x1F, 0x10, 0x10, 0x1F, 0x01, 0x01, 0x1F }, // 5
            new ushort[] { 0x1F, 0x10, 0x10, 0x1F, 0x11, 0x11, 0x1F }, // 6
            new ushort[] { 0x1F, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01 }, // 7
            new ushort[] { 0x1F, 0x11, 0x11, 0x1F, 0x11, 0x11, 0x1F }, // 8
            new ushort[] { 0x1F, 0x11, 0x11, 0x1F, 0x01, 0x11, 0x0E }, // 9
        };

        // Each digit gets three templates from different styles. Classification keeps the best
        // score per digit across them.
        for (int digit = 0; digit <= 9; digit++)
        {
            Add5x7Template(digit, classic5x7Masks[digit]);
            Add5x7Template(digit, seg7Masks[digit]);
            AddSevenSegSyntheticTemplate(digit);
        }
    }

    private static readonly byte[] CanonicalSegMasks = new byte[]
    {
        0b0111111, // 0: ABCDEF
        0b0000110, // 1: BC
        0b1011011, // 2: ABDEG
        0b1001111, // 3: ABCDG
        0b1100110, // 4: BCFG
        0b1101101, // 5: ACDFG
        0b1111101, // 6: ACDEFG
        0b0000111, // 7: ABC
        0b1111111, // 8: ABCDEFG
        0b1101111, // 9: ABCDFG
    };

    /// <summary>
    /// Scales a 5-column, 7-row bitmap to 20×28 by nearest neighbour, so each source cell covers
    /// 4×4 pixels. It then crops to the lit bounds and extracts features the same way as live
    /// glyphs.
    /// </summary>
    private void Add5x7Template(int digit, ushort[] rows)
    {
        byte[] temp = new byte[20 * 28];
        int minX = 20, maxX = -1, minY = 28, maxY = -1;

        for (int ty = 0; ty < 28; ty++)
        {
            int srcRow = (ty * 7) / 28;
            for (int tx = 0; tx < 20; tx++)
            {
                int srcCol = (tx * 5) / 20;
                if ((rows[srcRow] & (1 << (4 - srcCol))) != 0)
                {
                    temp[(ty * 20) + tx] = 1;
                    if (tx < minX)
                    {
                        minX = tx;
                    }

                    if (tx > maxX)
                    {
                        maxX = tx;
                    }

                    if (ty < minY)
                    {
                        minY = ty;
                    }

                    if (ty > maxY)
                    {
                        maxY = ty;
                    }
                }
            }
        }

        if (maxX >= minX && maxY >= minY)
        {
            var (feat16x24, _) = Extract16x24FeaturesAndThumbnail(temp, 20, minX, minY, maxX - minX + 1, maxY - minY + 1);
            _builtInTemplates.Add((digit, feat16x24));
        }
    }

    /// <summary>
    /// Draws a seven-segment digit on a 24×40 canvas with 4-pixel strokes. Bit i of the digit's
    /// entry in CanonicalSegMasks selects the segment named in the comment under test i. Features
    /// then come from the lit bounds, as for live glyphs.
    /// </summary>
    private void AddSevenSegSyntheticTemplate(int digit)
    {
        byte[] mask = new byte[24 * 40];

        void Fill(int x, int y, int bw, int bh)
        {
            // Rectangles are clipped to the canvas, so any segment reaching past an edge is simply
            // cut off.
            for (int yy = Math.Max(0, y); yy < Math.Min(40, y + bh); yy++)
            {
                for (int xx = Math.Max(0, x); xx < Math.Min(24, x + bw); xx++)
                {
                    mask[(yy * 24) + xx] = 1;
                }
            }
        }

        byte activeMask = CanonicalSegMasks[digit];
        int segThickness = 4;
        int segLenV = 20;

        if ((activeMask & (1 << 0)) != 0)
        {
            Fill(segThickness, 0, 24 - (2 * segThickness), segThickness); // top
        }

        if ((activeMask & (1 << 1)) != 0)
        {
            Fill(24 - segThickness, segThickness, segThickness, segLenV - segThickness); // top right
        }

        if ((activeMask & (1 << 2)) != 0)
        {
            Fill(24 - segThickness, segLenV + (segThickness / 2), segThickness, segLenV - segThickness); // bot right
        }

        if ((activeMask & (1 << 3)) != 0)
        {
            Fill(segThickness, 40 - segThickness, 24 - (2 * segThickness), segThickness); // bot
        }

        if ((activeMask & (1 << 4)) != 0)
        {
            Fill(0, segLenV + (segThickness / 2), segThickness, segLenV - segThickness); // bot left
        }

        if ((activeMask & (1 << 5)) != 0)
        {
            Fill(0, segThickness, segThickness, segLenV - segThickness); // top left
        }

        if ((activeMask & (1 << 6)) != 0)
        {
            Fill(segThickness, segLenV - (segThickness / 2), 24 - (2 * segThickness), segThickness); // center
        }

        int minX = 24, maxX = -1, minY = 40, maxY = -1;
        for (int y = 0; y < 40; y++)
        {
            for (int x = 0; x < 24; x++)
            {
                if (mask[(y * 24) + x] != 0)
                {
                    if (x < minX)
                    {
                        minX = x;
                    }

                    if (x > maxX)
                    {
                        maxX = x;
                    }

                    if (y < minY)
                    {
                        minY = y;
                    }

                    if (y > maxY)
                    {
                        maxY = y;
                    }
                }
            }
        }

        if (maxX >= minX && maxY >= minY)
        {
            var (feat16x24, _) = Extract16x24FeaturesAndThumbnail(mask, 24, minX, minY, maxX - minX + 1, maxY - minY + 1);
            _builtInTemplates.Add((digit, feat16x24));
        }
    }
}
