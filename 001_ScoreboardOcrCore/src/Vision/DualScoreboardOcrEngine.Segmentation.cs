// TEMPORARY PLACEHOLDER — replaced by the OCR issue.
using ScoreboardOcr.Core.Models;
namespace ScoreboardOcr.Core.Vision;
public sealed partial class DualScoreboardOcrEngine
{
    private List<SegmentedDigitBox> SegmentDigitsByProjection(byte[] mask, int w, int h, int maxDigits) => new();
    private (int Digit, float Similarity, float[]? Features16x24, byte[]? Thumb16x24, bool IsError)
        ClassifyDigitBox(byte[] mask, int w, int h, SegmentedDigitBox box, OcrRecognitionMode mode) => (-1, 0, null, null, true);
}
