namespace BrideTro.Perio;

/// <summary>The kind of a run check: "gm", the gingival margin.</summary>
public enum RunCheckKind
{
    Gm,
}

/// <summary>The shape a marks answer was given in: "scalar", one answer.</summary>
public enum MarksAnswerKind
{
    Scalar,
}
