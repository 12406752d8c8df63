/*
 * Video source choices; SimulatorLedArena, value zero, is the default.
 */
namespace ScoreboardOcr.Core.Models;

public enum VideoSourceKind
{
    SimulatorLedArena,
    SimulatorCleanGraphic,
    BlackmagicDeckLink,
    NdiNetwork,
    OmtNetwork
}
