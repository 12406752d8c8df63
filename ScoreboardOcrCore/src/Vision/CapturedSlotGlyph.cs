/*
 * Holds one captured digit glyph as init-only data, pairing the recognized value and its
 * confidence with the glyph's mask and feature arrays.
 */
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.Core.Vision
{
    public sealed class CapturedSlotGlyph
    {
        public ScoreboardFieldType Field { get; init; }
        public string SourceLabel { get; init; } = string.Empty;
        public int RecognizedDigit { get; init; }
        public float Confidence { get; init; }

        /// <summary>
        /// Both arrays start empty rather than null when they are not set at creation.
        /// </summary>
        public byte[] Mask16x24 { get; init; } = Array.Empty<byte>();
        public float[] Features16x24 { get; init; } = Array.Empty<float>();
    }
}
