/*
 * Holds a title field's name, kind and current value; ToString shows Name.
 */
namespace ScoreboardOcr.Core.Outputs;

public sealed record VmixTitleFieldInfo(
    string Name,
    string Kind,
    string CurrentValue)
{
    public override string ToString() => Name;
}
