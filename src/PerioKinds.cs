namespace BrideTro.Perio;

/// <summary>The kinds of value a command names, singly or in groups.</summary>
[Flags]
public enum PerioKinds
{
    None = 0,
    Probing = 1,
    Recession = 2,
    Mgj = 4,
    Furcation = 8,
    Mobility = 16,
    Bleeding = 32,
    Suppuration = 64,
    Plaque = 128,
    Calculus = 256,

    /// <summary>The finding kinds of PerioRun.Findings.</summary>
    Findings = Recession | Mgj | Furcation | Mobility,
    Marks = Bleeding | Suppuration | Plaque | Calculus,
    All = Probing | Findings | Marks,
}
