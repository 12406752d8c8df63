/*
 * Stores one scoreboard calibration as indented JSON, with enums written by name, and rebuilds it
 * on load. A profile starts with a video source, four corner points, a 560×280 rectified size and
 * a default set of reading areas for a basketball board. Loading always passes through
 * EnsureUnifiedClockFieldPresent, so every loaded profile has a GameClock area even if the file
 * only held the separate minutes and seconds boxes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScoreboardOcr.Core.Models;

public sealed class ScoreboardProfile
{
    /// <summary>
    /// Save and Load share these options, so a written file reads back with the same enum names and
    /// layout.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public string ProfileName { get; set; } = "Baloncesto FIBA 50/60fps";
    public string SelectedDeviceName { get; set; } = string.Empty;
    public VideoSourceKind VideoSource { get; set; }
    public BlackmagicInputConnector BlackmagicConnector { get; set; }
    public int PreferredFps { get; set; } = 60;

    /// <summary>
    /// The default corners are not a rectangle: the top edge drops from y 0.16 to 0.19 and the
    /// bottom from 0.82 to 0.79, which gives a slightly tilted starting quad for the operator to
    /// drag.
    /// </summary>
    public NormalizedPoint QuadTopLeft { get; set; } = new(0.14, 0.16);
    public NormalizedPoint QuadTopRight { get; set; } = new(0.86, 0.19);
    public NormalizedPoint QuadBottomRight { get; set; } = new(0.88, 0.82);
    public NormalizedPoint QuadBottomLeft { get; set; } = new(0.12, 0.79);

    /// <summary>
    /// Together these give a 2:1 target size, 560 by 280, for the straightened board image.
    /// </summary>
    public int RectifiedWidth { get; set; } = 560;
    public int RectifiedHeight { get; set; } = 280;

    /// <summary>
    /// System.Text.Json only calls this setter when the JSON holds a Fields entry, so a file
    /// without one keeps the full default list from this initializer.
    /// </summary>
    public List<FieldRoiConfig> Fields { get; set; } = CreateDefaultBasketballFields();
    public List<LearnedGlyphSample> LearnedGlyphs { get; set; } = new();
    public TimingAndSanityConfig Timing { get; set; } = new();
    public OutputConfig Output { get; set; } = new();
    public StaticAnchorConfig Anchor { get; set; } = new();

    /// <summary>
    /// Overwrites the whole file in one write; IO and serialization exceptions are passed on to the
    /// caller.
    /// </summary>
    public void SaveToFile(string path)
    {
        var json = JsonSerializer.Serialize(this, JsonOpts);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// A file holding the JSON literal null gives a fresh default profile instead of a null return;
    /// unreadable files and malformed JSON throw.
    /// </summary>
    public static ScoreboardProfile LoadFromFile(string path)
    {
        var json = File.ReadAllText(path);
        var profile = JsonSerializer.Deserialize<ScoreboardProfile>(json, JsonOpts) ?? new ScoreboardProfile();
        EnsureUnifiedClockFieldPresent(profile);
        return profile;
    }

    /// <summary>
    /// Running this again is harmless: once any GameClock entry exists, it returns without changing
    /// the list.
    /// </summary>
    public static void EnsureUnifiedClockFieldPresent(ScoreboardProfile profile)
    {
        if (profile.Fields.Any(f => f.Field == ScoreboardFieldType.GameClock))
        {
            return;
        }

        // Derive the unified clock ROI from the legacy MM/SS boxes
        // so existing operator calibrations are not lost when upgrading.
        var minFallback = profile.Fields.FirstOrDefault(f => f.Field == ScoreboardFieldType.Minutes);
        // The two boxes are looked up by field type, and the first match of each is used if
        // duplicates exist.
        var secFallback = profile.Fields.FirstOrDefault(f => f.Field == ScoreboardFieldType.Seconds);
        // These fallback values match the GameClock box in CreateDefaultBasketballFields, so a
        // profile missing either legacy box gets the stock clock area.
        double x = 0.32, y = 0.105, w = 0.315, h = 0.26;
        if (minFallback is not null && secFallback is not null)
        {
            // Takes the bounding box of both boxes; with the defaults, Minutes spans x 0.325 to
            // 0.46 and Seconds spans 0.495 to 0.63, giving x 0.325, w 0.305, y 0.110, h 0.25.
            var left = Math.Min(minFallback.X, secFallback.X);
            var top = Math.Min(minFallback.Y, secFallback.Y);
            var right = Math.Max(minFallback.X + minFallback.Width, secFallback.X + secFallback.Width);
            var bottom = Math.Max(minFallback.Y + minFallback.Height, secFallback.Y + secFallback.Height);
            x = left;
            y = top;
            // The 0.05 floor keeps the width and height positive even when the boxes are
            // degenerate or overlap oddly.
            w = Math.Max(0.05, right - left);
            h = Math.Max(0.05, bottom - top);
        }

        // Inserting at index 0 makes the new clock the first entry, ahead of the legacy boxes it
        // was built from.
        profile.Fields.Insert(0, new FieldRoiConfig
        {
            Field = ScoreboardFieldType.GameClock,
            DisplayName = "Reloj Completo",
            Enabled = false, // keep the legacy MM/SS/Décimas path active by default
            X = x,
            Y = y,
            Width = w,
            Height = h,
            MaxDigits = 4,
            Channel = ColorChannelFilter.Luminance
        });
    }

    /// <summary>
    /// Each call builds a new list, so two profiles never share field objects. The unified clock is
    /// enabled and the separate minutes and seconds boxes start disabled, while the tenths box
    /// stays enabled beside it. The timeout areas count up to three indicator dots. Bonus and
    /// possession arrows only test whether the area is lit.
    /// </summary>
    public static List<FieldRoiConfig> CreateDefaultBasketballFields()
    {
        return new List<FieldRoiConfig>
        {
            new() // unified MM:SS.s clock
            {
                // This box is the same one EnsureUnifiedClockFieldPresent uses as its fallback, so
                // the two places must be changed together.
                Field = ScoreboardFieldType.GameClock,
                DisplayName = "Reloj Completo",
                Enabled = true,
                X = 0.32, Y = 0.105, Width = 0.315, Height = 0.26,
                MaxDigits = 4,
                Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.Minutes,
                DisplayName = "Minutos (manual)",
                Enabled = false,
                X = 0.325, Y = 0.110, Width = 0.135, Height = 0.25,
                MaxDigits = 2,
                Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.Seconds,
                DisplayName = "Segundos (manual)",
                Enabled = false,
                X = 0.495, Y = 0.110, Width = 0.135, Height = 0.25,
                MaxDigits = 2,
                Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.Tenths,
                DisplayName = "Décimas Reloj",
                Enabled = true,
                X = 0.645, Y = 0.170, Width = 0.065, Height = 0.19,
                MaxDigits = 1, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.HomeScore,
                DisplayName = "Puntos Local",
                X = 0.055, Y = 0.13, Width = 0.21, Height = 0.27,
                MaxDigits = 3, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.AwayScore,
                DisplayName = "Puntos Visitante",
                X = 0.735, Y = 0.13, Width = 0.21, Height = 0.27,
                MaxDigits = 3, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.ShotClock,
                DisplayName = "Posesión (24s)",
                X = 0.415, Y = 0.48, Width = 0.14, Height = 0.28,
                MaxDigits = 2, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.ShotClockTenths,
                DisplayName = "Décimas Posesión",
                X = 0.568, Y = 0.550, Width = 0.065, Height = 0.21,
                MaxDigits = 1, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.HomeFouls,
                DisplayName = "Faltas Local",
                X = 0.105, Y = 0.50, Width = 0.090, Height = 0.23,
                MaxDigits = 1, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.AwayFouls,
                DisplayName = "Faltas Visitante",
                X = 0.805, Y = 0.50, Width = 0.090, Height = 0.23,
                MaxDigits = 1, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.Period,
                DisplayName = "Periodo / Cuarto",
                X = 0.280, Y = 0.520, Width = 0.075, Height = 0.21,
                MaxDigits = 1, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.HomeTimeouts,
                DisplayName = "T. Muertos Local",
                X = 0.060, Y = 0.800, Width = 0.150, Height = 0.11,
                MaxDigits = 1,
                Mode = OcrRecognitionMode.IndicatorDots,
                MaxIndicatorDots = 3, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.AwayTimeouts,
                DisplayName = "T. Muertos Visit.",
                X = 0.790, Y = 0.800, Width = 0.150, Height = 0.11,
                MaxDigits = 1,
                Mode = OcrRecognitionMode.IndicatorDots,
                MaxIndicatorDots = 3, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.HomeBonus,
                DisplayName = "Bonus Local",
                X = 0.240, Y = 0.800, Width = 0.065, Height = 0.11,
                MaxDigits = 1,
                Mode = OcrRecognitionMode.IndicatorLit, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.AwayBonus,
                DisplayName = "Bonus Visitante",
                X = 0.695, Y = 0.800, Width = 0.065, Height = 0.11,
                MaxDigits = 1,
                Mode = OcrRecognitionMode.IndicatorLit, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.PossessionHomeArrow,
                DisplayName = "Flecha Local",
                X = 0.345, Y = 0.800, Width = 0.065, Height = 0.11,
                MaxDigits = 1,
                Mode = OcrRecognitionMode.IndicatorLit, Channel = ColorChannelFilter.Luminance
            },
            new()
            {
                Field = ScoreboardFieldType.PossessionAwayArrow,
                DisplayName = "Flecha Visitante",
                X = 0.590, Y = 0.800, Width = 0.065, Height = 0.11,
                MaxDigits = 1,
                Mode = OcrRecognitionMode.IndicatorLit, Channel = ColorChannelFilter.Luminance
            }
        };
    }
}
