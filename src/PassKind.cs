namespace BrideTro.Perio;

/// <summary>
/// One side of one arch, in one direction. The values are ProbeOrder's table rows, and the two
/// directions of a side share the value's upper bits (value &gt;&gt; 1).
/// </summary>
public enum PassKind
{
    UpperFacial1To16,
    UpperFacial16To1,
    UpperLingual1To16,
    UpperLingual16To1,
    LowerFacial17To32,
    LowerFacial32To17,
    LowerLingual17To32,
    LowerLingual32To17,
}
