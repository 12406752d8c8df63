/*
 * Carries one enumerated DeckLink device's index, names and capability flags to the operator
 * interface as init-only values. The string properties default to empty rather than null.
 */
using System;

namespace ScoreboardOcr.Core.Capture;

/// <summary>
/// Managed DTO for enumerated DeckLink devices shown to the operator.
/// </summary>
public sealed class DeckLinkDeviceInfo
{
    public int  Index              { get; init; }
    public string DisplayName      { get; init; } = string.Empty;
    public string ModelName        { get; init; } = string.Empty;
    public bool SupportsCapture    { get; init; }
    public bool IsActive           { get; init; }
    public bool SupportsFormatDetection { get; init; }
    public long AvailableConnections    { get; init; }
}
