/*
 * One row of the learned-glyph list: a read-only view of a LearnedGlyphSample for the list's item
 * template and the zoom panel. The thumbnail is made once from the sample's 16x24 mask (0..255,
 * row-major) as a frozen grey image, and a value of -1 shows as blank/ignore.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScoreboardOcr.App.Localization;
using ScoreboardOcr.Core.Models;

namespace ScoreboardOcr.App;

public sealed class LearnedGlyphViewItem
{
    public string Id { get; private init; } = string.Empty;
    public ImageSource? Thumbnail { get; private init; }
    public string ValueBadgeText { get; private init; } = string.Empty;
    public bool IsUserVerified { get; private init; }

    public static LearnedGlyphViewItem FromSample(LearnedGlyphSample s)
    {
        BitmapSource? thumb = null;
        // A mask of any other length (an empty one from an old profile) leaves the tile blank.
        if (s.Mask16x24 is { Length: 16 * 24 })
        {
            thumb = BitmapSource.Create(16, 24, 96, 96, PixelFormats.Gray8, null, s.Mask16x24, 16);
            // Frozen, so the list can share it and it never changes after creation.
            thumb.Freeze();
        }
        return new LearnedGlyphViewItem
        {
            Id = s.Id,
            Thumbnail = thumb,
            ValueBadgeText = s.Digit < 0 ? AppLocalizer.T("VACÍO", "BLANK") : s.Digit.ToString(),
            IsUserVerified = s.IsUserVerified
        };
    }
}
