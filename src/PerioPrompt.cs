using System;
using System.IO;

namespace BrideTro.Perio;

/// <summary>
/// The instructions given to the perio charting agent.
///
/// The text is <c>PerioPrompt.txt</c>, embedded in the assembly and read once.
/// </summary>
public static class PerioPrompt
{
    private const string ResourceName = "BrideTro.Perio.PerioPrompt.txt";

    /// <summary>The prompt text, with line endings normalized to <c>\n</c>.</summary>
    public static string Text => Loaded.Value;

    /// <summary>
    /// Lazy runs the load once, on first use, and is thread-safe by default; a missing resource
    /// throws on every access, because a faulting factory is cached.
    /// </summary>
    private static readonly Lazy<string> Loaded = new(() =>
    {
        using var stream = typeof(PerioPrompt).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"The perio prompt resource {ResourceName} is missing from the build.");
        using var reader = new StreamReader(stream);
        // Line endings are unified so the prompt text is the same whatever the checkout's line
        // endings are.
        return reader.ReadToEnd().ReplaceLineEndings("\n");
    });
}
