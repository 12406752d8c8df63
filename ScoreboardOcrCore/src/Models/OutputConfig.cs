/*
 * Holds the settings for every output: the vMix title link, a UDP key/value feed, a CharacterWorks
 * HTTP endpoint, an XML file and an HTTP XML endpoint. The output dispatcher reads them and hands
 * the vMix settings to the TCP title client.
 */
namespace ScoreboardOcr.Core.Models;

public sealed class OutputConfig
{
    public bool EnableVmixTcpTitle { get; set; }
    public bool EnableCharacterWorksHttpJson { get; set; }
    public bool EnableHttpXmlEndpoint { get; set; }

    /// <summary>
    /// The keys are exactly the field keys BuildDiffCommands looks up, and the values are title
    /// layer names. The default comparer is case-sensitive, so "Clock" would not match "clock".
    /// Each call returns a new dictionary, so instances never share a map. A blank value makes the
    /// builder skip that field, which turns one field off.
    /// </summary>
    public static Dictionary<string, string> CreateDefaultVmixTitleMap() => new()
    {
        ["clock"] = "Clock.Text",
        ["shotclock"] = "ShotClock.Text",
        ["home_score"] = "HomeScore.Text",
        ["away_score"] = "AwayScore.Text",
        ["home_fouls"] = "HomeFouls.Text",
        ["away_fouls"] = "AwayFouls.Text",
        ["period"] = "Period.Text",
        ["home_timeouts"] = "HomeTimeouts.Text",
        ["away_timeouts"] = "AwayTimeouts.Text",
        // Indicadores: nombre del layer en vMix.
        ["home_bonus"] = "HomeBonus.Text",
        ["away_bonus"] = "AwayBonus.Text",
        ["home_arrow"] = "HomeArrow.Text",
        ["away_arrow"] = "AwayArrow.Text",
    };

    /// <summary>
    /// Maps the same internal names, plus clock parts and possession, to outgoing names; the away
    /// entries become "visitor" names. The vMix client does not read it.
    /// </summary>
    public static Dictionary<string, string> CreateDefaultKeyMap() => new()
    {
        ["clock"] = "clock",
        ["clock_mmss"] = "clock_mmss",
        ["minutes"] = "minutes",
        ["seconds"] = "seconds",
        ["tenths"] = "tenths",
        ["shotclock"] = "shotclock",
        ["shotclock_int"] = "shotclock_int",
        ["shotclock_tenths"] = "shotclock_tenths",
        ["home_score"] = "home",
        ["away_score"] = "visitor",
        ["home_fouls"] = "home_fouls",
        ["away_fouls"] = "visitor_fouls",
        ["period"] = "period",
        ["home_timeouts"] = "home_timeouts",
        ["away_timeouts"] = "visitor_timeouts",
        ["home_bonus"] = "home_bonus",
        ["away_bonus"] = "visitor_bonus",
        ["possession"] = "possession",
    };

    public string VmixTcpHost { get; set; } = "127.0.0.1";
    /// <summary>
    /// Defaults to 8099; when it equals VmixHttpPort, the client sends HTTP GETs instead of using
    /// TCP.
    /// </summary>
    public int VmixTcpPort { get; set; } = 8099;

    /// <summary>Puerto HTTP de la API REST de vMix.
    /// Si VmixTcpPort está puesto a este valor, el cliente cae al HTTP API que acepta
    /// los mismos comandos que el TCP de vMix (mismo lenguaje, distinto transporte).
    /// Latencia HTTP ~5ms vs TCP <1ms.</summary>
    public int VmixHttpPort { get; set; } = 8088;

    /// <summary>Input name/GUID del GT Title en vMix.</summary>
    public string VmixTitleInput { get; set; } = "Scoreboard";

    /// <summary>Clave del dato → layer del GT Title. Keys fijos:
    /// clock, shotclock, home_score, away_score, home_fouls, away_fouls, period, home_timeouts, away_timeouts.</summary>
    public Dictionary<string, string> VmixTitleMap { get; set; } = CreateDefaultVmixTitleMap();

    /// <summary>Si true, en lugar de mandar SetText con "BONUS" cuando el indicador se enciende,
    /// manda SetTextVisibleOn/SetImageVisibleOn al layer (controla visibilidad, no su texto).
    /// Los layers terminados en ".Source" se tratan como Image layer.
    /// Cuando apaga: SetTextVisibleOff/SetImageVisibleOff.
    /// Esto preserva el diseño del usuario — el logo / cuadrito se ve como lo armó.</summary>
    public bool VmixToggleIndicatorVisibility { get; set; } = true;

    /// <summary>
    /// Settings for a UDP key/value output and the heartbeat interval in milliseconds after which
    /// the dispatcher sends the state again even if nothing changed.
    /// </summary>
    public bool EnableUdpKeyValue { get; set; } = true;
    public string UdpHost { get; set; } = "127.0.0.1";
    public int UdpPort { get; set; } = 5105;
    public int HeartbeatIntervalMs { get; set; } = 500;

    /// <summary>
    /// Endpoint and channel for the CharacterWorks HTTP output.
    /// </summary>
    public string CharacterWorksHttpEndpoint { get; set; } = "http://127.0.0.1:5201/";
    public string CharacterWorksChannel { get; set; } = "live1";

    public bool EnableXmlFile { get; set; } = true;
    public string XmlFilePath { get; set; } = "scoreboard_data.xml";

    public int HttpXmlPort { get; set; } = 8088;

    /// <summary>
    /// Starts as a fresh copy from CreateDefaultKeyMap.
    /// </summary>
    public Dictionary<string, string> KeyMap { get; set; } = CreateDefaultKeyMap();
}
