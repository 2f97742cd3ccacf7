namespace BrideTro.Perio;

/// <summary>What a tool call asks the host program to do beyond the chart.</summary>
public enum HostAction
{
    Finish,
    Submit,
}
