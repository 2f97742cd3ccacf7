namespace BrideTro.Perio;

using System;

///<summary>Maps a measure read at a site to the chart field that holds it; recession is kept as the gingival margin.</summary>
public static class Measures
{
  /// <summary>
  /// Any measure outside these three throws rather than falling back to some field.
  /// </summary>
  public static Field FieldOf(Measure measure) => measure switch
  {
    Measure.Probing => Field.Probing,
    Measure.Recession => Field.GingivalMargin,
    Measure.Mgj => Field.Mgj,
    _ => throw new ArgumentOutOfRangeException(nameof(measure)),
  };
}
