/*
 * Fetches an input list from the production switcher's HTTP API, turns the XML into per-input
 * records that keep only named text and image fields, and guesses which field should carry each
 * scoreboard value from the field names. DiscoverTitlesAsync downloads the XML and hands it to
 * ParseVmixApiXml. AutoMapFields works on one parsed record and needs nothing else. Discovery
 * never throws. Failures come back as an empty list with an error message.
 */
using System.Net.Http;
using System.Xml.Linq;

namespace ScoreboardOcr.Core.Outputs;

/// <summary>Cached per-name field info for a vMix title input.</summary>
public sealed record VmixTitleInputInfo(
    int    Number,
    string Key,
    string Title,
    string ShortTitle,
    string Type,
    /// <summary>Text and Image fields only (no Fill/Media).</summary>
    List<VmixTitleFieldInfo> Fields)
{
    /// <summary>Count of Text-type fields.</summary>
    public int TextFieldCount => Fields.Count(f => f.Kind == "Text");
    /// <summary>Count of Image-type fields.</summary>
    public int ImageFieldCount => Fields.Count(f => f.Kind == "Image");

    /// <summary>The display label shown in the title picker combo.</summary>
    public string DisplayLabel =>
        $"#{Number} — {(string.IsNullOrWhiteSpace(ShortTitle) ? Title : ShortTitle)} " +
        $"({TextFieldCount} txt{(ImageFieldCount > 0 ? $", {ImageFieldCount} img" : "")})";

    /// <summary>
    /// ToString returns DisplayLabel. For example, number 3 with an empty ShortTitle, Title
    /// "Score", four text fields and one image gives "#3 — Score (4 txt, 1 img)". With no image
    /// fields the image part is left out.
    /// </summary>
    public override string ToString() => DisplayLabel;
}

