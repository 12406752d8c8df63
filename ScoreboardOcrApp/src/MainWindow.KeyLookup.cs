/*
 * Resolves string keys to mapped values through three lookup helpers, each reading dictionaries
 * passed in a small scope struct and falling back to a default when no mapping is found.
 */
using System.Collections.Generic;
using ScoreboardOcr.Core.Models;
using System.Windows;
namespace ScoreboardOcr.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The profile's VmixTitleMap wins over vmixDef; a null map skips straight to vmixDef, and a
    /// key missing from both yields an empty string.
    /// </summary>
    private static string ResolveVmixTitleField(string key, ref ProfileScope scope)
    {
        string value;
        if ((scope.profile.Output.VmixTitleMap?.TryGetValue(key, out value) ?? false) || scope.vmixDef.TryGetValue(key, out value))
            return value;
        return string.Empty;
    }

    /// <summary>
    /// Unmapped keys pass through unchanged, so an empty KeyMap is an identity mapping.
    /// </summary>
    private static string ResolveOutputKey(string key, ref ProfileScope scope)
    {
        string mappedKey;
        if (!scope.profile.Output.KeyMap.TryGetValue(key, out mappedKey))
            return key;
        return mappedKey;
    }

    /// <summary>
    /// A missing key yields an empty string rather than failing.
    /// </summary>
    private static string ResolveAutoValue(string key, ref AutoValueScope scope)
    {
        string value;
        if (!scope.auto.TryGetValue(key, out value))
            return string.Empty;
        return value;
    }

    private struct AutoValueScope
    {
        public Dictionary<string, string> auto;
    }

    private struct ProfileScope
    {
        public ScoreboardProfile profile;
        public Dictionary<string, string> vmixDef;
    }
}
