// Reads one turn per line from standard input, as a host program would: a tool name followed by
// JSON arguments is a model's call; any other line is spoken words for the deterministic reader.
using System.Text.Json;
using System.Text.Json.Nodes;
using BrideTro.Perio;

var session = new PerioSession();
string? previous = null;
int turn = 0;
string? line;
while ((line = Console.ReadLine()) is not null)
{
    if (string.IsNullOrWhiteSpace(line))
        continue;
    Console.WriteLine($"> {line}");
    session.BeginTurn($"turn-{++turn}");
    var parts = line.Trim().Split(' ', 2);
    IReadOnlyList<ToolOutcome> outcomes;
    if (PerioTools.Names.Contains(parts[0]))
    {
        string arguments = parts.Length > 1 ? parts[1] : "";
        // A model's update_perio is relayed as a host does: marks said on a side the tooth is not
        // charted on go to the side being charted, and the output says so.
        JsonObject? call = null;
        try { call = JsonNode.Parse(arguments) as JsonObject; } catch (JsonException) { }
        var placed = parts[0] == PerioTools.Update && call is not null ? PerioTools.PlaceMarks(session, call) : null;
        var outcome = PerioTools.Execute(session, parts[0], placed?.Args.ToJsonString() ?? arguments);
        outcomes = [placed is { } moved && outcome.Ok ? outcome with { Output = PerioText.Placed(outcome.Output, moved.Side) } : outcome];
    }
    else if (LocalCall.Read(line, session, out _, previous) is { } call)
    {
        Console.WriteLine($"  reader: {LocalCall.Word(call.Rule)} -> {call.Tool}");
        outcomes = PerioTools.ExecuteAll(session, call.Tool, call.Calls);
    }
    else
    {
        Console.WriteLine("  reader: no; the model takes the turn");
        outcomes = [];
    }
    foreach (var outcome in outcomes)
    {
        Console.WriteLine($"  {outcome.Name}: {outcome.Output}");
        if (outcome.Say is not null)
            Console.WriteLine($"  clinician: {outcome.Say}");
        foreach (var skipped in outcome.Skipped ?? [])
            Console.WriteLine($"  clinician: {skipped.Say}");
    }
    session.EndTurn();
    previous = line;
}

Console.WriteLine("Rows:");
foreach (var row in OdPerioMapping.ToRows(session.Chart))
    Console.WriteLine($"  {row.SequenceType} {row.IntTooth}: tooth {row.ToothValue}, MB {row.MBvalue} B {row.Bvalue} DB {row.DBvalue} ML {row.MLvalue} L {row.Lvalue} DL {row.DLvalue}");
