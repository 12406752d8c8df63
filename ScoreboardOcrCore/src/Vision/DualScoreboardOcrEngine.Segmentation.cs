/*
 * Splits a region's 0/1 mask into digit boxes and reads one digit from each box. Segmentation
 * projects the mask onto its columns, cuts it at empty columns, shrinks every run to its lit
 * pixels and drops ':' and '.' blobs, logos and small noise, so a separator is left in the gap
 * between boxes for the clock path to find. Classification turns a box into the 16×24 features
 * and thumbnail, then asks three judges: the learned glyphs the user verified (a close match wins,
 * and one labelled −1 means "not a digit"), a seven-segment decode of the box and the built-in
 * templates. The region's recognition mode decides which of the last two leads.
 */
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.Core.Vision;

public sealed partial class DualScoreboardOcrEngine
{
    /// <summary>
    /// In AutoHybrid, a seven-segment decode overrides the best template when its own template
    /// score is within this margin of the best one, i.e. when the templates are not decisive. On
    /// the simulator the LED near-ties (8/3, 9/3) are within 0.022, while the decode of the
    /// graphic 5×7 font, where it disagrees, trails the templates by 0.076 or more.
    /// </summary>
    private const float SegmentDecodeTieMargin = 0.04f;

    /// <summary>Below this similarity a box is not taken as a digit.</summary>
    private const float MinDigitSimilarity = 0.5f;

    /// <summary>
    /// Devuelve las cajas de dígito ordenadas de izquierda a derecha, sin solaparse y como mucho
    /// maxDigits. Runs shorter than 30% of the region height ('.', specks) and separator or logo
    /// blobs (':') are dropped, never merged into a neighbour. When more runs remain than
    /// maxDigits, the ones with the most lit pixels are kept.
    /// </summary>
    private List<SegmentedDigitBox> SegmentDigitsByProjection(byte[] mask, int w, int h, int maxDigits)
    {
        var boxes = new List<SegmentedDigitBox>();
        int minHeight = Math.Max(3, (int)(h * 0.3f));

        int runStart = -1;
        for (int x = 0; x <= w; x++)
        {
            bool litColumn = false;
            if (x < w)
            {
                for (int y = 0; y < h; y++)
                {
                    if (mask[(y * w) + x] != 0)
                    {
                        litColumn = true;
                        break;
                    }
                }
            }

            if (litColumn)
            {
                if (runStart < 0)
                {
                    runStart = x;
                }

                continue;
            }

            if (runStart < 0)
            {
                continue;
            }

            // Una columna vacía (o el borde derecho) cierra el tramo [runStart, x - 1].
            var box = ComputeTightBox(mask, w, runStart, x - 1, 0, h - 1);
            runStart = -1;
            if (box.LitPixels == 0 || box.Height < minHeight || IsVerticalSeparatorOrLogo(mask, w, box, h))
            {
                continue;
            }

            boxes.Add(box);
        }

        if (boxes.Count > maxDigits)
        {
            boxes.Sort((a, b) => b.LitPixels.CompareTo(a.LitPixels));
            boxes.RemoveRange(maxDigits, boxes.Count - maxDigits);
            boxes.Sort((a, b) => a.MinX.CompareTo(b.MinX));
        }

        return boxes;
    }

    /// <summary>
    /// Reads one box. Learned glyphs the user verified, at or above NovelGlyphSimilarityThreshold,
    /// win outright; unverified ones serve only the duplicate check. Then
    /// LedSevenSegment trusts the segment decode first, GraphicFont the templates, and AutoHybrid
    /// takes the templates unless the decode names a digit whose template score nearly ties the
    /// best. Similarity is the winning score clamped to [0, 1]; a box under MinDigitSimilarity, or
    /// matched to a learned glyph labelled −1, comes back as an error with its features kept so it
    /// can still be learned.
    /// </summary>
    private (int Digit, float Similarity, float[]? Features16x24, byte[]? Thumb16x24, bool IsError)
        ClassifyDigitBox(byte[] mask, int w, int h, SegmentedDigitBox box, OcrRecognitionMode mode)
    {
        if (box.LitPixels <= 0 || box.Width <= 0 || box.Height <= 0)
        {
            return (-1, 0f, null, null, true);
        }

        var (features, thumb) = Extract16x24FeaturesAndThumbnail(mask, w, box.MinX, box.MinY, box.Width, box.Height);

        // 1) Glifos aprendidos y verificados: el más parecido manda si supera el umbral de novedad.
        if (_customTemplates.Count > 0)
        {
            var bipolar = BuildBipolarVector(thumb);
            int learnedDigit = -1;
            float learnedBest = float.MinValue;
            foreach (var (_, digit, isVerified, vec) in _customTemplates)
            {
                if (!isVerified) continue;
                float sim = DotProduct(bipolar, vec);
                if (sim > learnedBest)
                {
                    learnedBest = sim;
                    learnedDigit = digit;
                }
            }

            if (learnedBest >= NovelGlyphSimilarityThreshold)
            {
                return (learnedDigit, Math.Clamp(learnedBest, 0f, 1f), features, thumb, learnedDigit < 0);
            }
        }

        // 2) Plantillas integradas y decodificación de 7 segmentos.
        Span<float> scores = stackalloc float[10];
        ComputeBuiltInTemplateScores(features, scores);
        int best = 0;
        for (int d = 1; d < 10; d++)
        {
            if (scores[d] > scores[best])
            {
                best = d;
            }
        }

        int segDigit = mode == OcrRecognitionMode.GraphicFont ? -1 : DecodeSevenSegment(mask, w, box);
        int chosen = best;
        if (segDigit >= 0 &&
            (mode == OcrRecognitionMode.LedSevenSegment || scores[segDigit] >= scores[best] - SegmentDecodeTieMargin))
        {
            chosen = segDigit;
        }

        float similarity = Math.Clamp(scores[chosen], 0f, 1f);
        bool isError = similarity < MinDigitSimilarity;
        return (isError ? -1 : chosen, similarity, features, thumb, isError);
    }

    /// <summary>
    /// Reads the seven segments from the lit density of a zone per segment (bit0 = a … bit6 = g)
    /// and returns the digit whose CanonicalSegMasks entry matches exactly, or −1. A box narrower
    /// than 30% of its height is a lone right-hand stroke and reads as 1.
    /// </summary>
    private static int DecodeSevenSegment(byte[] mask, int stride, SegmentedDigitBox b)
    {
        if (b.Width < b.Height * 0.3f)
        {
            return 1;
        }

        // Zonas (x0, y0, x1, y1) relativas a la caja: a, b, c, d, e, f, g.
        ReadOnlySpan<float> zones = stackalloc float[]
        {
            0.30f, 0.00f, 0.70f, 0.15f, // a
            0.75f, 0.20f, 1.00f, 0.40f, // b
            0.75f, 0.60f, 1.00f, 0.80f, // c
            0.30f, 0.85f, 0.70f, 1.00f, // d
            0.00f, 0.60f, 0.25f, 0.80f, // e
            0.00f, 0.20f, 0.25f, 0.40f, // f
            0.30f, 0.42f, 0.70f, 0.58f, // g
        };

        int segs = 0;
        for (int s = 0; s < 7; s++)
        {
            float density = SampleDensity(mask, stride, b.MinX, b.MinY, b.Width, b.Height,
                zones[s * 4], zones[(s * 4) + 1], zones[(s * 4) + 2], zones[(s * 4) + 3]);
            if (density >= 0.3f)
            {
                segs |= 1 << s;
            }
        }

        return Array.IndexOf(CanonicalSegMasks, (byte)segs);
    }
}
