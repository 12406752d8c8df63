/*
 * Checks that a scoreboard profile survives a save-and-load round trip through a JSON file, and
 * that a profile file with separate Minutes and Seconds boxes loads with a unified GameClock box
 * added. Each test writes its own temporary file and deletes it in a finally block, so a failed
 * assertion leaves nothing behind.
 */
using ScoreboardOcr.Core.Models;
using Xunit;

namespace ScoreboardOcrCore.Tests;

public class ProfileTests
{
    [Fact]
    public void SavedProfileLoadsBackWithItsSettingsAndCustomField()
    {
        // The GUID in the name keeps concurrent runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), $"sbocr-profile-{Guid.NewGuid():N}.json");
        try
        {
            var profile = new ScoreboardProfile
            {
                ProfileName = "Pabellón",
                VideoSource = VideoSourceKind.OmtNetwork,
                SelectedDeviceName = "host:6400",
                QuadTopLeft = new NormalizedPoint(0.2, 0.25),
            };
            profile.Timing.AllowedShotClockResets = [24, 20];
            profile.Fields.Add(new FieldRoiConfig
            {
                Field = ScoreboardFieldType.Custom, CustomKey = "Jumps", DisplayName = "Saltos",
                CustomKind = CustomParameterKind.DotCounter, Mode = OcrRecognitionMode.IndicatorDots,
                Channel = ColorChannelFilter.Auto, X = 0.1, Y = 0.2, Width = 0.3, Height = 0.1
            });
            profile.SaveToFile(path);

            // The video source must be written as the enum's name, not its number.
            Assert.Contains("\"OmtNetwork\"", File.ReadAllText(path));
            var loaded = ScoreboardProfile.LoadFromFile(path);

            Assert.Equal("Pabellón", loaded.ProfileName);
            Assert.Equal(VideoSourceKind.OmtNetwork, loaded.VideoSource);
            Assert.Equal("host:6400", loaded.SelectedDeviceName);
            Assert.Equal(new NormalizedPoint(0.2, 0.25), loaded.QuadTopLeft);
            Assert.Equal([24, 20], loaded.Timing.AllowedShotClockResets);
            Assert.Equal(profile.Fields.Count, loaded.Fields.Count);
            var custom = Assert.Single(loaded.Fields, f => f.IsCustom);
            // A custom field's UniqueId is "custom:" followed by its CustomKey.
            Assert.Equal("custom:Jumps", custom.UniqueId);
            Assert.Equal(CustomParameterKind.DotCounter, custom.CustomKind);
            Assert.Equal(ColorChannelFilter.Auto, custom.Channel);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void LegacyMinutesAndSecondsBoxesGainTheUnifiedClock()
    {
        var path = Path.Combine(Path.GetTempPath(), $"sbocr-legacy-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(path, """
                { "Fields": [
                  { "Field": "Minutes", "X": 0.3, "Y": 0.1, "Width": 0.1, "Height": 0.2 },
                  { "Field": "Seconds", "X": 0.45, "Y": 0.12, "Width": 0.1, "Height": 0.2 } ] }
                """);
            var loaded = ScoreboardProfile.LoadFromFile(path);

            // The two legacy boxes stay and the clock box is added, giving three fields, with the
            // clock expected first.
            Assert.Equal(3, loaded.Fields.Count);
            var clock = loaded.Fields[0];
            Assert.Equal(ScoreboardFieldType.GameClock, clock.Field);
            // The expected clock box spans both boxes: width 0.45 + 0.1 − 0.3 = 0.25 (seconds'
            // right edge minus minutes' left edge), height 0.12 + 0.2 − 0.1 = 0.22 (seconds'
            // bottom minus minutes' top).
            Assert.Equal(0.3, clock.X, 6);
            Assert.Equal(0.25, clock.Width, 6);
            Assert.Equal(0.22, clock.Height, 6);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
