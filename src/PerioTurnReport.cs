namespace BrideTro.Perio;

using System;
using System.Collections.Generic;
using System.Text.Json;

///<summary>What happened this turn, for the log: the voice's calls in order, how long the answer took, what the voice heard that fits nowhere, the local call if any, and how the turn ended.</summary>
public sealed record PerioTurnReport(
  string Key,
  IReadOnlyList<PerioCallReport> Calls,
  int Responses,
  TimeSpan? Latency,
  ResponseUsage Usage,
  string Unresolved,
  LocalRule? Local = null,
  bool LocalRefused = false,
  string Ended = "answered",
  int Number = 0,
  bool ArrivedAtStretchStart = false)
{
  /// <summary>This turn's local call in the log, with "-refused" if the model argued against it, or "no".</summary>
  public string LocalWord => Local is { } rule ? LocalCall.Word(rule) + (LocalRefused ? "-refused" : "") : "no";
}

///<summary>One call the voice made: the function's name, its arguments, whether it succeeded, and what it returned.</summary>
public sealed record PerioCallReport(string Name, string Arguments, bool Ok, string Output, string? Original = null);

///<summary>What a turn cost: input tokens, cached input, input audio, cached audio, output tokens, and tokens written to the cache.</summary>
public sealed record ResponseUsage(int Input, int Cached, int InputAudio, int CachedAudio, int Output, int CacheWrite = 0)
{
  /// <summary>
  /// The identity for Plus: adding None leaves every count unchanged.
  /// </summary>
  public static ResponseUsage None { get; } = new(0, 0, 0, 0, 0, 0);

  /// <summary>
  /// Each count is summed on its own. For example, 100 input plus 50 gives 150, and the cache-write
  /// counts add the same way.
  /// </summary>
  public ResponseUsage Plus(ResponseUsage other) => new(
    Input + other.Input, Cached + other.Cached, InputAudio + other.InputAudio,
    CachedAudio + other.CachedAudio, Output + other.Output, CacheWrite + other.CacheWrite);
}
