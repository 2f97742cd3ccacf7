/*
 * Turns the model's function calls into chart writes and head moves for one perio exam session.
 * Definitions builds each tool's JSON schema from the shared name tables, so the teeth, sites,
 * measures and marks the model may send follow those tables. Execute needs an open turn. It parses
 * the arguments, works out a CallTarget for the call, dispatches by name to a handler, and lets
 * AfterCall end the probing run and attach the target. Handlers check the arguments and build a
 * list of (cell, value) writes. They refuse clashing or unconfirmed changes, then hand the writes
 * and the new heads to the session in one ApplyVoice call. Every refusal carries one text for the
 * model and one for the clinician.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrideTro.Perio;

/// <summary>The perio tools the model calls during a turn: their definitions, and the code
/// that checks each call's arguments, applies it to the session and says why not when it
/// is refused.</summary>
public static class PerioTools
{
    /// <summary>A run of numbers, with any mark or finding said along the way.</summary>
    public const string Stream = "stream_perio";

    /// <summary>Yes or no for a mark, site by site in probe order.</summary>
    public const string StreamMarks = "stream_marks";

    /// <summary>Sets or clears values at sites the clinician names on one tooth. It never
    /// moves a head.</summary>
    public const string Update = "update_perio";

    /// <summary>Activates a measurement and/or moves its head.</summary>
    public const string SetHead = "set_head";

    /// <summary>Skips teeth for the whole exam, or brings them back.</summary>
    public const string MarkMissing = "mark_missing";

    /// <summary>Passes the tooth the probe is on, on this pass only.</summary>
    public const string SkipTooth = "skip_tooth";

    /// <summary>Takes the last voice change back.</summary>
    public const string UndoTool = "undo";

    /// <summary>Puts back the last change that was undone.</summary>
    public const string RedoTool = "redo";

    /// <summary>Reads recorded values for their teeth (omit them for the whole chart).</summary>
    public const string GetChartData = "get_chart_data";

    /// <summary>Messages the clinician.</summary>
    public const string ShowMessage = "show_message";

    /// <summary>An empty function call for when the right answer is no charting action at
    /// all.</summary>
    public const string NoAction = "no_action";

    /// <summary>The exam is finished.</summary>
    public const string Finish = "finish_perio_exam";

    /// <summary>Saves the exam to Open Dental, and only when the clinician says "submit"
    /// or "save" as a command.</summary>
    public const string Submit = "submit_perio_exam";

    /// <summary>Clears one kind of value, all the marks, or everything.</summary>
    public const string Clear = "clear_perio";

    /// <summary>
    /// Every key update_perio accepts: the tooth, overwrite, one key per site value kind and per
    /// mark from the name tables, and mobility. UpdateWrites, ReadWhole and TargetOf all check keys
    /// against this one list, so a kind added to PerioNames.SiteValues or MarkerFlags is accepted
    /// by all three at once.
    /// </summary>
    private static readonly string[] UpdateFields =
    [
        "tooth", Overwrite,
        .. PerioNames.SiteValues.Select(v => v.Name),
        .. PerioNames.MarkerFlags.Select(m => m.Name),
        "mobility",
    ];

    /// <summary>
    /// RefuseRun adds this tag to the target's aims when it refuses a stream_perio call whose
    /// numbers differ from the ones heard. Whoever reads the target can then tell a call held
    /// against the words from an ordinary one.
    /// </summary>
    public const string HeldAgainstTheWords = "agrees with the words";

    /// <summary>
    /// The keys stream_perio accepts. DoStream refuses any other key through UnknownField, and
    /// ReadWhole treats any other key as an unreadable call, so TargetOf gives no target for it.
    /// </summary>
    private static readonly string[] StreamFields = ["run", "tooth", "side", "arch", "type", "until", Overwrite];

    /// <summary>
    /// It is a const, so the static initializers above that use it (UpdateFields, StreamFields)
    /// already see its value even though it is declared after them. A static readonly string here
    /// would still be null when those arrays are built.
    /// </summary>
    private const string Overwrite = "overwrite";

    /// <summary>
    /// stream_marks has no arch, until or overwrite. A yes/no pass starts from a tooth and side,
    /// from a mark's box, or from the mark in focus.
    /// </summary>
    private static readonly string[] StreamMarksFields = ["run", "type", "tooth", "side"];

    /// <summary>
    /// When an undone or redone group touches more distinct cells than this, DoUndo reports only a
    /// count of the cells applied and points the model to get_chart_data instead of listing every
    /// value.
    /// </summary>
    private const int MaxValuesTold = 48;

    /// <summary>
    /// Every tool Execute dispatches, fourteen in all. ClosedName and Execute's unknown-tool
    /// refusal both read this list, so a new tool needs an entry here as well as a case in
    /// Execute's switch.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
    [
        NoAction, Update, SetHead, SkipTooth, MarkMissing,
        UndoTool, RedoTool, Clear, GetChartData, ShowMessage, Finish, Submit,
        StreamMarks, Stream,
    ];

    /// <summary>The name when it is one of <see cref="Names"/>, otherwise "other".</summary>
    public static string ClosedName(string? name)
    {
        // Null and any name outside the list both map to "other", so the result always comes from
        // the fourteen names plus that one word.
        return name is not null && Names.Contains(name) ? name : "other";
    }

    /// <summary>The tool definitions sent to the model.</summary>
    public static JsonArray Definitions()
    {
        // A fresh array of one function per tool, each built through Tool with
        // additionalProperties false. The descriptions carry the same rules the handlers below
        // enforce, for example that a stream_marks start needs type, tooth and side, or that a
        // fill with until takes numbers only.
        JsonArray tools =
        [
            Tool(NoAction,
                "Use when nothing should change: speech that is not charting, or a request you answered with show_message.",
                new JsonObject { ["reason"] = new JsonObject { ["type"] = "string", ["description"] = "Terse reason, under 15 words." } }),
            Tool(Update,
                "Set or clear values at sites the clinician names on one tooth: a named site, a mark, furcation, mobility, a clear. For a tooth's values in the order spoken, use stream_perio with the tooth and its side. Does not move any head.",
                UpdateProperties(),
                "tooth"),
            Tool(SetHead,
                "Activate a measurement and/or move its head. A tooth alone moves the head to it when it is coming up on the side the head is on; a tooth with a side moves it to that tooth's first site on that side, wherever it is. A side, an arch or both with no tooth (\"the lingual\", \"the bottom\", \"upper lingual\") move it to where that pass still has sites to chart: the app finds the pass and the tooth in the exam's probe order (a side alone is on the arch being charted, or the other arch when that side is done there). Give a side, an arch or an exact site only when the clinician names one. In a yes/no pass, a tooth with no side, at a site the probe has passed and the pass has not answered, moves that mark's box instead.",
                new JsonObject
                {
                    ["type"] = MeasureSchema(null),
                    ["tooth"] = ToothSchema(),
                    ["side"] = SideSchema(),
                    ["arch"] = ArchSchema(),
                    ["site"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray(Sites.All.Select(s => (JsonNode)Sites.Name(s)).ToArray()),
                    },
                }),
            Tool(SkipTooth,
                "The clinician skips the tooth the probe is on, on this pass only: the active head moves past it to the next tooth. The tooth stays in the exam and can still be charted; this never marks it missing.",
                new JsonObject { ["tooth"] = ToothSchema() },
                "tooth"),
            Tool(MarkMissing,
                "Skip teeth for the whole exam, as Open Dental's Skip does: grey on the chart and saved as skipped (missing: true, the default); missing: false brings them back. For teeth that are gone, teeth listed to skip, or a tooth the probe is not on: every tooth said, in one call. Only for teeth with no values in this exam; to pass the tooth the probe is on, use skip_tooth.",
                new JsonObject
                {
                    ["teeth"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["items"] = ToothSchema() },
                    ["missing"] = new JsonObject { ["type"] = "boolean" },
                },
                "teeth"),
            Tool(UndoTool,
                "Take back the last voice change, whatever the clinician said last. Typed edits are never undone.",
                []),
            Tool(RedoTool,
                "Put back the last change that was undone.",
                []),
            Tool(Clear,
                "Clear one kind of value, all the marks, or everything, in the whole exam or on the side being charted (\"clear the bleeding\", \"clear all the marks on this side\", \"clear everything\"). Not for one site: that is update_perio with null. Never ask first: \"undo\" takes it back.",
                new JsonObject
                {
                    ["what"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray(PerioKindNames.Names.Select(n => (JsonNode)n.Name)
                            .Append((JsonNode)"all")
                            .ToArray()),
                    },
                    ["where"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray((JsonNode)"exam", (JsonNode)"side"),
                        ["description"] = "\"side\" only when the clinician says this side; otherwise the whole exam.",
                    },
                },
                "what"),
            Tool(GetChartData,
                "Read recorded values (probing, recession, MGJ, furcation, marks, mobility, CAL). Omit teeth for the whole chart, which also returns site percentages. Use before answering any question about the chart.",
                new JsonObject
                {
                    ["teeth"] = new JsonObject { ["type"] = "array", ["items"] = ToothSchema() },
                }),
            Tool(ShowMessage,
                "Show the clinician a short message. The only way to answer a question or to explain a problem you cannot fix yourself. It says what happened or what to say, never a question.",
                new JsonObject
                {
                    ["level"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray((JsonNode)"info", (JsonNode)"error") },
                    ["message"] = new JsonObject { ["type"] = "string" },
                },
                "level",
                "message"),
            Tool(Finish,
                "The clinician is done charting perio for now.",
                []),
            Tool(Submit,
                "Save the exam to Open Dental. Call ONLY when the clinician says 'submit' or 'save' as a command.",
                []),
            Tool(StreamMarks,
                "Yes or no for a mark, site by site in probe order: the clinician going back over teeth for bleeding (or suppuration, plaque, calculus). Each answer sets (true, yes) or clears (false, no) the mark on the next site, and that mark's head moves on; the probing head never moves. Another mark or a finding said along the way goes in run right after the answer it was said after, and the app puts it on that answer's site. A sentence that is only answers: leave type and tooth out; it continues the mark in focus, and does nothing when none is. The mark named with no tooth (\"bleeding\", \"and for bleeding\", \"back to bleeding\"): type only; the app picks where it starts. A start (\"bleeding from 1 facial\"): type, tooth and side; side is required, the one named or else the side those teeth were just probed on (latest_probing). run may be empty to only move there. A mark said with numbers goes in stream_perio's run, not here.",
                new JsonObject
                {
                    ["run"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["anyOf"] = new JsonArray(
                                new JsonObject { ["type"] = "boolean" },
                                MarkItem(),
                                FindingItem()),
                        },
                        ["description"] = "What the clinician said, in the order said: true for each yes, false for each no, and each mark or finding right after the answer it was said after.",
                    },
                    ["type"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray(PerioNames.MarkerFlags.Select(m => (JsonNode)m.Name).ToArray()),
                    },
                    ["tooth"] = ToothSchema(),
                    ["side"] = SideSchema(),
                }, "run"),
            Tool(Stream,
             "Record a run: the numbers the clinician said, in the order said, with any mark or finding said along the way; the app puts the numbers in probe order. Without tooth: at the head of the active measurement, or of the one type names; the head moves on along the probe path, skipping missing teeth. With tooth and side: the clinician dictating from that tooth, the run going on along the path and the head with it; or, on a tooth already charted, a correction of that tooth only, one call per tooth, the head staying where it is. With side and/or arch and no tooth: the clinician moving to a pass (\"around to the lingual, 3 2 3\", \"the bottom, 2 2 3\"), the run starting where that pass still has sites to chart, the app finding the pass and the tooth in the exam's probe order (a side alone is on the arch being charted, or the other arch when that side is done there), and the head going on along the path. A mark or finding goes in run right after the number it was said after, and the app puts it on that number's tooth. The result says where the run ended, and anything it could not place.",
             new JsonObject
             {
                 ["run"] = new JsonObject
                 {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["items"] = new JsonObject
                     {
                         ["anyOf"] = new JsonArray(
                             new JsonObject
                             {
                                 ["type"] = "integer",
                                 ["minimum"] = PerioRules.MinRecession,
                                 ["maximum"] = PerioRules.MaxMm,
                             },
                             MarkItem(),
                             FindingItem()),
                     },
                    ["description"] = "What the clinician said, in the order said: each number in millimeters, and each mark or finding right after the number it was said after. A number is negative only for recession, the gum above the CEJ (\"minus 1\").",
                 },
                 ["tooth"] = ToothSchema(),
                 ["side"] = SideSchema(),
                 ["arch"] = ArchSchema(),
                 ["type"] = MeasureSchema("The measurement the run is for; the active one if left out. At the head (no tooth, side or arch), only probing (\"back to probing, 2 2 2\"); recession and MGJ are taken up with set_head."),
                 ["until"] = new JsonObject
                 {
                     ["anyOf"] = new JsonArray(ToothSchema(), new JsonObject
                     {
                         ["type"] = "string",
                         ["enum"] = new JsonArray((JsonNode)"pass_end"),
                     }),
                     ["description"] = """Fill: repeat run's numbers from the head, or from tooth and side, up to, not including, this tooth, or "pass_end" to the end of that pass, on sites with no value. For "zeros all the way to 11", "zero all across the linguals".""",
                 },
                 [Overwrite] = OverwriteSchema(),
             }, "run"),
        ];
        // A new array is built on each call, so a caller may change the one it gets without
        // touching any other copy.
        return tools;
    }

    /// <summary>
    /// Wraps a property map into the function shape the model receives: a strict object schema with
    /// the given properties, and a required list only when names are passed. Tools with no
    /// arguments (undo, redo, finish, submit) get an empty properties object and no required key at
    /// all.
    /// </summary>
    private static JsonObject Tool(string name, string description, JsonObject properties, params string[] required)
    {
        var parameters = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
        };
        if (required.Length > 0)
        {
            parameters["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray());
        }
        return new JsonObject
        {
            ["type"] = "function",
            ["name"] = name,
            ["description"] = description,
            ["parameters"] = parameters,
        };
    }

    /// <summary>A mark said along a run, right after the number or answer it was said after.</summary>
    private static JsonObject MarkItem()
    {
        // A mark is told apart from a number or a finding in a run by its required mark key. site
        // and tooth are optional and move the mark off the site of the number or answer just
        // before it.
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["mark"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(PerioNames.MarkerFlags.Select(m => (JsonNode)m.Name).ToArray()),
                },
                ["site"] = RiderSiteSchema(
                    "Only when the clinician names one: distal, mesial or mid on the side of the number or answer before it, or the exact site when the clinician names its side too (\"distolingual\" DL); otherwise that number's or answer's own site."),
                ["tooth"] = RiderToothSchema(),
            },
            ["required"] = new JsonArray((JsonNode)"mark"),
            ["additionalProperties"] = false,
        };
    }

    /// <summary>
    /// A finding said inside a run: a kind from PerioRun.Findings with a required integer value. It
    /// is placed like a mark, on the site of the item before it. Its bounds are the same
    /// MinRecession to MaxMm as a run number, so a negative value is only as low as MinRecession
    /// allows.
    /// </summary>
    private static JsonObject FindingItem()
    {
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["finding"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(PerioRun.Findings.Select(f => (JsonNode)f.Kind).ToArray()),
                },
                ["value"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = PerioRules.MinRecession,
                    ["maximum"] = PerioRules.MaxMm,
                    ["description"] = "Negative only for recession, the gum above the CEJ (\"minus 2 mm recession\").",
                },
                ["site"] = RiderSiteSchema(
                    "Only when the clinician names one, as for a mark. Left out: recession and mgj at the tooth's mid site, furcation where the tooth has one. Never for mobility."),
                ["tooth"] = RiderToothSchema(),
            },
            ["required"] = new JsonArray((JsonNode)"finding", (JsonNode)"value"),
            ["additionalProperties"] = false,
        };
    }

    private static JsonObject RiderToothSchema()
    {
        // ToothSchema returns a new object on each call, so adding a description here does not
        // reach the plain tooth fields that share the same range.
        var s = ToothSchema();
        s["description"] = """Only when the clinician names the tooth ("bleeding on 5 mesial", "recession 2 on 28"): it goes on that tooth, on the run's side.""";
        return s;
    }

    /// <summary>
    /// The enum joins the relative words in PerioRun.SiteWords with the exact site names. A rider
    /// can then say mid or mesial on the run's side, or name a site such as DL outright.
    /// </summary>
    private static JsonObject RiderSiteSchema(string description)
    {
        return new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray(PerioRun.SiteWords.Concat(Sites.All.Select(Sites.Name)).Select(w => (JsonNode)w).ToArray()),
            ["description"] = description,
        };
    }

    private static JsonObject ToothSchema()
    {
        // Teeth 1 to 32. The handlers check the same range again with Teeth.IsValid and refuse
        // anything outside it, so this bound only guides the model.
        return new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 32 };
    }

    private static JsonObject ArchSchema()
    {
        // Only "upper" and "lower". DoStream and TryNamedPass read the word through
        // PerioNames.TryParseArch, and TargetOf writes it back as the same two words in its pass
        // aim.
        return new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray((JsonNode)"upper", (JsonNode)"lower"),
            ["description"] = "An arch the clinician names with no tooth: \"the bottom\", \"on the lowers\", \"the upper lingual\".",
        };
    }

    private static JsonObject SideSchema()
    {
        // The enum is built from every Side value through PerioNames.Of, so adding a side to the
        // enum adds it here with no further change.
        return new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray(Enum.GetValues<Side>().Select(s => (JsonNode)PerioNames.Of(s)).ToArray()),
        };
    }

    /// <summary>
    /// The description is optional. set_head passes null and takes the bare enum, while
    /// stream_perio adds its note that a run at the head may only name probing.
    /// </summary>
    private static JsonObject MeasureSchema(string? description)
    {
        var schema = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray(Enum.GetValues<Measure>().Select(m => (JsonNode)PerioNames.Of(m)).ToArray()),
        };
        if (description is not null)
        {
            schema["description"] = description;
        }
        return schema;
    }

    private static JsonObject OverwriteSchema()
    {
        // Shared by update_perio and stream_perio. Confirmed reads the flag, and Unconfirmed
        // refuses any call that would change a charted number to a different one unless it is
        // true.
        return new JsonObject
        {
            ["type"] = "boolean",
            ["description"] = "true when the clinician names a tooth already charted and says its numbers again, with or without \"actually\", \"sorry\" or \"make that\" (\"4 distobuccal is 5\"). Without it, a call that would change a charted number is refused.",
        };
    }

    private static JsonObject UpdateProperties()
    {
        // update_perio's arguments: a site map per site value kind with integer-or-null values, a
        // site map per mark with boolean values, and mobility as a single tooth-level value.
        var props = new JsonObject
        {
            ["tooth"] = ToothSchema(),
            [Overwrite] = OverwriteSchema(),
        };
        foreach (var (name, field) in PerioNames.SiteValues)
        {
            // Each field gets its own wording. Any field not named in the switch is described as
            // furcation, using the molar furcation sites PerioRules gives for upper and lower.
            var noun = field switch
            {
                Field.Probing => "depth in mm",
                Field.GingivalMargin => "recession in mm (negative: the gum above the CEJ, \"minus 2\")",
                Field.Mgj => "MGJ in mm (never on the upper lingual)",
                _ => $"furcation grade, molars only (upper molar: {PerioRules.FurcationSites(true)}; lower molar: {PerioRules.FurcationSites(false)})",
            };
            // The lower bound comes from PerioRules.Lowest for each field and the upper bound is
            // MaxMm for every field. Null is allowed in the type and clears that site.
            props[name] = SiteMap(new JsonObject
            {
                ["type"] = new JsonArray((JsonNode)"integer", (JsonNode)"null"),
                ["minimum"] = PerioRules.Lowest(field),
                ["maximum"] = PerioRules.MaxMm,
            }, "Site to " + noun + "; null clears the site.");
        }
        // Marks take booleans only: true sets the mark and false clears it. ReadWhole treats a
        // null mark value as unreadable and UpdateWrites refuses it, so null has no meaning for
        // marks.
        foreach (var (name, _) in PerioNames.MarkerFlags)
        {
            props[name] = SiteMap(new JsonObject { ["type"] = "boolean" },
                "Site to true (mark) or false (clear). Sites you leave out are unchanged.");
        }
        // Mobility is one value for the whole tooth, not a site map. UpdateWrites writes it under
        // CellKey.ToothLevel.
        props["mobility"] = new JsonObject
        {
            ["type"] = new JsonArray((JsonNode)"integer", (JsonNode)"null"),
            ["minimum"] = 0,
            ["maximum"] = PerioRules.MaxMm,
            ["description"] = "Tooth mobility grade; null clears it.",
        };
        return props;
    }

    /// <summary>
    /// Gives each site its own deep copy of the value schema. A JsonNode can have only one parent,
    /// so adding the same node under several site keys would throw.
    /// </summary>
    private static JsonObject SiteMap(JsonObject valueSchema, string description)
    {
        var properties = new JsonObject();
        foreach (var site in Sites.All)
        {
            properties[Sites.Name(site)] = valueSchema.DeepClone();
        }
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["description"] = description,
            ["properties"] = properties,
        };
    }

    /// <summary>
    /// Entry point for one tool call. Empty or non-object arguments become an empty object, and
    /// malformed JSON becomes a refusal with no target. The target is worked out before the handler
    /// runs, so it describes the call against the chart and heads as they were, not as the handler
    /// leaves them.
    /// </summary>
    public static ToolOutcome Execute(PerioSession session, string name, string argumentsJson)
    {
        // Calling outside a turn is a programming error, so it throws here rather than returning a
        // refusal for the model to read.
        if (session.OpenTurn is null)
        {
            throw new InvalidOperationException("Tool calls run inside a turn: call BeginTurn first.");
        }
        JsonObject args;
        try
        {
            // Empty or whitespace arguments count as a call with no fields, which suits the tools
            // that take none. Valid JSON that is not an object, such as an array or a number, is
            // also judged as a call with no fields.
            args = string.IsNullOrWhiteSpace(argumentsJson)
                ? new JsonObject()
                : JsonNode.Parse(argumentsJson) as JsonObject ?? new JsonObject();
            // Visiting every object and array makes each child node get built now. Input that
            // fails only when a node is first read, such as an object with a repeated key (which
            // surfaces as ArgumentException), is then caught just below and answered as invalid
            // JSON instead of throwing later inside a handler.
            Walk(args);
        }
        catch (Exception e) when (e is JsonException or ArgumentException)
        {
            // Arguments that could not be read give no target.
            return Fail(name, "The arguments were not valid JSON. Send the call again with valid JSON.") with { Target = null };
        }
        // JSON that parses to something other than an object gives no target, since the empty
        // object used for it says nothing about what the call aimed at.
        CallTarget? target = (!string.IsNullOrWhiteSpace(argumentsJson) && JsonNode.Parse(argumentsJson) is not JsonObject)
            ? null
            : SafeTarget(session, name, args);
        // Dispatch on the exact tool name. no_action, finish and submit change nothing here.
        // finish and submit only return a HostAction in the outcome for the caller to act on.
        var outcome = name switch
        {
            Stream => DoStream(session, args),
            StreamMarks => DoStreamMarks(session, args),
            Update => DoUpdate(session, args),
            SetHead => DoSetHead(session, args),
            SkipTooth => DoSkipTooth(session, args),
            MarkMissing => DoMarkMissing(session, args),
            UndoTool => DoUndo(UndoTool, session, session.Undo()),
            RedoTool => DoUndo(RedoTool, session, session.Redo()),
            Clear => DoClear(session, args),
            GetChartData => DoGetChartData(session, args),
            ShowMessage => DoShowMessage(args),
            NoAction => new ToolOutcome(name, true, PerioText.Ok(null, session), Array.Empty<CellChange>(), null, false, null, null, null),
            Finish => new ToolOutcome(name, true, PerioText.Ok(null, session), Array.Empty<CellChange>(), null, false, HostAction.Finish, null, null),
            Submit => new ToolOutcome(name, true, PerioText.Ok(null, session), Array.Empty<CellChange>(), null, false, HostAction.Submit, null, null),
            _ => Fail(name, $"There is no tool named {name}. The perio tools are: {string.Join(", ", Names)}."),
        };
        // AfterCall runs for every dispatched outcome, refusals included, so the computed target
        // is attached even to a refused call.
        return AfterCall(session, name, outcome, target);
    }

    /// <summary>
    /// TargetOf reads the arguments loosely and can throw on shapes the handlers would refuse.
    /// Those exceptions become a null target, so working out the target never stops the call
    /// itself.
    /// </summary>
    private static CallTarget? SafeTarget(PerioSession session, string name, JsonObject args)
    {
        try
        {
            return TargetOf(session, name, args);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static ToolOutcome AfterCall(PerioSession session, string name, ToolOutcome outcome, CallTarget? target)
    {
        // A successful call that is not itself a run, a message, a read or no_action ends the
        // probing run the session is keeping (Ran notes one after each probing run). A failed call
        // leaves that run open.
        if (outcome.Ok && name is not (Stream or NoAction or ShowMessage or GetChartData))
        {
            session.EndProbingRun();
        }
        // The handler's own target, when it set one (as DoStreamMarks does for ignored answers),
        // wins over the one computed before the call.
        return outcome with { Target = outcome.Target ?? target };
    }

    /// <summary>
    /// Reads a stream_perio run from raw JSON, with false as stream_perio's reading rather than
    /// stream_marks' true. Any parse or read failure gives null instead of an exception.
    /// </summary>
    private static PerioRun.Run? RunOf(string? argumentsJson)
    {
        try
        {
            return PerioRun.Read(JsonNode.Parse(argumentsJson ?? ""), false);
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    public static IReadOnlyList<int>? StreamValues(string argumentsJson)
    {
        var run = RunOf(argumentsJson);
        // No numbers are given for unreadable arguments, an empty run, or a run holding any
        // BadPlace item.
        if (run is null || run.Count <= 0 || run.Items.Any(i => i is PerioRun.BadPlace))
        {
            return null;
        }
        return run.Numbers;
    }

    public static bool HasRiderBeforeLastNumber(string argumentsJson)
    {
        // Unreadable arguments count as having no rider before the last number.
        return RunOf(argumentsJson)?.HasRiderBeforeLastPlace ?? false;
    }

    /// <summary>
    /// Refuses a stream_perio call whose numbers (written) differ from the numbers heard (said), or
    /// that match but place a rider too early. The refusal carries the target of a rebuilt call:
    /// the heard numbers first, then every rider, tagged HeldAgainstTheWords. Nothing is written.
    /// </summary>
    public static ToolOutcome RefuseRun(PerioSession session, string argumentsJson, IReadOnlyList<int> said, IReadOnlyList<int> written)
    {
        // Arguments that are not an object become an empty object, so the rebuilt call then
        // carries only run.
        var parsed = JsonNode.Parse(argumentsJson) as JsonObject ?? new JsonObject();
        var args = (JsonObject)parsed.DeepClone();
        // Only object items (marks and findings) are kept from the original run. Each is
        // deep-cloned, since a node already inside one array cannot be added to another.
        IEnumerable<JsonNode> riders = parsed["run"] is JsonArray items
            ? items.OfType<JsonObject>().Select(r => r.DeepClone())
            : Array.Empty<JsonNode>();
        // For example, heard 3 2 3 and a call run of [3, {mark}, 3] gives a rebuilt run of [3, 2,
        // 3, {mark}].
        var run = new List<JsonNode>(said.Select(n => (JsonNode)n));
        run.AddRange(riders);
        args["run"] = new JsonArray(run.ToArray());
        // When the numbers match, the only fault left is where the rider sat, so the model is told
        // to put the mark after the last number. Otherwise both number lists are shown, e.g. "said
        // 3 numbers (3 2 3), and this call has 2 (3 3)".
        string why = written.SequenceEqual(said)
            ? "Nothing was written: the clinician said the mark after all the numbers, so it goes in run after the last number. Call stream_perio again with it there."
            : $"Nothing was written: the clinician said {said.Count} numbers ({string.Join(' ', said)}), and this call has {written.Count} ({string.Join(' ', written)}). Call stream_perio again with every number said, in the order said.";
        CallTarget? target;
        try
        {
            target = TargetOf(session, Stream, args);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            target = null;
        }
        if (target is not null)
        {
            // The record is copied with a new aims set holding the old aims plus the tag.
            target = target with { Aims = new HashSet<string>(target.Aims) { HeldAgainstTheWords } };
        }
        return Fail(Stream, why) with { Target = target };
    }

    /// <summary>
    /// Works out what a call aims at, from its arguments and the session's current chart and heads.
    /// The result holds a set of text tags: a tooth, "tooth key", "tooth key site", "tooth key
    /// n=k", mark boxes, passes, clears and missing states. It also holds a count of places (set
    /// only when the sites could not be listed) and the rider names. It returns null when a writing
    /// tool's arguments fail ReadWhole.
    /// </summary>
    private static CallTarget? TargetOf(PerioSession session, string name, JsonObject args)
    {
        var aims = new HashSet<string>(StringComparer.Ordinal);
        int count = 0;
        HashSet<string>? riders = null;
        // The tooth as text only when it is a valid number. A tooth key that is present but out of
        // range leaves this null, which the cases below turn into a target with no aims or no
        // target.
        string? tooth = TryInt(args["tooth"], out int toothNumber) && Teeth.IsValid(toothNumber)
            ? toothNumber.ToString(CultureInfo.InvariantCulture)
            : null;
        // The four writing tools must pass ReadWhole before any aim is taken from them. Others
        // (set_head, skip_tooth, clear) are read as far as they go.
        if (name is Stream or StreamMarks or Update or MarkMissing)
        {
            if (!ReadWhole(name, args, tooth))
            {
                return null;
            }
        }
        switch (name)
        {
            case Stream:
            {
                if (args["tooth"] is not null)
                {
                    // A tooth that is present but invalid gives an empty target here, not null.
                    if (tooth is null)
                    {
                        break;
                    }
                    var measure = PerioNames.TryParseMeasure(Str(args["type"]), out var named) ? named : session.ActiveMeasure;
                    var field = Measures.FieldOf(measure);
                    // The update_perio key for the measure's field, so a run from a tooth and an
                    // update_perio call name the same cells with the same words.
                    string key = PerioNames.SiteValues.First(v => v.Field == field).Name;
                    var run = PerioRun.Read(args, false);
                    int places = run.Places;
                    aims.Add(tooth);
                    aims.Add(tooth + " " + key);
                    riders = [PerioNames.Of(measure), .. RiderNames(run)];
                    if (!PerioNames.TryParseSide(Str(args["side"]), out var side))
                    {
                        return null;
                    }
                    var stops = PerioNavigator.ToothStops(measure, session.Settings, session.Chart.MissingTeeth, toothNumber, side);
                    // Example: a tooth with three stops on that side and a run of three numbers
                    // adds "tooth k DB", "tooth k B" and "tooth k MB" for a facial side, then n=1
                    // to n=3. When the run is longer than the stops, or there are none, one aim
                    // names the whole side instead.
                    if (stops.Count == 0 || places > stops.Count)
                    {
                        aims.Add($"{tooth} {key} {PerioNames.Of(side)}");
                    }
                    else
                    {
                        foreach (var stop in stops.Take(places))
                        {
                            aims.Add($"{tooth} {key} {Sites.Name(stop.Site)}");
                        }
                    }
                    // n=k counts the places written on the tooth, capped at the number of stops it
                    // has.
                    for (int n = 1; n <= Math.Min(places, stops.Count); n++)
                    {
                        aims.Add($"{tooth} {key} n={n}");
                    }
                    // Riders get their aims from the tooth's stops with no run lead, as Correct
                    // and Along do when the run starts at a named tooth.
                    foreach (var aim in PerioRun.RiderAims(session.Chart, run, stops, null, field, null))
                    {
                        aims.Add(aim);
                    }
                }
                else
                {
                    var measure = PerioNames.TryParseMeasure(Str(args["type"]), out var named) ? named : session.ActiveMeasure;
                    var field = Measures.FieldOf(measure);
                    string key = PerioNames.SiteValues.First(v => v.Field == field).Name;
                    var run = PerioRun.Read(args, false);
                    // A side or arch with no tooth names a pass, except a probing run with only a
                    // side, which SideIgnored treats as a run at the head.
                    bool namesPass = NamesPass(measure, args);
                    Side? passSide = null;
                    bool? maxillary = null;
                    if (namesPass && !TryNamedPass(args, out passSide, out maxillary, out _))
                    {
                        return null;
                    }
                    // A named pass starts where PassStart finds sites left to chart. Otherwise the
                    // run starts at the measure's head, which is null at the end of its path.
                    Position? start = namesPass
                        ? session.PassStart(measure, passSide, maxillary).Start
                        : session.Heads.Of(measure);
                    // Sites are listed only when a plan for every place fits from the start.
                    // Otherwise the aims fall back to the measure and, for a named pass, a "pass
                    // arch side" tag with "-" for what was not named (arch lower alone gives "pass
                    // lower -"). count then carries the number of places instead.
                    IReadOnlyList<Position>? planned = start is Position from && run.Places > 0
                        && PerioNavigator.TryPlanStream(measure, session.Settings, session.Chart.MissingTeeth, from, run.Places, out var plan, out _)
                        ? plan.Positions
                        : null;
                    if (planned is null)
                    {
                        aims.Add(PerioNames.Of(measure));
                        if (namesPass)
                        {
                            string arch = maxillary is bool upper ? (upper ? "upper" : "lower") : "-";
                            string sideName = passSide is Side side ? PerioNames.Of(side) : "-";
                            aims.Add("pass " + arch + " " + sideName);
                        }
                        count = run.Places;
                    }
                    else
                    {
                        foreach (var p in planned)
                        {
                            aims.Add($"{p.Tooth} {key} {Sites.Name(p.Site)}");
                        }
                    }
                    riders = [PerioNames.Of(measure), .. RiderNames(run)];
                    // Only a probing run at the head passes the session's run lead to RiderAims,
                    // as DoStream and Along do when they write. The rider aims then match where
                    // the write would put them.
                    Position? lead = namesPass || measure != Measure.Probing ? null : session.RunLead;
                    foreach (var aim in PerioRun.RiderAims(session.Chart, run, planned, lead, field, null))
                    {
                        aims.Add(aim);
                    }
                }
                break;
            }
            // Aims for update_perio: the tooth, then for each known key either "tooth key"
            // (mobility, or any value that is not a site map, with " clear" added for null) or one
            // aim per site. Only keys that parse as a measure get n=k counts, numbered in the
            // order the written sites appear.
            case Update:
            {
                if (tooth is null)
                {
                    break;
                }
                aims.Add(tooth);
                foreach (var (fieldName, value) in args)
                {
                    if (fieldName is "tooth" or Overwrite || !UpdateFields.Contains(fieldName))
                    {
                        continue;
                    }
                    if (value is not JsonObject sites)
                    {
                        aims.Add(value is null ? tooth + " " + fieldName + " clear" : tooth + " " + fieldName);
                        continue;
                    }
                    bool counted = PerioNames.TryParseMeasure(fieldName, out _);
                    int n = 0;
                    foreach (var (siteName, siteValue) in sites)
                    {
                        Sites.TryParse(siteName, out var site);
                        // A null value and a false mark both clear the site. For example, with a
                        // measure key k, {"tooth":3, k:{"DB":4,"B":null}} gives "3", "3 k", "3 k
                        // DB", "3 k n=1" and "3 k B clear".
                        if (siteValue is null || siteValue is JsonValue flag && flag.TryGetValue<bool>(out var on) && !on)
                        {
                            aims.Add($"{tooth} {fieldName} {Sites.Name(site)} clear");
                            continue;
                        }
                        aims.Add(tooth + " " + fieldName);
                        aims.Add($"{tooth} {fieldName} {Sites.Name(site)}");
                        if (counted)
                        {
                            aims.Add($"{tooth} {fieldName} n={++n}");
                        }
                    }
                }
                break;
            }
            case SetHead:
            case SkipTooth:
            {
                if (tooth is null)
                {
                    break;
                }
                aims.Add(tooth);
                // skip_tooth also adds a "tooth missing" aim and names it as its only rider.
                // set_head aims at the tooth alone.
                if (name == SkipTooth)
                {
                    aims.Add(tooth + " missing");
                    riders = [tooth + " missing"];
                }
                break;
            }
            case StreamMarks:
            {
                // The mark is the named type, else the one in focus, else none. With no mark, no
                // "marks" aim is added.
                Markers? mark = PerioNames.TryParseMark(Str(args["type"]), out var named) ? named : session.Heads.Focus;
                if (mark is Markers marked)
                {
                    aims.Add("marks " + PerioNames.Of(marked));
                }
                if (args["tooth"] is null)
                {
                    // With no tooth, the aim is the box the mark would resume from, or a bare
                    // "marks box" when there is no mark or no box.
                    aims.Add(mark is Markers boxed && session.Heads.OfMark(boxed) is Position box
                        ? $"marks box {box.Tooth} {box.Site}"
                        : "marks box");
                }
                else if (tooth is not null)
                {
                    aims.Add(tooth);
                    if (PerioNames.TryParseSide(Str(args["side"]), out var side))
                    {
                        aims.Add(tooth + " " + PerioNames.Of(side));
                    }
                }
                var run = PerioRun.Read(args, true);
                count = run.Places;
                Position? from;
                // The plan starts at the tooth's first probing stop on the named side, or
                // otherwise at the mark's box. With no start at all, planned stays null and
                // RiderAims gets no sites.
                if (tooth is not null && PerioNames.TryParseSide(Str(args["side"]), out var startSide))
                {
                    var stops = PerioNavigator.ToothStops(Measure.Probing, session.Settings, session.Chart.MissingTeeth, toothNumber, startSide);
                    from = stops is { Count: >= 1 } ? stops[0] : null;
                }
                else
                {
                    from = mark is Markers resumed ? session.Heads.OfMark(resumed) : null;
                }
                // Math.Max plans one place even for an empty run, the call that only moves the
                // box, so the start still appears as a planned site.
                IReadOnlyList<Position>? planned = from is Position origin
                    && PerioNavigator.TryPlanStream(Measure.Probing, session.Settings, session.Chart.MissingTeeth, origin, Math.Max(run.Places, 1), out var plan, out _)
                    ? plan.Positions
                    : null;
                foreach (var aim in PerioRun.RiderAims(session.Chart, run, planned, null, null, mark))
                {
                    aims.Add(aim);
                }
                riders = [.. RiderNames(run)];
                break;
            }
            case Clear:
            {
                // A missing where counts as "exam", the same default DoClear uses.
                aims.Add("clear " + Str(args["what"]) + " " + (Str(args["where"]) ?? "exam"));
                break;
            }
            case MarkMissing:
            {
                if (args["teeth"] is JsonArray teeth)
                {
                    // Only a JSON false for missing gives "present". A missing key gives
                    // "missing", as in DoMarkMissing's default.
                    string state = args["missing"] is JsonValue missing && missing.TryGetValue<bool>(out var isMissing) && !isMissing
                        ? "present"
                        : "missing";
                    foreach (var item in teeth)
                    {
                        TryInt(item, out int listed);
                        aims.Add(listed.ToString(CultureInfo.InvariantCulture));
                        aims.Add($"{listed} {state}");
                    }
                }
                break;
            }
        }
        return new CallTarget(aims, count, riders);
    }

    /// <summary>
    /// Strict yes-or-no reading used only by TargetOf for mark_missing, update_perio, stream_perio
    /// and stream_marks. It repeats the shape checks their handlers make: known keys, valid teeth,
    /// a parseable side, type and arch, a readable run. It returns false where the handler would
    /// refuse, but never writes a message.
    /// </summary>
    private static bool ReadWhole(string name, JsonObject args, string? tooth)
    {
        if (name == MarkMissing)
        {
            // mark_missing may hold only teeth and missing. Every listed tooth must be a valid
            // number and the list must not be empty.
            if (!args.All(kv => kv.Key is "teeth" or "missing"))
            {
                return false;
            }
            if (args["teeth"] is not JsonArray teeth || teeth.Count == 0)
            {
                return false;
            }
            if (!teeth.All(item => TryInt(item, out int listed) && Teeth.IsValid(listed)))
            {
                return false;
            }
            if (args.ContainsKey("missing"))
            {
                // missing, when present, must be a JSON boolean, so a null or a string makes the
                // call unreadable.
                return args["missing"] is JsonValue missing && missing.TryGetValue<bool>(out _);
            }
            return true;
        }
        // Any name reaching here other than update_perio or stream_perio is stream_marks, since
        // only the four tools above call this.
        string[] fields = name == Update ? UpdateFields : name == Stream ? StreamFields : StreamMarksFields;
        if (args.Any(kv => !fields.Contains(kv.Key)))
        {
            return false;
        }
        if (args["tooth"] is not null && tooth is null)
        {
            return false;
        }
        // stream_perio and stream_marks need a side whenever a tooth is given. update_perio is one
        // tooth and has no side key at all.
        if (name != Update && args["tooth"] is not null && args["side"] is null)
        {
            return false;
        }
        // A stream_marks side is only part of a start, so it cannot come without a tooth.
        if (name == StreamMarks && args["side"] is not null && args["tooth"] is null)
        {
            return false;
        }
        // A stream_perio arch goes only with no tooth, and must be upper or lower.
        if (name == Stream && args["arch"] is JsonNode arch
            && (args["tooth"] is not null || !PerioNames.TryParseArch(Str(arch), out _)))
        {
            return false;
        }
        if (name == Update)
        {
            if (tooth is null)
            {
                return false;
            }
            foreach (var (key, value) in args)
            {
                // overwrite is read only when it is a JSON boolean. Any other overwrite value
                // falls through to the site map check below and fails there.
                if (key == "tooth" || key == Overwrite && value is JsonValue overwrite && overwrite.TryGetValue<bool>(out _))
                {
                    continue;
                }
                if (key == "mobility")
                {
                    if (value is null || TryInt(value, out _))
                    {
                        continue;
                    }
                    return false;
                }
                if (value is not JsonObject sites)
                {
                    return false;
                }
                bool isMark = PerioNames.TryParseMark(key, out _);
                var seen = new HashSet<Site>();
                foreach (var (siteName, siteValue) in sites)
                {
                    if (!Sites.TryParse(siteName, out var site) || !seen.Add(site))
                    {
                        return false;
                    }
                    // A null site clears a site value, but a mark must be true or false, so a null
                    // mark makes the call unreadable.
                    if (siteValue is null)
                    {
                        if (!isMark)
                        {
                            continue;
                        }
                        return false;
                    }
                    // Mark values must be booleans and site values must pass TryInt. Each site
                    // name must parse and appear once per key.
                    bool unread = isMark
                        ? !(siteValue is JsonValue flag && flag.TryGetValue<bool>(out _))
                        : !TryInt(siteValue, out _);
                    if (unread)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        if (args["side"] is not null && !PerioNames.TryParseSide(Str(args["side"]), out _))
        {
            return false;
        }
        if (name == Stream)
        {
            if (args["type"] is not null && !PerioNames.TryParseMeasure(Str(args["type"]), out _))
            {
                return false;
            }
            // The rest of stream_perio: type must parse as a measure and the run must read with no
            // error. The lines after it do the same for stream_marks with a mark type and a yes/no
            // run.
            return PerioRun.Read(args, false).Error is null;
        }
        if (args["type"] is not null && !PerioNames.TryParseMark(Str(args["type"]), out _))
        {
            return false;
        }
        return PerioRun.Read(args, true).Error is null;
    }

    /// <summary>
    /// Handles stream_perio in three shapes, tried in order: a named pass (side and/or arch, no
    /// tooth), a run at the measure's head (no tooth), and a run from a named tooth. A run from a
    /// tooth either carries on along the path like a head run, or, when Moves says the head stays
    /// put, becomes a correction of that tooth alone.
    /// </summary>
    private static ToolOutcome DoStream(PerioSession session, JsonObject args)
    {
        string? unknown = UnknownField(Stream, args, StreamFields);
        if (unknown is not null)
        {
            return Fail(Stream, unknown);
        }
        var run = PerioRun.Read(args, false);
        if (run.Error is string error)
        {
            return Fail(Stream, error);
        }
        if (run.Count == 0)
        {
            return Fail(Stream, "stream_perio needs a run with at least one number, in the order said.");
        }
        // type defaults to the active measure. A type that is present but not a measure is refused
        // rather than falling back.
        Measure measure = session.ActiveMeasure;
        if (args["type"] is not null && !PerioNames.TryParseMeasure(Str(args["type"]), out measure))
        {
            return Fail(Stream, "type must be probing, recession or mgj.");
        }
        string spoken = PerioNames.Of(measure);
        // The call stops with the text PerioRun.OwnKind gives for this run and field, when it
        // gives one.
        string? ownKind = PerioRun.OwnKind(run, Measures.FieldOf(measure), null);
        if (ownKind is not null)
        {
            return Fail(Stream, ownKind);
        }
        Until? until = null;
        // until makes the call a fill. It takes a valid tooth or "pass_end", and repeats numbers
        // only, so a fill that carries a mark or finding is refused.
        if (args["until"] is JsonNode untilNode)
        {
            if (!TryReadUntil(untilNode, out var upTo))
            {
                return Fail(Stream, "until is a tooth number or \"pass_end\". Nothing was written.");
            }
            if (run.HasRiders)
            {
                return Fail(Stream, "until repeats numbers only: send a mark or finding said with it in its own call. Nothing was written.");
            }
            until = new Until(upTo);
        }
        if (NamesPass(measure, args))
        {
            // A named pass with plain numbers is for probing or the active measure. Recession or
            // MGJ that is not active may reach a pass only as a fill. Otherwise the model is told
            // to take it up with set_head first.
            if (until is null && measure != Measure.Probing && measure != session.ActiveMeasure)
            {
                string active = PerioNames.Of(session.ActiveMeasure);
                return Fail(Stream, $"A run into a side or arch named with no tooth is {active}, the measurement being recorded, unless the clinician said {spoken} for it: a move with numbers (\"around to the lingual, 3 2 3\") goes without type. To record {spoken} along that side, take it up first with set_head(type:\"{spoken}\") and the side or arch; one value all across is a fill with until. Nothing was written.");
            }
            var refused = NamedPassStart(Stream, session, measure, args, out var place);
            if (refused is not null)
            {
                return refused;
            }
            // NamedPassStart returned no refusal, so place.Start has a value here.
            Position start = place.Start!.Value;
            var field = Measures.FieldOf(measure);
            // Outside a fill, a run into a named pass may land only on empty sites: the first
            // planned site already holding a value refuses the whole call. When the plan does not
            // fit, this check is passed over and Along reports how many sites remain.
            if (until is null && PerioNavigator.TryPlanStream(measure, session.Settings, session.Chart.MissingTeeth, start, run.Count, out var plan, out _))
            {
                Position? charted = plan.Positions
                    .Where(p => session.HasValue(new CellKey(p.Tooth, field, p.Site)))
                    .Select(p => (Position?)p)
                    .FirstOrDefault();
                if (charted is Position taken)
                {
                    return Fail(Stream, $"From {start}, the run would reach {taken}, which already has a value. To change values there, name the tooth. Nothing was written.");
                }
            }
            // The head moves on for probing or the active measure. atHead is false, so no run lead
            // is used for a named pass.
            return Along(session, measure, start, run, until, measure == Measure.Probing || measure == session.ActiveMeasure, false);
        }
        if (args["tooth"] is null)
        {
            // Recession or MGJ named while another measure is active is not run at its head. The
            // refusal says where that head is, when it has one.
            if (measure != session.ActiveMeasure && measure != Measure.Probing)
            {
                string why = session.Heads.Of(measure) is Position other
                    ? $"To record {spoken} along the path, take it up first with set_head(type:\"{spoken}\") and no tooth: its head is at {other.Tooth} {Sites.Name(other.Site)} ({PerioNames.Of(Sites.SideOf(other.Site))}), where the next {spoken} values go. Give a tooth only when the clinician names one. A {spoken} value for one tooth goes in update_perio. Nothing was written."
                    : $"To record {spoken} along the path, take it up first with set_head(type:\"{spoken}\"); a {spoken} value for one tooth goes in update_perio. Nothing was written.";
                return Fail(Stream, why);
            }
            // A null head means the measure has reached the end of its path, so the numbers have
            // nowhere to go.
            if (session.Heads.Of(measure) is not Position head)
            {
                return Fail(Stream,
                    "The " + spoken + " head has reached the end of its path. Use set_head to write somewhere else, or update_perio for a specific tooth.",
                    "Those numbers came after the last tooth, so they weren't charted. Say \"jump to\" and a tooth to go back.");
            }
            // From the head the head always moves, and atHead lets a probing run use the session's
            // run lead.
            return Along(session, measure, head, run, until, true, true);
        }
        if (!TryInt(args["tooth"], out int tooth) || !Teeth.IsValid(tooth))
        {
            return Fail(Stream, "tooth must be a number from 1 to 32.");
        }
        if (args["arch"] is not null)
        {
            return Fail(Stream, "arch goes with no tooth: a tooth is on its own arch. Nothing was written.");
        }
        if (!PerioNames.TryParseSide(Str(args["side"]), out var side))
        {
            // The side is required with a tooth. The refusal tells the model where to take it
            // from: the side named, else the active head's side, else the side of the tooth's
            // latest values.
            return Fail(Stream, "A run from a tooth needs its side: facial or lingual. The side the clinician names; otherwise the side the active head is on; otherwise the side of the tooth's most recent values.");
        }
        var stops = PerioNavigator.ToothStops(measure, session.Settings, session.Chart.MissingTeeth, tooth, side);
        // A tooth with no stops for this measure on that side (for example a missing tooth) gets
        // the session's reason through NoStop.
        if (stops.Count == 0)
        {
            return Fail(Stream, NoStop(session, measure, tooth, side));
        }
        // Unless overwrite is set, a tooth whose pass on that side is already fully charted is
        // refused while the head is on the same side in another pass. OtherArch gives that
        // refusal, pointing the model to send the side alone.
        if (!Confirmed(args))
        {
            string? otherArch = OtherArch(session, measure, tooth, side, true);
            if (otherArch is not null)
            {
                return Fail(Stream, otherArch);
            }
        }
        // When the head would not move and the call is not a fill, the run is a correction
        // confined to this tooth. Otherwise it runs along the path from the tooth's first stop.
        bool moves = Moves(session, measure, stops, run.Count, until is not null);
        if (!moves && until is null)
        {
            return Correct(session, measure, tooth, side, stops, run, Confirmed(args));
        }
        return Along(session, measure, stops[0], run, until, moves, false);
    }

    /// <summary>
    /// Returns a refusal text, or null, for a tooth named on a side whose pass is fully charted
    /// while the measure's head is on that side in another pass. It is null for no head, a head on
    /// the other side, a head inside the tooth's pass, or any empty site in that pass on that side.
    /// run picks the closing advice: resend with overwrite for a run, or show_message for a head
    /// move.
    /// </summary>
    private static string? OtherArch(PerioSession session, Measure measure, int tooth, Side side, bool run)
    {
        if (session.Heads.Of(measure) is not Position head || Sites.SideOf(head.Site) != side)
        {
            return null;
        }
        var pass = PerioNavigator.PassOf(session.Settings.Order, tooth, side);
        if (pass.Teeth.Contains(head.Tooth))
        {
            return null;
        }
        var field = Measures.FieldOf(measure);
        if (PerioNavigator.Path(measure, session.Settings, session.Chart.MissingTeeth)
            .Where(p => pass.Teeth.Contains(p.Tooth) && Sites.SideOf(p.Site) == side)
            .Any(p => !session.HasValue(new CellKey(p.Tooth, field, p.Site))))
        {
            return null;
        }
        string spoken = PerioNames.Of(measure);
        string headPass = PerioNavigator.PassOf(session.Settings.Order, head.Tooth, side).Name;
        return $"The {pass.Name} has all its {spoken} already, and the {spoken} head is at {head.Tooth} {Sites.Name(head.Site)}, on the {headPass}. A side said with no tooth (\"around to the lingual\") is the arch the clinician is on: send the side and no tooth. "
            + (run
                ? $"When the clinician named tooth {tooth}, send it again with overwrite:true. Nothing was written."
                : $"When the clinician named tooth {tooth}, tell them with show_message that the {pass.Name} is charted already. Nothing moved.");
    }

    private static bool TryReadUntil(JsonNode until, out int? tooth)
    {
        // tooth stays null for "pass_end", which Along reads as filling to the end of the pass.
        // Any other string, or an invalid tooth, fails.
        tooth = null;
        if (until is JsonValue value && value.TryGetValue<string>(out var word) && word == "pass_end")
        {
            return true;
        }
        if (!TryInt(until, out int upTo) || !Teeth.IsValid(upTo))
        {
            return false;
        }
        tooth = upTo;
        return true;
    }

    /// <summary>
    /// Decides whether a run from a named tooth carries the measure's head on. Recession and MGJ
    /// move only when active, and outside a fill only when the run fits the tooth's stops. With no
    /// head nothing moves. A head already on one of the tooth's stops moves. Otherwise the tooth's
    /// first stop must lie ahead of the head.
    /// </summary>
    private static bool Moves(PerioSession session, Measure measure, IReadOnlyList<Position> stops, int count, bool fill)
    {
        if (measure != Measure.Probing && (measure != session.ActiveMeasure || !fill && count > stops.Count))
        {
            return false;
        }
        if (session.Heads.Of(measure) is not Position head)
        {
            return false;
        }
        // The head is already on this tooth's side: the clinician is dictating at the probe, so
        // the run continues from here.
        if (stops.Contains(head))
        {
            return true;
        }
        var settings = session.Settings;
        var missing = session.Chart.MissingTeeth;
        if (!PerioNavigator.Precedes(measure, settings, missing, head, stops[0]))
        {
            return false;
        }
        // A fill from ahead always moves, since a fill only writes empty sites.
        if (fill)
        {
            return true;
        }
        if (!PerioNavigator.TryPlanStream(measure, settings, missing, stops[0], count, out var plan, out _))
        {
            return false;
        }
        var field = Measures.FieldOf(measure);
        // A plain run from ahead moves only if every site it would cover is still empty. A run
        // reaching any charted site is a correction instead.
        return plan.Positions.All(p => !session.HasValue(new CellKey(p.Tooth, field, p.Site)));
    }

    /// <summary>
    /// Writes a run onto one tooth's stops on one side, leaving every head where it is (unfocused).
    /// The run may not be longer than the tooth's stops: three facial probing stops and four
    /// numbers is refused. A shorter run fills the first stops in order. Changing a charted number
    /// needs overwrite.
    /// </summary>
    private static ToolOutcome Correct(PerioSession session, Measure measure, int tooth, Side side, IReadOnlyList<Position> stops, PerioRun.Run run, bool confirmed)
    {
        string spoken = PerioNames.Of(measure);
        if (run.Count > stops.Count)
        {
            string sites = stops.Count == 1 ? "site" : "sites";
            // The mid_only note tells the model why the tooth has fewer stops than usual for this
            // measure.
            string midOnly = session.Settings.MidOnly(measure) ? " (mid_only)" : "";
            string scope = measure == Measure.Probing
                ? "A run goes on past its tooth only from the head or ahead of it, over teeth not charted yet; otherwise one call per tooth."
                : "A " + spoken + " run from a named tooth covers that tooth only: one call per tooth, or the run with no tooth at the head.";
            return Fail(Stream,
                $"Tooth {tooth} has {stops.Count} {spoken} {sites} on the {PerioNames.Of(side)}{midOnly}, and the run has {run.Count} numbers. {scope} Nothing was written.",
                $"Tooth {tooth} has {stops.Count} {(measure == Measure.Mgj ? "MGJ" : spoken)} {sites} on the {PerioNames.Of(side)}, and that was {run.Count} numbers. Please say it again.");
        }
        // The sites written are the first run.Count stops. The last one is reported as where the
        // run ended.
        var written = stops.Take(run.Count).ToList();
        var (writes, skipped) = PerioRun.Writes(session, run, written, null, Measures.FieldOf(measure), null);
        // TwoValues and Unconfirmed both run before anything is written, so a refused correction
        // leaves the chart untouched.
        string? two = TwoValues(writes);
        if (two is not null)
        {
            return Fail(Stream, two);
        }
        var unconfirmed = Unconfirmed(Stream, session, writes, confirmed);
        if (unconfirmed is not null)
        {
            return unconfirmed;
        }
        // Ran then records a probing run, or ends it for other measures, and adds the non-active
        // measure note.
        return Ran(session, measure, written, Write(Stream, session, writes, session.Heads.Unfocused, written[^1], skipped));
    }

    /// <summary>
    /// Writes a run along the measure's path from start. A fill (until) plans every site up to the
    /// until tooth or the pass end, repeats the numbers over them, and keeps only sites with no
    /// value, so a fill never changes a charted value. A plain run is planned for exactly run.Count
    /// places and refused when fewer remain. moves says whether the heads advance past the run.
    /// </summary>
    private static ToolOutcome Along(PerioSession session, Measure measure, Position start, PerioRun.Run run, Until? until, bool moves, bool atHead)
    {
        string spoken = PerioNames.Of(measure);
        var settings = session.Settings;
        var missing = session.Chart.MissingTeeth;
        var field = Measures.FieldOf(measure);
        StreamPlan plan;
        if (until is not null)
        {
            var fill = PerioNavigator.FillPlan(measure, settings, missing, start, until.Tooth);
            // An empty fill plan means the until tooth is not ahead on this pass, or nothing is
            // left on it. The clinician's text names the measure as Depths, Recession or MGJ.
            if (fill.Positions.Count == 0)
            {
                string forModel = until.Tooth is int upTo
                    ? $"Tooth {upTo} is not coming up on this pass from tooth {start.Tooth}, so there is nothing to fill up to. Nothing was written."
                    : "Nothing is left on this pass for " + spoken + ". Nothing was written.";
                string what = measure switch
                {
                    Measure.Mgj => "MGJ",
                    Measure.Probing => "Depths",
                    _ => "Recession",
                };
                string where = until.Tooth is int target
                    ? $"{target} isn't ahead of you on this side."
                    : "nothing is left on this side.";
                return Fail(Stream, forModel, what + " not filled: " + where);
            }
            var numbers = run.Numbers;
            // The numbers repeat in order across the fill, and sites already charted then drop out
            // while the rest keep their pairing. With run 0 1 and five planned sites the values
            // are 0 1 0 1 0. If the second site is charted, the writes are 0, 0, 1, 0 on the
            // others.
            var blanks = fill.Positions
                .Select((p, i) => (Position: p, Value: numbers[i % numbers.Count]))
                .Where(x => !session.HasValue(new CellKey(x.Position.Tooth, field, x.Position.Site)))
                .ToList();
            // Nothing to fill: the head may still move past the fill, and the call succeeds with a
            // note and no changes.
            if (blanks.Count == 0)
            {
                if (moves)
                {
                    session.MoveHeadsByVoice(Advanced(session, measure, fill.Next, fill.Positions[0]));
                }
                var note = new JsonObject { ["note"] = "Every site there already has a value; nothing was filled." };
                return new ToolOutcome(Stream, true, PerioText.Ok(note, session), Array.Empty<CellChange>(), null, false, null, null, null);
            }
            // The run and the plan are cut down to the blank sites, so the write, the ended site
            // and the probing run cover only the filled sites.
            run = new PerioRun.Run([.. blanks.Select(x => (PerioRun.Item)new PerioRun.Number(x.Value))], null);
            plan = fill with { Positions = [.. blanks.Select(x => x.Position)] };
        }
        else if (!PerioNavigator.TryPlanStream(measure, settings, missing, start, run.Count, out plan, out int left))
        {
            // Left counts the sites that remain from start, e.g. two sites left and a run of three
            // numbers is refused with nothing written.
            return Fail(Stream,
                $"Only {left} {(left == 1 ? "site remains" : "sites remain")} for {spoken} from {start}, and the run has {run.Count} numbers. Nothing was written. Tell the clinician to say where the run goes.",
                $"Only {left} {(left == 1 ? "site is" : "sites are")} left for {spoken}. Say where that run goes.");
        }
        // Only a probing run at the head uses the session's run lead when placing riders.
        Position? lead = atHead && measure == Measure.Probing ? session.RunLead : null;
        var (writes, skipped) = PerioRun.Writes(session, run, plan.Positions, lead, field, null);
        string? two = TwoValues(writes);
        if (two is not null)
        {
            return Fail(Stream, two);
        }
        // When the head stays, the heads are only unfocused, so a correction-like run does not
        // change any head.
        var heads = moves ? Advanced(session, measure, plan.Next, plan.Positions[0]) : session.Heads.Unfocused;
        return Ran(session, measure, plan.Positions, Write(Stream, session, writes, heads, plan.Positions[^1], skipped));
    }

    /// <summary>
    /// The heads after a run that moves: the measure's head goes to next (null at the path end) and
    /// focus is dropped. A recession or MGJ run marks that a pass has happened since probing. A
    /// probing run makes probing active and, through StretchFrom, may bring the other heads to
    /// where this run began.
    /// </summary>
    private static HeadsState Advanced(PerioSession session, Measure measure, Position? next, Position first)
    {
        var heads = session.Heads.With(measure, next).Unfocused;
        if (measure != Measure.Probing)
        {
            return heads with { PassSinceProbing = true };
        }
        return StretchFrom(session, heads with { Active = Measure.Probing }, first);
    }

    private static HeadsState StretchFrom(PerioSession session, HeadsState heads, Position first)
    {
        Position? Stop(Measure m)
        {
            var stops = PerioNavigator.ToothStops(m, session.Settings, session.Chart.MissingTeeth, first.Tooth, Sites.SideOf(first.Site));
            return stops is { Count: > 0 } ? stops[0] : null;
        }

        // The check reads the session's current heads, not the ones passed in. With no recession,
        // MGJ or mark pass since the last probing run, the other heads stay where they are.
        if (!session.Heads.PassSinceProbing)
        {
            return heads;
        }
        // After such a pass, recession and MGJ go to the first stop each has on the run's first
        // tooth and side (or stay put when it has none), all four mark boxes go to the run's first
        // site, and the flag is cleared.
        return heads with
        {
            Recession = Stop(Measure.Recession) ?? heads.Recession,
            Mgj = Stop(Measure.Mgj) ?? heads.Mgj,
            Bleeding = first,
            Suppuration = first,
            Plaque = first,
            Calculus = first,
            PassSinceProbing = false,
        };
    }

    private static ToolOutcome Ran(PerioSession session, Measure measure, IReadOnlyList<Position> sites, ToolOutcome outcome)
    {
        // A failed outcome passes through untouched, so a refused run neither notes nor ends the
        // probing run.
        if (!outcome.Ok)
        {
            return outcome;
        }
        // A probing run is noted with the sites it wrote. Any other measure ends the probing run.
        if (measure == Measure.Probing)
        {
            session.NoteProbingRun(sites);
        }
        else
        {
            session.EndProbingRun();
        }
        // A run for a measure other than the active one gets a note. It tells the model that the
        // next tooth's bare numbers are that measure too, while moves and headless numbers stay
        // with the active one.
        if (measure == session.ActiveMeasure)
        {
            return outcome;
        }
        string spoken = PerioNames.Of(measure);
        // The output text from PerioText.Ok is parsed back as a JSON object so the note can be
        // added to it.
        var output = JsonNode.Parse(outcome.Output)!.AsObject();
        string active = PerioNames.Of(session.ActiveMeasure);
        output["note"] = $"Recorded for this tooth only; {active} stays active. Another tooth's numbers called out next with no measurement word (\"9 is 2 2 2\") are {spoken} too: give type:\"{spoken}\" and this side. A move (\"around to the lingual\", \"back to probing\") or numbers with no tooth are {active} as before.";
        return outcome with { Output = output.ToJsonString() };
    }

    private static bool Confirmed(JsonObject args)
    {
        // Only a JSON true confirms. false, the string "true" or a missing key all leave changes
        // unconfirmed.
        return args[Overwrite] is JsonValue value && value.TryGetValue<bool>(out var confirmed) && confirmed;
    }

    /// <summary>
    /// Refuses writes that would replace a charted number with a different number, unless
    /// confirmed. Marks and missing are never held back, and clearing (null) or rewriting the same
    /// number passes. Example: tooth 3 DB holds 4 and the call writes 5, so the call is refused and
    /// names the 4. Writing 4 again, or writing to an empty site, passes.
    /// </summary>
    private static ToolOutcome? Unconfirmed(string tool, PerioSession session, IEnumerable<(CellKey Key, int? Value)> writes, bool confirmed)
    {
        if (confirmed)
        {
            return null;
        }
        var changed = writes
            .Where(w => w.Key.Field is not (Field.Markers or Field.Missing)
                && w.Value is int value
                && session.HasValue(w.Key)
                && session.Chart.Get(w.Key) is int now
                && now != value)
            .Select(w => (Key: w.Key, Was: session.Chart.Get(w.Key).Value))
            .ToList();
        if (changed.Count == 0)
        {
            return null;
        }
        // The refusal names the first changed cell's tooth and lists the old value of every
        // changed cell.
        int tooth = changed[0].Key.Tooth;
        string listed = string.Join(", ", changed.Select(c => c.Key.Field != Field.Mobility
            ? $"{PerioNames.SiteValues.First(v => v.Field == c.Key.Field).Name} {Sites.Name(c.Key.Site)} {c.Was}"
            : $"mobility {c.Was}"));
        return Fail(tool,
            $"Tooth {tooth} already has {listed}, and this would change it. Nothing was written. If the clinician named this tooth and said these numbers for it, with or without \"actually\", \"sorry\" or \"make that\", it is a correction: send the same call with overwrite:true now. If the tooth, the side or the measurement was your guess, send the numbers where they were meant (recession, MGJ, another tooth or side).",
            $"Tooth {tooth} already has {Spoken(changed[0].Key)}. The numbers you just said weren't charted. To change them, say \"actually {tooth} is\" and the new numbers.");
    }

    private static string Spoken(CellKey key)
    {
        // A short spoken name of the field for the clinician. Any field not listed (in practice
        // mobility) reads as mobility and gets no side.
        string what = key.Field switch
        {
            Field.Probing => "depths",
            Field.GingivalMargin => "recession",
            Field.Mgj => "MGJ",
            Field.Furcation => "furcation",
            _ => "mobility",
        };
        return key.Field != Field.Mobility ? what + " on the " + PerioNames.Of(Sites.SideOf(key.Site)) : what;
    }

    private static string? UnknownField(string tool, JsonObject args, string[] fields)
    {
        // The first unknown key, in the object's order, gives the refusal. The result is null when
        // every key is known.
        string? unknown = args.Select(kv => kv.Key).FirstOrDefault(key => !fields.Contains(key));
        if (unknown is null)
        {
            return null;
        }
        return $"{tool} has no field named {unknown}. Its fields are: {string.Join(", ", fields)}. A mark on a tooth or site the clinician names goes in update_perio. Nothing was written.";
    }

    /// <summary>
    /// Explains why a tooth named with no side is not ahead of the head. The tooth may have no stop
    /// on the head's side, it may be on the same arch and so behind the head, or it may be on the
    /// other arch. Each case tells the clinician to name a side.
    /// </summary>
    private static Refusal NotComingUp(PerioSession session, Measure measure, Position head, int tooth)
    {
        Side side = Sites.SideOf(head.Site);
        string sideName = PerioNames.Of(side);
        if (PerioNavigator.ToothStops(measure, session.Settings, session.Chart.MissingTeeth, tooth, side).Count == 0)
        {
            return NoStop(session, measure, tooth, side);
        }
        if (Teeth.IsMaxillary(tooth) == Teeth.IsMaxillary(head.Tooth))
        {
            return new Refusal(
                $"Tooth {tooth} is behind the head on the {sideName}: nothing moved. The clinician goes back by naming the side (\"jump to {tooth} {sideName}\"); do not add a side the clinician did not say.",
                $"Tooth {tooth} isn't coming up on the {sideName}. To go back to it, say \"jump to {tooth} {sideName}\".");
        }
        return new Refusal(
            $"Tooth {tooth} is not on this side of this arch, where the head is: nothing moved. Send a side only when the clinician names one.",
            $"Tooth {tooth} isn't on this side. Say which side, like \"jump to {tooth} facial\".");
    }

    private static Refusal NoStop(PerioSession session, Measure measure, int tooth, Side side)
    {
        // Prefers the session's own reason for the tooth's mid site on that side, and falls back
        // to a plain text when the session gives none.
        return session.WhyNotAStop(measure, new Position(tooth, Sites.Mid(side)))
            ?? new Refusal($"Tooth {tooth} has no {PerioNames.Of(measure)} site on the {PerioNames.Of(side)}.", "Didn't catch that. Please say it again.");
    }

    private static ToolOutcome DoUpdate(PerioSession session, JsonObject args)
    {
        // Builds the writes first. A refusal there, or an unconfirmed change after it, stops the
        // call before anything is written.
        var refused = UpdateWrites(session, args, out int tooth, out var writes, out var focusedSites);
        if (refused is not null)
        {
            return refused;
        }
        var unconfirmed = Unconfirmed(Update, session, writes, Confirmed(args));
        if (unconfirmed is not null)
        {
            return unconfirmed;
        }
        // Heads change only when the update passed a focused mark's box (BoxPast). Otherwise null
        // heads are passed and ApplyVoice writes cells alone.
        return Write(Update, session, writes, BoxPast(session, tooth, focusedSites), null, null);
    }

    /// <summary>
    /// Writes several update_perio calls of one turn as a single write. One call goes through
    /// Execute unchanged. An empty list, or any tool but update_perio, is refused. Any refusal or
    /// unconfirmed change in any call stops the whole batch before anything is written. No heads
    /// are passed and no box is moved.
    /// </summary>
    internal static IReadOnlyList<ToolOutcome> ExecuteAll(PerioSession session, string name, IReadOnlyList<JsonObject> calls)
    {
        if (calls.Count == 1)
        {
            return [Execute(session, name, calls[0].ToJsonString())];
        }
        if (session.OpenTurn is null)
        {
            throw new InvalidOperationException("Tool calls run inside a turn: call BeginTurn first.");
        }
        if (name != Update || calls.Count == 0)
        {
            return [Fail(name, "Only update_perio calls are written together.")];
        }
        var batches = new List<(List<(CellKey Key, int? Value)> Writes, CallTarget? Target)>();
        foreach (var call in calls)
        {
            // Each call's writes are built with all earlier calls' writes passed in, so two calls
            // marking the same site fold into one Markers value instead of the later one dropping
            // the earlier mark.
            var refused = UpdateWrites(session, call, out _, out var writes, out _, [.. batches.SelectMany(b => b.Writes)]);
            if (refused is not null)
            {
                return [refused];
            }
            var unconfirmed = Unconfirmed(Update, session, writes, Confirmed(call));
            if (unconfirmed is not null)
            {
                return [unconfirmed];
            }
            // Each target is computed before the single write, against the chart as it was.
            batches.Add((writes, SafeTarget(session, Update, call)));
        }
        // One ApplyVoice call for all writes, so the batch succeeds or is refused as a whole.
        var refusal = session.ApplyVoice([.. batches.SelectMany(b => b.Writes)], null, out var changes);
        if (refusal is not null)
        {
            return [Fail(Update, refusal)];
        }
        // The change list is split back per call by the keys each call wrote. Each outcome then
        // goes through AfterCall, which ends the probing run.
        return [.. batches.Select(b =>
        {
            var keys = b.Writes.Select(w => w.Key).ToHashSet();
            var output = new JsonObject { ["wrote"] = PerioText.Values(session.Chart, keys) };
            var outcome = new ToolOutcome(Update, true, PerioText.Ok(output, session),
                [.. changes.Where(c => keys.Contains(c.Key))], null, false, null, null, null);
            return AfterCall(session, Update, outcome, b.Target);
        })];
    }

    /// <summary>
    /// Returns a copy of an update_perio call with every mark site moved to the side the session is
    /// charting on that tooth, together with that side. It returns null unless the tooth is valid
    /// and has a charting side, every mark site is set true and is probed once moved, and at least
    /// one site actually changed side. Keys other than marks are copied as they are.
    /// </summary>
    internal static (JsonObject Args, Side Side)? PlaceMarks(PerioSession session, JsonObject args)
    {
        if (!TryInt(args["tooth"], out int tooth) || !Teeth.IsValid(tooth) || session.ChartingSide(tooth) is not Side side)
        {
            return null;
        }
        var placed = (JsonObject)args.DeepClone();
        bool moved = false;
        foreach (var (markName, _) in PerioNames.MarkerFlags)
        {
            if (args[markName] is null)
            {
                continue;
            }
            if (args[markName] is not JsonObject sites)
            {
                return null;
            }
            var onSide = new JsonObject();
            foreach (var (siteName, value) in sites)
            {
                // A false mark, an unknown site or a value that is not a boolean gives null, so
                // only calls that only set marks are moved.
                if (!Sites.TryParse(siteName, out var site) || value is not JsonValue flag || !flag.TryGetValue<bool>(out var on) || !on)
                {
                    return null;
                }
                var there = Sites.OnSide(site, side);
                if (!session.Chart.Probing(tooth, there).HasValue)
                {
                    return null;
                }
                // When every site was already on the charting side there is nothing to move, and
                // the caller gets null.
                moved |= there != site;
                onSide[Sites.Name(there)] = true;
            }
            placed[markName] = onSide;
        }
        return moved ? (placed, side) : null;
    }

    internal static IEnumerable<string> ClearedMarks(string argumentsJson, int tooth)
    {
        try
        {
            // Unparsable arguments, or a call for another tooth, name no marks.
            if (JsonNode.Parse(argumentsJson) is not JsonObject args || !TryInt(args["tooth"], out int named) || named != tooth)
            {
                return Array.Empty<string>();
            }
            // A mark is listed when its site map sets any site false, whatever its other sites
            // say.
            return PerioNames.MarkerFlags
                .Where(m => args[m.Name] is JsonObject sites
                    && sites.Any(site => site.Value is JsonValue flag && flag.TryGetValue<bool>(out var on) && !on))
                .Select(m => m.Name)
                .ToList();
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Turns an update into cell writes without writing them. Returns a refusal, or null with
    /// writes filled in. Marks are folded per site into one Markers value, built from the chart,
    /// from the earlier writes of a batch, and from earlier marks in this call, so several marks on
    /// one site make one write. Sites touched for the mark in focus are collected for BoxPast.
    /// </summary>
    private static ToolOutcome? UpdateWrites(PerioSession session, JsonObject args, out int tooth, out List<(CellKey Key, int? Value)> writes, out List<Site> focusedSites, IReadOnlyList<(CellKey Key, int? Value)>? earlier = null)
    {
        writes = [];
        focusedSites = [];
        tooth = 0;
        // Every key is checked before any is read, so an unknown key refuses the call even after
        // valid ones.
        foreach (var (key, _) in args)
        {
            if (!UpdateFields.Contains(key))
            {
                return Fail(Update, $"update_perio has no field named {key}. Its fields are: {string.Join(", ", UpdateFields)}.");
            }
        }
        if (!TryInt(args["tooth"], out tooth) || !Teeth.IsValid(tooth))
        {
            return Fail(Update, "update_perio needs tooth, a number from 1 to 32.");
        }
        // Site values are read kind by kind in the name table's order. Each site must parse and
        // appear once per kind.
        foreach (var (valueName, field) in PerioNames.SiteValues)
        {
            if (!args.ContainsKey(valueName))
            {
                continue;
            }
            if (args[valueName] is not JsonObject sites)
            {
                return Fail(Update, valueName + " must be an object of site to value, for example {\"DB\": 3}.");
            }
            var seen = new HashSet<Site>();
            foreach (var (siteName, value) in sites)
            {
                if (!Sites.TryParse(siteName, out var site))
                {
                    return Fail(Update, siteName + " is not a site. Sites are DB, B, MB on the facial and DL, L, ML on the lingual.");
                }
                if (!seen.Add(site))
                {
                    return Fail(Update, valueName + " names site " + Sites.Name(site) + " twice. Nothing was written. Send each site once.");
                }
                // A null site value stays null and clears the cell when written. A value must pass
                // TryInt, so "4" and 4.0 are accepted as 4.
                int? number = null;
                if (value is not null)
                {
                    if (!TryInt(value, out int n))
                    {
                        return Fail(Update, valueName + " " + siteName + " must be a whole number, or null to clear.");
                    }
                    number = n;
                }
                writes.Add((new CellKey(tooth, field, site), number));
            }
        }
        // One pending Markers value per site, shared across every mark in this call.
        var markers = new Dictionary<Site, Markers>();
        foreach (var (markName, mark) in PerioNames.MarkerFlags)
        {
            if (!args.ContainsKey(markName))
            {
                continue;
            }
            if (args[markName] is not JsonObject sites)
            {
                return Fail(Update, markName + " must be an object of site to true or false, for example {\"DB\": true}.");
            }
            var seen = new HashSet<Site>();
            foreach (var (siteName, value) in sites)
            {
                if (!Sites.TryParse(siteName, out var site))
                {
                    return Fail(Update, siteName + " is not a site. Sites are DB, B, MB on the facial and DL, L, ML on the lingual.");
                }
                if (!seen.Add(site))
                {
                    return Fail(Update, markName + " names site " + Sites.Name(site) + " twice. Nothing was written. Send each site once.");
                }
                if (value is not JsonValue flag || !flag.TryGetValue<bool>(out var on))
                {
                    return Fail(Update, markName + " " + siteName + " must be true or false.");
                }
                // A second mark on the same site starts from the pending value, not the chart, or
                // it would drop the first mark set in this call or an earlier call of the batch.
                var cell = new CellKey(tooth, Field.Markers, site);
                // The second choice is the last write to this cell in the earlier calls of a
                // batch. When it is absent, the chart's current marks at the site are the base.
                var was = markers.TryGetValue(site, out var pending) ? pending
                    : earlier?.LastOrDefault(w => w.Key == cell).Value is int queued ? (Markers)queued
                    : session.Chart.MarkersAt(tooth, site);
                // Only this mark's flag changes. A site holding bleeding that gets plaque true
                // keeps both, and false for plaque removes plaque alone.
                markers[site] = on ? was | mark : was & ~mark;
                // Sites touched for the mark in focus, whether set or cleared, are handed to
                // BoxPast.
                if (session.Heads.Focus == mark)
                {
                    focusedSites.Add(site);
                }
            }
        }
        // One Markers write per site, holding the combined flags.
        foreach (var (site, value) in markers)
        {
            writes.Add((new CellKey(tooth, Field.Markers, site), (int)value));
        }
        // A null mobility clears the tooth's grade. Any other value must pass TryInt.
        if (args.ContainsKey("mobility"))
        {
            int? grade = null;
            if (args["mobility"] is JsonNode node)
            {
                if (!TryInt(node, out int n))
                {
                    return Fail(Update, "mobility must be a whole number, or null to clear.");
                }
                grade = n;
            }
            writes.Add((CellKey.ToothLevel(tooth, Field.Mobility), grade));
        }
        // A call with only a tooth, or with empty site maps, writes nothing and is refused.
        if (writes.Count == 0)
        {
            return Fail(Update, "update_perio needs at least one value for the tooth: probing, recession, mgj, furcation, a mark, or mobility.");
        }
        return null;
    }

    /// <summary>
    /// When an update touched sites of the mark in focus, the box jumps to the site just after the
    /// furthest of them on the probing path. This happens only if that site lies between the box
    /// and the probe head, still unanswered. Example: box at 3 MB, probe head at tooth 5, and
    /// bleeding set on two sites of tooth 4: the box moves past the later of those two.
    /// </summary>
    private static HeadsState? BoxPast(PerioSession session, int tooth, List<Site> sites)
    {
        if (sites.Count == 0 || session.Heads.Focus is not Markers mark || session.Heads.OfMark(mark) is not Position box)
        {
            return null;
        }
        var path = PerioNavigator.Path(Measure.Probing, session.Settings, session.Chart.MissingTeeth).ToList();
        // A site not on the path gives index -1, which Unanswered rejects. A tooth off the path
        // therefore never moves the box.
        int last = sites.Max(s => path.IndexOf(new Position(tooth, s)));
        if (!Unanswered(session, path, box, last))
        {
            return null;
        }
        // At the path end the box becomes null. PassSinceProbing is set so a later probing run
        // pulls the heads back through StretchFrom.
        Position? next = last + 1 >= path.Count ? null : path[last + 1];
        return session.Heads.WithMark(mark, next) with { PassSinceProbing = true };
    }

    private static bool Unanswered(PerioSession session, IReadOnlyList<Position> path, Position box, int at)
    {
        // Indexes are taken on a list so a box and the probe can be found by position.
        var list = path as List<Position> ?? path.ToList();
        int boxAt = list.IndexOf(box);
        // With no probe head the whole path after the box counts as unanswered.
        int probeAt = session.Heads.Probing is Position probe ? list.IndexOf(probe) : list.Count;
        // A box not on the path gives false. Otherwise the site must be from the box up to, but
        // not including, the probe head.
        return boxAt >= 0 && at >= boxAt && at < probeAt;
    }

    /// <summary>
    /// Handles a yes/no run for one mark. The start is chosen in order: a named tooth and side (the
    /// mark is type, else the one in focus), type alone (that mark's box), or neither (the box of
    /// the mark in focus). Answers are planned along the probing path from the start. The probing
    /// head never moves, and the mark's box goes past the run while the mark takes focus.
    /// </summary>
    private static ToolOutcome DoStreamMarks(PerioSession session, JsonObject args)
    {
        string? unknown = UnknownField(StreamMarks, args, StreamMarksFields);
        if (unknown is not null)
        {
            return Fail(StreamMarks, unknown);
        }
        var run = PerioRun.Read(args, true);
        if (run.Error is string error)
        {
            return Fail(StreamMarks, error);
        }
        Markers? named = null;
        if (args["type"] is not null)
        {
            if (!PerioNames.TryParseMark(Str(args["type"]), out var parsed))
            {
                return Fail(StreamMarks, "type must be bleeding, suppuration, plaque or calculus.");
            }
            named = parsed;
        }
        var heads = session.Heads;
        // A side with no tooth is not a start, so it is refused before a start is chosen.
        if (args["side"] is not null && args["tooth"] is null)
        {
            return Fail(StreamMarks,
                "side goes with a start: type, tooth and side. To go on where a mark was left, give type only. Nothing was written.",
                "Not charted: which tooth? Say it like \"bleeding from 3 lingual\".");
        }
        Markers mark;
        Position start;
        if (args["tooth"] is not null)
        {
            if ((named ?? heads.Focus) is not Markers chosen)
            {
                return Fail(StreamMarks, "A start needs type: the mark the clinician named.");
            }
            mark = chosen;
            if (!TryInt(args["tooth"], out int tooth) || !Teeth.IsValid(tooth))
            {
                return Fail(StreamMarks, "tooth must be a number from 1 to 32.");
            }
            if (!PerioNames.TryParseSide(Str(args["side"]), out var side))
            {
                return Fail(StreamMarks,
                    "Give the side: the one the clinician named, or else the side those teeth were just probed on (latest_probing). Nothing was written.",
                    $"Say the side, like \"{PerioNames.Of(chosen)} from {tooth} facial\".");
            }
            // A start uses the tooth's first probing stop on that side, since a yes/no pass
            // follows the probing path.
            var stops = PerioNavigator.ToothStops(Measure.Probing, session.Settings, session.Chart.MissingTeeth, tooth, side);
            if (stops.Count == 0)
            {
                return Fail(StreamMarks, NoStop(session, Measure.Probing, tooth, side));
            }
            start = stops[0];
        }
        else if (named is Markers given)
        {
            mark = given;
            string spoken = PerioNames.Of(given);
            // Type alone resumes at that mark's box. A null box means the pass was never started
            // or reached the end.
            if (heads.OfMark(given) is not Position resume)
            {
                return Fail(StreamMarks,
                    $"There is no {spoken} place to go back to: none was started, or it reached the end. Nothing was written. Tell the clinician to say where the {spoken} starts.",
                    $"Nothing to go back to for {spoken}. Say where {spoken} starts, like \"{spoken} from 1 facial\".");
            }
            start = resume;
        }
        else
        {
            // With no mark in focus, bare answers succeed as a no-op with an empty target, but
            // answers carrying a mark or finding are refused, since they would have no site.
            if (heads.Focus is not Markers focus || heads.OfMark(focus) is not Position box)
            {
                if (run.HasRiders)
                {
                    return Fail(StreamMarks,
                        "No mark is in focus, so these answers and the mark or finding said with them have no site. Nothing was written. A mark or finding on a tooth the clinician names goes in update_perio; otherwise tell the clinician to say where, like \"bleeding from 3 facial\".",
                        "Not charted: start a yes/no pass first, like \"bleeding from 3 facial\".");
                }
                var ignored = new JsonObject { ["ignored"] = "No mark is in focus, so a bare yes or no does nothing." };
                return new ToolOutcome(StreamMarks, true, PerioText.Ok(ignored, session), Array.Empty<CellChange>(), null, false, null, null, null)
                {
                    Target = new CallTarget(new HashSet<string>(), 0, null),
                };
            }
            mark = focus;
            start = box;
        }
        string? ownKind = PerioRun.OwnKind(run, null, mark);
        if (ownKind is not null)
        {
            return Fail(StreamMarks, ownKind);
        }
        // A rider before the first answer has no site to go on, so the call is refused.
        if (run.LeadingRiders)
        {
            return Fail(StreamMarks, "In a yes/no pass, a mark or finding goes right after the answer it follows, and this one follows none. Nothing was written. Send it right after its answer; for one the clinician said on its own, ask where with show_message.");
        }
        // The session is told a marks pass is going on before the run is planned.
        session.NoteMarksPass();
        // An empty run only moves the box to the start and gives the mark focus, writing nothing.
        if (run.Count == 0)
        {
            session.MoveHeadsByVoice(heads.WithMark(mark, start) with { Focus = mark, PassSinceProbing = true });
            return new ToolOutcome(StreamMarks, true, PerioText.Ok(null, session), Array.Empty<CellChange>(), null, false, null, null, null);
        }
        // The plan must hold every answer. Two sites left and three answers refuses the whole
        // call.
        if (!PerioNavigator.TryPlanStream(Measure.Probing, session.Settings, session.Chart.MissingTeeth, start, run.Count, out var plan, out int left))
        {
            string spoken = PerioNames.Of(mark);
            return Fail(StreamMarks,
                $"Only {left} {(left == 1 ? "site remains" : "sites remain")} from {start}, and there are {run.Count} answers. Nothing was written. Tell the clinician to say where the {spoken} answers go.",
                $"Only {left} {(left == 1 ? "site was" : "sites were")} left before the end, so none of those answers were charted. Say where {spoken} starts, like \"{spoken} from {start.Tooth} {PerioNames.Of(Sites.SideOf(start.Site))}\".");
        }
        var (writes, skipped) = PerioRun.Writes(session, run, plan.Positions, null, null, mark);
        string? two = TwoValues(writes);
        if (two is not null)
        {
            return Fail(StreamMarks, two);
        }
        // Only the mark's box moves, to the site after the last answer. PassSinceProbing is set so
        // the next probing run can pull the heads back through StretchFrom.
        var after = heads.WithMark(mark, plan.Next) with { Focus = mark, PassSinceProbing = true };
        return Write(StreamMarks, session, writes, after, plan.Positions[^1], skipped);
    }

    private static ToolOutcome? NamedPassStart(string tool, PerioSession session, Measure measure, JsonObject args, out PerioSession.PassPlace place)
    {
        // Finds where a named pass starts for the measure. It returns null with place filled in,
        // or a refusal explaining why there is no start: no arch known for a bare side, the
        // measure not recorded on that pass, or nothing left to chart on it.
        place = default;
        if (!TryNamedPass(args, out var side, out var maxillary, out var unread))
        {
            return Fail(tool, unread!);
        }
        place = session.PassStart(measure, side, maxillary);
        if (place.Start.HasValue)
        {
            return null;
        }
        string spoken = PerioNames.Of(measure);
        // A pass is named once even when place lists it more than once.
        string passes = string.Join(" and ", place.Passes.Select(p => p.Name).Distinct());
        string why = place.Refused switch
        {
            PerioSession.NoPassStart.NoArch => "Nothing charted yet says which arch that side is on. Send the arch the clinician means as well. Nothing was written.",
            PerioSession.NoPassStart.NotRecorded => spoken + " is not recorded on the " + passes + ". Nothing was written.",
            _ => $"The {passes} has no {spoken} left to chart. To change a value, name the tooth. Nothing was written.",
        };
        return Fail(tool, why);
    }

    private static bool SideIgnored(Measure measure, JsonObject args)
    {
        // A probing run with a side and nothing else (no tooth, arch or until) does not name a
        // pass, so {"run":[3,2,3],"side":"lingual"} runs at the probing head. A side that does not
        // parse is not ignored, and reaches TryNamedPass to be refused.
        return measure == Measure.Probing
            && args["tooth"] is null
            && args["arch"] is null
            && args["until"] is null
            && args["side"] is not null
            && PerioNames.TryParseSide(Str(args["side"]), out _);
    }

    private static bool NamesPass(Measure measure, JsonObject args)
    {
        // A pass is named by a side or arch with no tooth, unless SideIgnored applies.
        return args["tooth"] is null
            && (args["side"] is not null || args["arch"] is not null)
            && !SideIgnored(measure, args);
    }

    private static bool TryNamedPass(JsonObject args, out Side? side, out bool? maxillary, out string? unread)
    {
        side = null;
        maxillary = null;
        unread = null;
        // Either part may be absent and stays null. A part that is present but does not parse sets
        // unread to the refusal text and returns false.
        if (args["side"] is JsonNode sideNode)
        {
            if (!PerioNames.TryParseSide(Str(sideNode), out var parsedSide))
            {
                unread = "side must be facial or lingual.";
                return false;
            }
            side = parsedSide;
        }
        if (args["arch"] is JsonNode archNode)
        {
            if (!PerioNames.TryParseArch(Str(archNode), out var upper))
            {
                unread = "arch must be upper or lower.";
                return false;
            }
            maxillary = upper;
        }
        return true;
    }

    private static ToolOutcome DoSetHead(PerioSession session, JsonObject args)
    {
        // Moves a head or the focused mark's box. With a tooth and no side or type during a yes/no
        // pass, the box may move instead. Otherwise the named or active measure becomes active,
        // focus is dropped, and the head goes to a named pass's start, a named site, the first
        // stop on a named side, or the tooth's next stop ahead. A type alone only activates the
        // measure.
        Measure? named = null;
        if (args.ContainsKey("type"))
        {
            if (!PerioNames.TryParseMeasure(Str(args["type"]), out var parsed))
            {
                return Fail(SetHead, "type must be probing, recession or mgj.");
            }
            named = parsed;
        }
        bool hasTooth = args["tooth"] is not null;
        bool hasSite = args["site"] is not null;
        bool hasSide = args["side"] is not null;
        bool hasArch = args["arch"] is not null;
        // The argument shapes are refused before anything is read: side with site, site without
        // tooth, arch with tooth, and a call naming nothing.
        if (hasSite && hasSide)
        {
            return Fail(SetHead, "Give the side or the site, not both: the side for a tooth's first site, a site only when the clinician names one.");
        }
        if (!hasTooth && hasSite)
        {
            return Fail(SetHead, "site goes with tooth.");
        }
        if (hasTooth && hasArch)
        {
            return Fail(SetHead, "arch goes with no tooth: a tooth is on its own arch.");
        }
        if (!hasTooth && !hasSide && !hasArch && named is null)
        {
            return Fail(SetHead, "set_head needs a type, a tooth, or a side or arch.");
        }
        // A tooth alone during a yes/no pass moves that mark's box when BoxTarget finds an
        // unanswered site on the tooth. Otherwise the probe head moves as usual.
        if (named is null && hasTooth && !hasSide
            && session.Heads.Focus is Markers focus
            && session.Heads.OfMark(focus) is Position box
            && BoxTarget(session, args, box) is Position target)
        {
            return MoveBox(session, focus, target);
        }
        var measure = named ?? session.ActiveMeasure;
        // Setting Active happens even when no head moves, which is how a type alone takes up a
        // measure.
        var heads = (session.Heads with { Active = measure }).Unfocused;
        if (NamesPass(measure, args))
        {
            var refused = NamedPassStart(SetHead, session, measure, args, out var place);
            if (refused is not null)
            {
                return refused;
            }
            heads = heads.With(measure, place.Start!.Value);
        }
        else if (hasTooth)
        {
            if (!TryInt(args["tooth"], out int tooth) || !Teeth.IsValid(tooth))
            {
                return Fail(SetHead, "tooth must be a number from 1 to 32.");
            }
            Position to;
            if (hasSite)
            {
                if (!Sites.TryParse(Str(args["site"]), out var site))
                {
                    return Fail(SetHead, "site must be DB, B, MB, DL, L or ML.");
                }
                to = new Position(tooth, site);
            }
            else if (hasSide)
            {
                if (!PerioNames.TryParseSide(Str(args["side"]), out var side))
                {
                    return Fail(SetHead, "side must be facial or lingual.");
                }
                // A named side goes to the tooth's first stop on that side, after the same
                // OtherArch check as a run, here with advice to use show_message.
                var stops = PerioNavigator.ToothStops(measure, session.Settings, session.Chart.MissingTeeth, tooth, side);
                if (stops.Count == 0)
                {
                    return Fail(SetHead, NoStop(session, measure, tooth, side));
                }
                string? otherArch = OtherArch(session, measure, tooth, side, false);
                if (otherArch is not null)
                {
                    return Fail(SetHead, otherArch);
                }
                to = stops[0];
            }
            else
            {
                if (session.Heads.Of(measure) is not Position head)
                {
                    return Fail(SetHead,
                        "The " + PerioNames.Of(measure) + " head has reached the end of its path, so no tooth is coming up. Send a side only when the clinician names one.",
                        $"Say which side, like \"jump to {tooth} facial\".");
                }
                // A tooth alone goes to its next stop ahead of the head on this pass, or else to
                // it on the next pass. Neither found gives the NotComingUp reason.
                var found = PerioNavigator.Ahead(measure, session.Settings, session.Chart.MissingTeeth, head, tooth)
                    ?? PerioNavigator.NextPass(measure, session.Settings, session.Chart.MissingTeeth, head, tooth);
                if (found is not Position ahead)
                {
                    return Fail(SetHead, NotComingUp(session, measure, head, tooth));
                }
                to = ahead;
            }
            // Each target, named site included, must be a stop for this measure, or the session's
            // reason refuses it.
            var notAStop = session.WhyNotAStop(measure, to);
            if (notAStop is not null)
            {
                return Fail(SetHead, notAStop);
            }
            heads = heads.With(measure, to);
        }
        // Moving a recession or MGJ head counts as a pass since probing, as a recession or MGJ run
        // does in Advanced.
        if (measure != Measure.Probing)
        {
            heads = heads with { PassSinceProbing = true };
        }
        session.MoveHeadsByVoice(heads);
        return new ToolOutcome(SetHead, true, PerioText.Ok(null, session), Array.Empty<CellChange>(), null, false, null, null, null);
    }

    /// <summary>
    /// Looks for an unanswered site on the tooth for the box, trying the box's side first and then
    /// the other. For each side, a named site keeps its position (mid, distal or mesial) on that
    /// side, or the tooth's first stop is used when none is named. The first candidate that is a
    /// stop and unanswered wins. For example, MB named while the box is on the lingual tries the
    /// lingual mesial site first.
    /// </summary>
    private static Position? BoxTarget(PerioSession session, JsonObject args, Position box)
    {
        if (!TryInt(args["tooth"], out int tooth) || !Teeth.IsValid(tooth))
        {
            return null;
        }
        Site? named = null;
        if (args["site"] is JsonNode siteNode)
        {
            if (!Sites.TryParse(Str(siteNode), out var site))
            {
                return null;
            }
            named = site;
        }
        var path = PerioNavigator.Path(Measure.Probing, session.Settings, session.Chart.MissingTeeth);
        Side boxSide = Sites.SideOf(box.Site);
        foreach (var side in new[] { boxSide, boxSide == Side.Facial ? Side.Lingual : Side.Facial })
        {
            var stops = PerioNavigator.ToothStops(Measure.Probing, session.Settings, session.Chart.MissingTeeth, tooth, side);
            if (stops.Count == 0)
            {
                continue;
            }
            Position target = named is Site wanted
                ? new Position(tooth, Sites.IsMid(wanted) ? Sites.Mid(side) : Sites.IsDistal(wanted) ? Sites.Distal(side) : Sites.Mesial(side))
                : stops[0];
            if (stops.Contains(target) && Unanswered(session, path, box, path.ToList().IndexOf(target)))
            {
                return target;
            }
        }
        return null;
    }

    private static ToolOutcome MoveBox(PerioSession session, Markers mark, Position target)
    {
        // Moving the box counts as a marks pass and sets PassSinceProbing. The probe head and the
        // focus stay as they are.
        session.NoteMarksPass();
        session.MoveHeadsByVoice(session.Heads.WithMark(mark, target) with { PassSinceProbing = true });
        string spoken = PerioNames.Of(mark);
        var output = new JsonObject
        {
            ["moved"] = new JsonObject
            {
                ["mark"] = spoken,
                ["tooth"] = target.Tooth,
                ["site"] = Sites.Name(target.Site),
            },
            ["note"] = $"A {spoken} pass is going on, so the {spoken} box moved, not the probe.",
        };
        return new ToolOutcome(SetHead, true, PerioText.Ok(output, session), Array.Empty<CellChange>(), null, false, null, null, null);
    }

    private static ToolOutcome DoSkipTooth(PerioSession session, JsonObject args)
    {
        if (!TryInt(args["tooth"], out int tooth) || !Teeth.IsValid(tooth))
        {
            return Fail(SkipTooth, "skip_tooth needs tooth, a number from 1 to 32.");
        }
        // When the focused mark's box is on the tooth, only that box passes the tooth. It keeps
        // its focus and the probe head stays.
        if (session.Heads.Focus is Markers mark && session.Heads.OfMark(mark) is Position box && box.Tooth == tooth)
        {
            var past = PerioNavigator.PastTooth(Measure.Probing, session.Settings, session.Chart.MissingTeeth, box);
            session.MoveHeadsByVoice(session.Heads.WithMark(mark, past));
            var skippedMark = new JsonObject
            {
                ["skipped"] = new JsonObject
                {
                    ["tooth"] = tooth,
                    ["side"] = PerioNames.Of(Sites.SideOf(box.Site)),
                    ["mark"] = PerioNames.Of(mark),
                },
            };
            return new ToolOutcome(SkipTooth, true, PerioText.Ok(skippedMark, session), Array.Empty<CellChange>(), null, false, null, null, null);
        }
        var measure = session.ActiveMeasure;
        string spoken = PerioNames.Of(measure);
        // Otherwise the active head must exist and sit on that tooth. No tooth is ever marked
        // missing here.
        if (session.ActiveHead is not Position head)
        {
            return Fail(SkipTooth,
                "The " + spoken + " head has reached the end of its path; there is nothing to skip.",
                $"That came after the last tooth, so nothing was skipped. Say \"jump to {tooth}\" to go back there.");
        }
        if (head.Tooth != tooth)
        {
            return Fail(SkipTooth,
                $"The {spoken} head is on tooth {head.Tooth}, not {tooth}: skip_tooth passes only the tooth the probe is on. To skip tooth {tooth} for the whole exam, use mark_missing.",
                $"The next reading goes on tooth {head.Tooth}, not {tooth}. Say \"jump to {tooth}\" to move there.");
        }
        // The head moves to the first stop past the tooth along the path, and focus is dropped.
        var next = PerioNavigator.PastTooth(measure, session.Settings, session.Chart.MissingTeeth, head);
        session.MoveHeadsByVoice(session.Heads.With(measure, next).Unfocused);
        var output = new JsonObject
        {
            ["skipped"] = new JsonObject
            {
                ["tooth"] = tooth,
                ["side"] = PerioNames.Of(Sites.SideOf(head.Site)),
            },
        };
        return new ToolOutcome(SkipTooth, true, PerioText.Ok(output, session), Array.Empty<CellChange>(), null, false, null, null, null);
    }

    private static ToolOutcome DoMarkMissing(PerioSession session, JsonObject args)
    {
        // Duplicates in teeth are dropped, keeping the first order, and missing defaults to true
        // when left out.
        string? unknown = args.Select(kv => kv.Key).FirstOrDefault(key => key is not ("teeth" or "missing"));
        if (unknown is not null)
        {
            return Fail(MarkMissing, "mark_missing has no field named " + unknown + ". Its fields are: teeth, missing. Nothing was marked.");
        }
        if (args["teeth"] is not JsonArray list || list.Count == 0)
        {
            return Fail(MarkMissing, "mark_missing needs teeth, a list of tooth numbers from 1 to 32.");
        }
        var teeth = new List<int>();
        foreach (var item in list)
        {
            if (!TryInt(item, out int tooth) || !Teeth.IsValid(tooth))
            {
                return Fail(MarkMissing, (item?.ToJsonString() ?? "null") + " is not a tooth; teeth are numbered 1 to 32. Nothing was marked.");
            }
            if (!teeth.Contains(tooth))
            {
                teeth.Add(tooth);
            }
        }
        if (!TryReadBool(args, "missing", true, out bool missing))
        {
            return Fail(MarkMissing, "missing must be true or false.");
        }
        // The session decides. When it refuses because listed teeth have values, the model gets
        // one line per tooth saying it is present and pointing to skip_tooth, and is told to
        // resend the others.
        var refusal = session.MarkMissingByVoice(teeth, missing, out var changes, out var charted);
        if (refusal is not null)
        {
            if (charted.Count != 0)
            {
                return Fail(MarkMissing,
                    "Nothing was marked. "
                    + string.Join(" ", charted.Select(t => $"Tooth {t} has values in this exam, so it is present. If the clinician means to pass it on this side, use {SkipTooth}."))
                    + (charted.Count < teeth.Count ? " Call mark_missing again with the others." : ""),
                    PerioRules.HaveReadings(charted));
            }
            return Fail(MarkMissing, refusal);
        }
        // The output lists every tooth now missing in the exam, in ascending order, not just those
        // in this call.
        var output = new JsonObject
        {
            ["missing"] = new JsonArray(session.Chart.MissingTeeth.Order().Select(t => (JsonNode)t).ToArray()),
        };
        return new ToolOutcome(MarkMissing, true, PerioText.Ok(output, session), changes, null, false, null, null, null);
    }

    private static ToolOutcome DoClear(PerioSession session, JsonObject args)
    {
        // what is a kind name from PerioKindNames or "all". where is "exam" (the default) or
        // "side", the stretch the session is charting. Any other where is refused.
        string? unknown = args.Select(kv => kv.Key).FirstOrDefault(key => key is not ("what" or "where"));
        if (unknown is not null)
        {
            return Fail(Clear, "clear_perio has no field named " + unknown + ". Its fields are: what, where. Nothing was cleared.");
        }
        string? what = Str(args["what"]);
        PerioKinds kinds;
        if (what == "all")
        {
            kinds = PerioKinds.All;
        }
        else if (!PerioKindNames.TryParse(what, out kinds))
        {
            return Fail(Clear, "what is one of: " + KindNames + ", all. Nothing was cleared.");
        }
        string where = Str(args["where"]) ?? "exam";
        (bool Maxillary, Side Side)? stretch = null;
        if (where == "side")
        {
            // "this side" needs a stretch being charted. With none, the refusal asks the model to
            // ask which side.
            if (session.ChartingStretch() is not { } charting)
            {
                return Fail(Clear,
                    "No side is being charted yet, so \"this side\" names none. Nothing was cleared. Ask the clinician which side with show_message.",
                    "Say which side to clear.");
            }
            stretch = charting;
        }
        else if (where != "exam")
        {
            return Fail(Clear, "where is \"exam\" or \"side\". Nothing was cleared.");
        }
        var refusal = session.ClearByVoice(kinds, stretch, out var changes);
        if (refusal is not null)
        {
            return Fail(Clear, refusal);
        }
        string onStretch = stretch is { } s
            ? " on the " + (s.Maxillary ? "upper" : "lower") + " " + PerioNames.Of(s.Side)
            : "";
        string cleared = kinds == PerioKinds.All ? "everything" : "the " + PerioKindNames.Spoken(kinds);
        // Clearing nothing still succeeds, with a message saying there was nothing to clear there,
        // e.g. "Nothing to clear: no" plus the kind and stretch.
        string message = changes.Count == 0
            ? "Nothing to clear: no " + PerioKindNames.Spoken(kinds) + onStretch + "."
            : "Cleared " + cleared + onStretch + ".";
        var output = new JsonObject { ["cleared"] = changes.Count };
        return new ToolOutcome(Clear, true, PerioText.Ok(output, session), changes, message, false, null, null, null);
    }

    private static string KindNames => string.Join(", ", PerioKindNames.Names.Select(n => n.Name));

    private static ToolOutcome DoUndo(string name, PerioSession session, UndoResult? result)
    {
        // A null result means there is nothing to undo or redo. The same text serves both through
        // name.
        if (result is null)
        {
            return Fail(name, "There is nothing to " + name + ".", "Nothing to " + name + ".");
        }
        var output = new JsonObject();
        var keys = result.Group.Changes.Select(c => c.Key).Distinct().ToList();
        // Values are listed for the keys of the whole group up to MaxValuesTold. Above it only a
        // count of the cells actually applied is given.
        if (keys.Count > MaxValuesTold)
        {
            int changed = result.Applied.Select(c => c.Key).Distinct().Count();
            output["values_now"] = $"{changed} cells changed; call get_chart_data for any you need";
        }
        else if (keys.Count > 0)
        {
            output["values_now"] = PerioText.Values(session.Chart, keys);
        }
        // Cells changed since the group was made are left alone and counted for the model.
        if (result.Skipped.Count > 0)
        {
            output["left_alone"] = $"{result.Skipped.Count} cell(s) changed since, left as they are";
        }
        return new ToolOutcome(name, true, PerioText.Ok(output, session), result.Applied, null, false, null, null, null);
    }

    private static ToolOutcome DoGetChartData(PerioSession session, JsonObject args)
    {
        List<int>? teeth = null;
        // With teeth left out the whole chart is read. An empty array is passed on as an empty
        // list, which differs from leaving teeth out.
        if (args.ContainsKey("teeth"))
        {
            if (args["teeth"] is not JsonArray list)
            {
                return Fail(GetChartData, "teeth must be an array of tooth numbers, or left out for the whole chart.");
            }
            teeth = [];
            foreach (var item in list)
            {
                if (!TryInt(item, out int tooth) || !Teeth.IsValid(tooth))
                {
                    return Fail(GetChartData, "teeth must be numbers from 1 to 32.");
                }
                teeth.Add(tooth);
            }
        }
        return new ToolOutcome(GetChartData, true, PerioText.ChartData(session, teeth).ToJsonString(), Array.Empty<CellChange>(), null, false, null, null, null);
    }

    private static ToolOutcome DoShowMessage(JsonObject args)
    {
        string? level = Str(args["level"]);
        string? message = Str(args["message"]);
        // The message is checked before the level, and is trimmed before it is shown.
        if (string.IsNullOrWhiteSpace(message))
        {
            return Fail(ShowMessage, "show_message needs a message.");
        }
        if (level is not ("info" or "error"))
        {
            return Fail(ShowMessage, "level must be info or error.");
        }
        // The model gets a fixed ok. The clinician gets the message, flagged as an error only for
        // level error.
        return new ToolOutcome(ShowMessage, true, "{\"ok\":true}", Array.Empty<CellChange>(), message.Trim(), level == "error", null, null, null);
    }

    private static ToolOutcome Write(string name, PerioSession session, IReadOnlyList<(CellKey Key, int? Value)> writes, HeadsState? headsAfter, Position? ended = null, IReadOnlyList<SkippedItem>? skipped = null)
    {
        // Writes and heads go to the session in one ApplyVoice call. A session refusal becomes a
        // failed outcome with nothing written.
        var refusal = session.ApplyVoice(writes, headsAfter, out var changes);
        if (refusal is not null)
        {
            return Fail(name, refusal);
        }
        // The output lists the values now at every written key, read back from the chart after the
        // write.
        var output = new JsonObject { ["wrote"] = PerioText.Values(session.Chart, writes.Select(w => w.Key)) };
        if (ended is Position end)
        {
            output["ended"] = new JsonObject
            {
                ["tooth"] = end.Tooth,
                ["side"] = PerioNames.Of(Sites.SideOf(end.Site)),
            };
        }
        // Skipped riders are listed with their tooth when known. The note tells the model the run
        // is written and must not be sent again.
        bool anySkipped = skipped is { Count: > 0 };
        if (anySkipped)
        {
            output["skipped"] = new JsonArray(skipped!.Select(s => (JsonNode)(s.Tooth is int tooth
                ? new JsonObject { ["item"] = s.Item, ["tooth"] = tooth }
                : new JsonObject { ["item"] = s.Item })).ToArray());
            output["note"] = "The run is written, with every mark and finding except those skipped: do not send it again. The clinician is told what was skipped.";
        }
        return new ToolOutcome(name, true, PerioText.Ok(output, session), changes, null, false, null, null, anySkipped ? skipped : null);
    }

    private static ToolOutcome Fail(string name, Refusal refusal)
    {
        // A refusal always reports no changes and marks the clinician text as an error.
        return new ToolOutcome(name, false, PerioText.Error(refusal.ForModel), Array.Empty<CellChange>(), refusal.ForClinician, true, null, null, null);
    }

    private static ToolOutcome Fail(string name, string forModel, string forClinician = "Didn't catch that. Please say it again.")
    {
        // With no clinician text given, the clinician is asked to say it again.
        return Fail(name, new Refusal(forModel, forClinician));
    }

    private static string? TwoValues(IReadOnlyList<(CellKey Key, int? Value)> writes)
    {
        // Finds the first cell given two different values by one call, for example 4 and 5 for the
        // same tooth, field and site, and refuses the whole call. Repeats of the same value pass.
        var both = writes
            .GroupBy(w => w.Key)
            .FirstOrDefault(g => g.Select(w => w.Value).Distinct().Count() > 1);
        if (both is null)
        {
            return null;
        }
        // A field missing from the site value table, such as mobility, takes the name "mobility"
        // in the message.
        string kind = PerioNames.SiteValues.FirstOrDefault(v => v.Field == both.Key.Field).Name ?? "mobility";
        return $"Two values were given for tooth {both.Key.Tooth} {kind} {Sites.Name(both.Key.Site)}: {string.Join(" and ", both.Select(w => w.Value))}. Nothing was written. Send the run again with the one the clinician meant, or ask with show_message.";
    }

    private static IEnumerable<string> RiderNames(PerioRun.Run run)
    {
        // Mark and finding names in run order. Numbers and yes/no answers are left out.
        return run.Items
            .Select(i => i switch
            {
                PerioRun.Mark mark => mark.Name,
                PerioRun.Finding finding => finding.Name,
                _ => null,
            })
            .OfType<string>();
    }

    public static ToolOutcome Crashed(string name)
    {
        // For a handler that threw. The refusal carries no target and asks the model to have the
        // clinician repeat.
        return Fail(name, "The app could not run this call. Nothing was written. Tell the clinician with show_message to say it again.") with { Target = null };
    }

    private static bool TryReadBool(JsonObject args, string name, bool fallback, out bool value)
    {
        // A missing key gives the fallback and true. A present key must be a JSON boolean, so null
        // or a string fails.
        value = fallback;
        if (!args.ContainsKey(name))
        {
            return true;
        }
        return args[name] is JsonValue json && json.TryGetValue(out value);
    }

    private static void Walk(JsonNode? node)
    {
        // Builds each node as it goes and does nothing else with them. The reason is given where
        // Execute calls it.
        if (node is JsonObject obj)
        {
            foreach (var (_, child) in obj)
            {
                Walk(child);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                Walk(child);
            }
        }
    }

    internal static bool TryInt(JsonNode? node, out int value)
    {
        // Accepts an int, a long within int range, a double whole to within 1e-9 (3.0 reads as 3,
        // 3.5 fails) or a string that int.TryParse reads ("4"). Anything else, null included,
        // gives false and 0.
        value = 0;
        if (node is not JsonValue json)
        {
            return false;
        }
        if (json.TryGetValue(out value))
        {
            return true;
        }
        if (json.TryGetValue<long>(out var big) && big >= int.MinValue && big <= int.MaxValue)
        {
            value = (int)big;
            return true;
        }
        if (json.TryGetValue<double>(out var real) && Math.Abs(real - Math.Round(real)) < 1e-9 && real >= int.MinValue && real <= int.MaxValue)
        {
            value = (int)Math.Round(real);
            return true;
        }
        return json.TryGetValue<string>(out var text) && int.TryParse(text, out value);
    }

    internal static string? Str(JsonNode? node)
    {
        // Only a JSON string gives text. A number or null gives null, so a numeric type or side
        // never parses.
        return node is JsonValue json && json.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// The end of a fill: a tooth, or null for the end of the pass.
    /// </summary>
    private sealed record Until(int? Tooth);
}
