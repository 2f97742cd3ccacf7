namespace BrideTro.Perio;

using System;
using System.Text.Json;

///<summary>One person's remembered board settings — the measurement order and whether recession and MGJ are read or typed at middle sites only. Off means read or type at all three sites, which suits a monitoring case.</summary>
public sealed record PerioSettings(ProbeOrder Order, bool RecessionMidOnly = true, bool MgjMidOnly = true)
{
  ///<summary>The out-of-the-box board: maxillary first, with recession and MGJ at middle sites only.</summary>
  public PerioSettings() : this(ProbeOrder.MaxillaryFirst) { }
    /// <summary>
    /// Null is rejected here and again in the init accessor, so a with-expression cannot clear the
    /// order either.
    /// </summary>
    readonly ProbeOrder _order = Order ?? throw new ArgumentNullException(nameof(Order));
    public ProbeOrder Order
    {
      get => _order;
      init => _order = value ?? throw new ArgumentNullException(nameof(value));
    }

  ///<summary>Whether the measure is read or typed at middle sites only rather than at all three.</summary>
  public bool MidOnly(Measure measure) => measure switch
  {
    Measure.Recession => RecessionMidOnly,
    Measure.Mgj => MgjMidOnly,
    _ => false,
  };
    /// <summary>
    /// These restate the positional parameters as init properties, so both default to true when
    /// left out.
    /// </summary>
    public bool RecessionMidOnly { get; init; } = RecessionMidOnly;
    public bool MgjMidOnly { get; init; } = MgjMidOnly;
}
