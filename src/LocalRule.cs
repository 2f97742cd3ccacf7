namespace BrideTro.Perio;

/// <summary>The rule of the deterministic reader that claimed the words.</summary>
public enum LocalRule
{
    Numbers,
    MarkWord,
    TakeBackRun,
    TakeBackTooth,
    Answers,
    Missing,
    MarkPass,
    Restart,
    MeasurePass,
    Finding,
    RunFinding,
    Around,
    Nothing,
    ForFour,
    MarkSites,
    MarkCarry,
    Fault,
}
