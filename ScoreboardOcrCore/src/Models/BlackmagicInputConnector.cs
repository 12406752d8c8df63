/*
 * DeckLink input connector choices; Auto, value zero, is the default.
 */
namespace ScoreboardOcr.Core.Models;

public enum BlackmagicInputConnector
{
    Auto,
    SDI,
    HDMI
}
