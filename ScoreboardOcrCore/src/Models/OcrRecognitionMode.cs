/*
 * Recognition mode choices; AutoHybrid is zero, so it is the default.
 */
namespace ScoreboardOcr.Core.Models;

public enum OcrRecognitionMode
{
    AutoHybrid,
    LedSevenSegment,
    GraphicFont,
    IndicatorLit,
    IndicatorDots
}
