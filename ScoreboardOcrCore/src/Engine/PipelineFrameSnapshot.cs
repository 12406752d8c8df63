/*
 * One frame's results for the UI: the validated state, the raw readings, the rectified board and
 * the reduced full-frame preview as BGRA copies, and the inspected field's binarized mask.
 */
using System.Collections.Generic;
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.Core.Engine;

public sealed class PipelineFrameSnapshot
{
    public ScoreboardState State { get; init; } = new();
    public IReadOnlyList<RawFieldReading> RawReadings { get; init; } = [];
    public byte[] RectifiedBgra { get; init; } = [];
    public int RectifiedWidth { get; init; }
    public int RectifiedHeight { get; init; }
    public byte[]? FullPreviewBgra { get; init; }
    public int FullPreviewWidth { get; init; }
    public int FullPreviewHeight { get; init; }
    public byte[]? InspectedMaskBgra { get; init; }
    public int InspectedMaskWidth { get; init; }
    public int InspectedMaskHeight { get; init; }
}