/// <summary>
/// Discovers available vMix title play-roles via the HTTP API.
/// </summary>
public static class VmixApiDiscovery
{
    // Shared 3 s HTTP client for discovery.
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(3) };

    // ── Discovery ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Queries the vMix HTTP API {host}:{httpPort}/api and parses the &lt;inputs&gt; element.
    /// Title-type inputs (type = "GT" or "Xaml") and any input with text or image fields are returned.
    /// </summary>
    public static async Task<(List<VmixTitleInputInfo> Titles, string? Error)>
        DiscoverTitlesAsync(string host, int httpPort = 8088, CancellationToken ct = default)
    {
        // A blank host falls back to loopback, and the port is clamped into the valid range, so 0
        // becomes 1 and 70000 becomes 65535.
        var h   = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
        var p   = Math.Clamp(httpPort, 1, 65535);
        var url = $"http://{h}:{p}/api";

        try
        {
            // The shared client's 3 s timeout raises an exception, which the catch below turns
            // into an error message. Only the response is disposed; the client is reused across
            // calls.
            using var resp = await SharedHttp.GetAsync(url, ct);

            // A non-success status returns an empty list with a message that includes the numeric
            // status code.
            if (!resp.IsSuccessStatusCode)
                return (new List<VmixTitleInputInfo>(),
                    $"vMix HTTP API devolvió {(int)resp.StatusCode} en {url}");

            var xml    = await resp.Content.ReadAsStringAsync(ct);
            // Malformed XML makes XDocument.Parse throw, so parse failures also end up in the
            // catch and become an error message.
            var titles = ParseVmixApiXml(xml);
            return (titles, null);
        }
        catch (Exception ex)
        {
            // Every exception is turned into a result tuple, including cancellation through ct, so
            // callers must check Error rather than catch.
            return (new List<VmixTitleInputInfo>(),
                $"No se pudo conectar con vMix API ({url}): {ex.Message}");
        }
    }

    /// <summary>
    /// Parses vMix API XML (from /api or /api/?Data=inputs) and returns
    /// all title-type inputs with their field schema.
    /// </summary>
    public static List<VmixTitleInputInfo> ParseVmixApiXml(string? xml)
    {
        var result = new List<VmixTitleInputInfo>();
        // Null or blank input returns an empty list without trying to parse.
        if (string.IsNullOrWhiteSpace(xml)) return result;

        var doc    = XDocument.Parse(xml);
        // Inputs are read only from an inputs element directly under the root; if that element is
        // missing, the result is empty.
        var inputs = doc.Root?.Element("inputs")?.Elements("input");
        if (inputs is null) return result;

        foreach (var input in inputs)
        {
            var type = (string?)input.Attribute("type") ?? string.Empty;

            // Extract child text and image fields
            var fields = new List<VmixTitleFieldInfo>();

            // Text fields are added before image fields. AutoMapFields relies on this order,
            // because its stable sort keeps it within each kind.
            foreach (var t in input.Elements("text"))
            {
                var name = ((string?)t.Attribute("name") ?? string.Empty).Trim();
                // Fields without a name are skipped, since the name is what roles get mapped to.
                if (string.IsNullOrEmpty(name)) continue;
                fields.Add(new VmixTitleFieldInfo(name, "Text", (t.Value ?? string.Empty).Trim()));
            }

            foreach (var img in input.Elements("image"))
            {
                var name = ((string?)img.Attribute("name") ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(name)) continue;
                fields.Add(new VmixTitleFieldInfo(name, "Image", (img.Value ?? string.Empty).Trim()));
            }

            // Keep all GT/Xaml inputs, OR any input with at least one field
            bool isTitleType = type.Equals("GT",    StringComparison.OrdinalIgnoreCase)
                            || type.Equals("Xaml",  StringComparison.OrdinalIgnoreCase);

            // An input is dropped only when it is neither GT nor Xaml and has no named fields.
            if (!isTitleType && fields.Count == 0) continue;

            // A missing or non-numeric number attribute becomes 0.
            int    number     = int.TryParse((string?)input.Attribute("number"), out var n) ? n : 0;
            string key        = ((string?)input.Attribute("key")        ?? string.Empty).Trim();
            string title      = ((string?)input.Attribute("title")      ?? string.Empty).Trim();
            // A missing shortTitle falls back to title. One that is present but empty stays empty,
            // and DisplayLabel then shows Title.
            string shortTitle = ((string?)input.Attribute("shortTitle") ?? title).Trim();

            result.Add(new VmixTitleInputInfo(number, key, title, shortTitle, type, fields));
        }

        return result;
    }

    // ── Introspective Auto-Map ─────────────────────────────────────────────────

    /// <summary>
    /// Auto-detects role fields by introspecting field names.  Returns a dictionary:
    ///   PlayRoleKey → fieldName
    /// </summary>
    public static Dictionary<string, string> AutoMapFields(VmixTitleInputInfo title)
    {
        // Roles are stored with case-sensitive keys. Claimed field names are compared ignoring
        // case, so names that differ only in case count as one field.
        var mapped = new Dictionary<string, string>(StringComparer.Ordinal);
        var used   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        string? Search(Func<string, bool> predicate, bool preferImage = false)
        {
            // OrderByDescending is stable, so fields of the preferred kind come first and each
            // kind keeps its parse order.
            var candidates = preferImage
                ? title.Fields.OrderByDescending(f => f.Kind == "Image")
                : title.Fields.OrderByDescending(f => f.Kind == "Text");

            foreach (var f in candidates)
            {
                if (used.Contains(f.Name)) continue;
                // Field names are lowercased so the lowercase search terms match regardless of
                // case.
                var lower = f.Name.ToLowerInvariant();
                if (!predicate(lower)) continue;
                // Once a field is claimed, every later role skips it, so each field maps to at
                // most one role. This is why the order of the Assign calls decides conflicts.
                used.Add(f.Name);
                return f.Name;
            }
            return null;
        }

        static bool Any(string s, params string[] terms) =>
            terms.Any(t => s.Contains(t, StringComparison.Ordinal));

        // Matching is plain substring search. For example, "Fouls_Home" lowercases to
        // "fouls_home", which contains "foul" and "home", so it becomes home_fouls.
        static bool IsHome(string s) =>
            Any(s, "home", "local", "team1", "equipo1", "loc", "_h_", "h_");

        static bool IsAway(string s) =>
            Any(s, "away", "guest", "visit", "team2", "equipo2", "vis", "_a_", "a_");

        // Roles with no match are left out of the dictionary instead of getting an empty value.
        void Assign(string key, string? val)
        {
            if (!string.IsNullOrEmpty(val)) mapped[key] = val;
        }

        // ShotClock
        Assign("shotclock", Search(s =>
            Any(s, "shot", "posesion", "posecion", "24", "playclock")));

        // Clock
        Assign("clock", Search(s =>
            Any(s, "clock", "reloj", "timer", "tiempo", "gameclock")
            && !Any(s, "shot", "timeout", "tm")));

        // Period
        Assign("period", Search(s =>
            Any(s, "period", "cuarto", "quarter", "qtr", "parte", "per")));

        // Fouls
        Assign("home_fouls", Search(s =>
            Any(s, "foul", "falta") && IsHome(s)));
        // Same as the home search but with the away terms. A field already taken for home_fouls
        // cannot be picked here.
        Assign("away_fouls", Search(s =>
            Any(s, "foul", "falta") && IsAway(s)));

        // Timeouts
        Assign("home_timeouts", Search(s =>
            Any(s, "timeout", "tol", "tmuert", "tm") && IsHome(s)));
        // The "tm" term also matches timeout names. The clock search excludes "tm", so these
        // fields stay free for this role.
        Assign("away_timeouts", Search(s =>
            Any(s, "timeout", "tol", "tmuert", "tm") && IsAway(s)));

        // Bonus
        Assign("home_bonus", Search(s =>
            Any(s, "bonus") && IsHome(s)));
        Assign("away_bonus", Search(s =>
            Any(s, "bonus") && IsAway(s)));

        // Arrow / possession indicator
        Assign("home_arrow", Search(s =>
            Any(s, "arrow", "flecha", "poss") && IsHome(s)));
        Assign("away_arrow", Search(s =>
            Any(s, "arrow", "flecha", "poss") && IsAway(s)));

        // ── Scores (run last so the other roles claim their fields first)

        Assign("home_score",
            Search(s => Any(s, "score", "punto", "pts", "marcador") && IsHome(s))
            ?? Search(s => IsHome(s) && !Any(s, "name", "nombre", "logo", "color", "foul", "bonus", "timeout", "arrow")));

        // Each score first looks for an explicit score word. If none is found, it takes any
        // remaining home- or away-looking field that is not a name, logo, colour or already-listed
        // role; for example, a lone "Away" field becomes away_score.
        Assign("away_score",
            Search(s => Any(s, "score", "punto", "pts", "marcador") && IsAway(s))
            ?? Search(s => IsAway(s) && !Any(s, "name", "nombre", "logo", "color", "foul", "bonus", "timeout", "arrow")));

        // The dictionary holds only the roles that were found, and it is empty when no field names
        // match.
        return mapped;
    }
}
