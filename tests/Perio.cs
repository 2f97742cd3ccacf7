/*
 * Test helpers: Call runs one tool inside its own begun and ended session turn, Json parses text
 * to an object, and Depth reads a probing value.
 */
using System.Text.Json.Nodes;
using BrideTro.Perio;

namespace BrideTro.Perio.Tests;

/// <summary>Runs calls as a host does: each in its own turn.</summary>
internal static class Perio
{
    private static int _turns;

    public static ToolOutcome Call(PerioSession session, string tool, string json = "{}")
    {
        // The atomic counter gives every turn a distinct id such as t1 or t2.
        session.BeginTurn($"t{Interlocked.Increment(ref _turns)}");
        try
        {
            return PerioTools.Execute(session, tool, json);
        }
        finally
        {
            session.EndTurn();
        }
    }

    public static JsonObject Json(string text) => JsonNode.Parse(text)!.AsObject();

    public static int? Depth(PerioSession session, int tooth, Site site) => session.Chart.Probing(tooth, site);
}
