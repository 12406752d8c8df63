/*
 * Holds the decoded scoreboard values for one frame and turns them into broadcast text. The clocks
 * switch to showing tenths under one minute for the game clock and under five seconds for the shot
 * clock. HasDataChanged compares two states with the same visibility rules, so tenths that would
 * not be shown do not count as a change. Clone gives each copy its own custom-value dictionaries.
 */
namespace ScoreboardOcr.Core.Models;

/// <summary>
/// One frame's worth of decoded scoreboard data, post-temporal-filter.
/// </summary>
public sealed class ScoreboardState
{
    /// <summary>
    /// Together with ShotClock 24 and Period 1, a new state reads as the start of a period, 10:00.
    /// </summary>
    public int Minutes { get; set; } = 10;
    public int Seconds { get; set; }
    public int Tenths { get; set; }

    public bool IsClockRunning { get; set; }
    public bool IsSubMinuteMode { get; set; }
    public bool IsClockOccluded { get; set; }

    public int ShotClock { get; set; } = 24;
    public int ShotClockTenths { get; set; }
    public bool IsShotClockRunning { get; set; }
    public bool IsShotClockBlank { get; set; }
    public bool IsShotClockOccluded { get; set; }

    public int HomeScore { get; set; }
    public int AwayScore { get; set; }

    public int HomeFouls { get; set; }
    public int AwayFouls { get; set; }

    public int Period { get; set; } = 1;

    public int HomeTimeouts { get; set; }
    public int AwayTimeouts { get; set; }

    public bool HomeBonus { get; set; }
    public bool AwayBonus { get; set; }

    public PossessionDirection Possession { get; set; }

    /// <summary>
    /// Ordinal keys; Clone rebuilds both dictionaries with the same comparer.
    /// </summary>
    public Dictionary<string, string> CustomValues { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, CustomParameterKind> CustomValueKinds { get; set; } = new(StringComparer.Ordinal);

    public double CaptureFps { get; set; }
    public double ProcessingLatencyMs { get; set; }
    public long FrameSequence { get; set; }
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Only Minutes == 0 selects the short form, and IsSubMinuteMode is not read here; Minutes 0,
    /// Seconds 7, Tenths 3 gives "07.3", while Minutes 5, Seconds 9 gives "05:09".
    /// </summary>
    public string FormatGameClock(bool showTenthsUnderOneMinute = true)
    {
        if (showTenthsUnderOneMinute && Minutes == 0)
        {
            return $"{Seconds:00}.{Tenths:0}";
        }
        return $"{Minutes:00}:{Seconds:00}";
    }

    /// <summary>
    /// A blank shot clock returns an empty string before any other check; ShotClock 4 with tenths 6
    /// gives "4.6", and 14 gives "14".
    /// </summary>
    public string FormatShotClock(bool showTenthsUnderFiveSeconds = true)
    {
        if (IsShotClockBlank)
        {
            return string.Empty;
        }

        if (showTenthsUnderFiveSeconds && ShotClock < 5)
        {
            return $"{ShotClock:0}.{ShotClockTenths:0}";
        }

        return $"{ShotClock:00}";
    }

    /// <summary>
    /// MemberwiseClone copies every value member. The two dictionaries are then replaced, so later
    /// edits to either state's custom values do not reach the other.
    /// </summary>
    public ScoreboardState Clone()
    {
        var copy = (ScoreboardState)MemberwiseClone();
        copy.CustomValues = new Dictionary<string, string>(CustomValues, StringComparer.Ordinal);
        copy.CustomValueKinds = new Dictionary<string, CustomParameterKind>(CustomValueKinds, StringComparer.Ordinal);
        return copy;
    }

    /// <summary>
    /// Whether tenths count depends on this state's Minutes and ShotClock, not on the other
    /// state's. For example, at Minutes 1 a change in Tenths alone returns false. Occlusion flags,
    /// IsSubMinuteMode, CustomValueKinds, fps, latency, sequence and timestamp are never compared.
    /// The custom-value check pairs an equal count with every key found in the other state, which
    /// means both hold the same key set.
    /// </summary>
    public bool HasDataChanged(ScoreboardState other, bool showClockTenthsUnderOneMin = true, bool showShotTenthsUnderFiveSec = true)
    {
        if (other is null)
        {
            return true;
        }

        var showClockTenths = showClockTenthsUnderOneMin && Minutes == 0;
        var showShotTenths = showShotTenthsUnderFiveSec && ShotClock < 5;

        return Minutes != other.Minutes ||
               Seconds != other.Seconds ||
               (showClockTenths && Tenths != other.Tenths) ||
               IsClockRunning != other.IsClockRunning ||
               ShotClock != other.ShotClock ||
               (showShotTenths && ShotClockTenths != other.ShotClockTenths) ||
               IsShotClockRunning != other.IsShotClockRunning ||
               IsShotClockBlank != other.IsShotClockBlank ||
               HomeScore != other.HomeScore ||
               AwayScore != other.AwayScore ||
               HomeFouls != other.HomeFouls ||
               AwayFouls != other.AwayFouls ||
               Period != other.Period ||
               HomeTimeouts != other.HomeTimeouts ||
               AwayTimeouts != other.AwayTimeouts ||
               HomeBonus != other.HomeBonus ||
               AwayBonus != other.AwayBonus ||
               Possession != other.Possession ||
               CustomValues.Count != other.CustomValues.Count ||
               CustomValues.Any(kv => !other.CustomValues.TryGetValue(kv.Key, out var otherValue) ||
                                      !string.Equals(otherValue, kv.Value, StringComparison.Ordinal));
    }
}

/// <summary>
/// Per-field result before temporal filtering; Value is null when no number was read, and the
/// optional clock parts carry a split clock reading for the unified clock area.
/// </summary>
public readonly record struct RawFieldReading(
    ScoreboardFieldType Field,
    int? Value,
    float Confidence,
    float ActivityDelta,
    bool IsBlank,
    int DetectedDigitCount = 0,
    int LitPixels = 0,
    int Contrast = 0,
    int? ClockMinutes = null,
    int? ClockSeconds = null,
    int? ClockTenths = null,
    bool? ClockIsSubMinute = null,
    string? ClockFormatHint = null,
    string? CustomKey = null,
    CustomParameterKind CustomKind = CustomParameterKind.Number);
