// Reads one turn per line from standard input, as a host program would: a tool name followed by
// JSON arguments is a model's call; any other line is spoken words for the deterministic reader.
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
        outcomes = [PerioTools.Execute(session, parts[0], parts.Length > 1 ? parts[1] : "")];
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
    }
    session.EndTurn();
    previous = line;
}

Console.WriteLine("Rows:");
foreach (var row in OdPerioMapping.ToRows(session.Chart))
    Console.WriteLine($"  {row.SequenceType} {row.IntTooth}: tooth {row.ToothValue}, MB {row.MBvalue} B {row.Bvalue} DB {row.DBvalue} ML {row.MLvalue} L {row.Lvalue} DL {row.DLvalue}");
