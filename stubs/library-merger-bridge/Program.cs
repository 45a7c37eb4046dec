// Stand-in for the outside merge engine "library-merger-bridge", which can't be had here. Written
// from SelroVia's callers (BridgeClient and the records beside it): it reads one request line
// (JSON) on stdin and answers with event lines on stdout, working on the real backup files.
using System.Text.Json;
using System.Text.Json.Serialization;
using SelroVia.Bridge;
using SelroVia.Core;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault };
void Emit(BridgeEvent message) => Console.Out.WriteLine(JsonSerializer.Serialize(message, json));
// The request may name paths beyond ASCII; the client writes UTF-8.
Console.InputEncoding = System.Text.Encoding.UTF8;
try
{
    var request = JsonSerializer.Deserialize<BridgeRequest>(Console.In.ReadLine() ?? "", json) ?? throw new InvalidDataException("Leere Anfrage.");
    var work = request.TempDirectory ?? Directory.GetCurrentDirectory();
    Directory.CreateDirectory(work);
    switch (request.Action)
    {
        case "inspect":
        case "inspectTable":
            using (var backup = new Backup(request.Left ?? "", work, "left"))
                Emit(request.Action == "inspect"
                    ? new BridgeEvent { Type = "result", Inspection = Inspection.Read(backup) }
                    : new BridgeEvent { Type = "result", TableData = Inspection.Page(backup, request.Table ?? "", request.Offset) });
            break;
        case "analyze":
        case "compare":
        case "merge":
            var reading = request.Action != "analyze";
            if (reading) Emit(new BridgeEvent { Type = "progress", Progress = 5, Message = "Backups werden gelesen …" });
            using (var left = new Backup(request.Left ?? "", work, "left").Load())
            using (var right = new Backup(request.Right ?? "", work, "right").Load())
            {
                Emit(new BridgeEvent { Type = "imported", Side = "leftSide", Stats = Backup.Stats(left.Connection) });
                Emit(new BridgeEvent { Type = "imported", Side = "rightSide", Stats = Backup.Stats(right.Connection) });
                var plan = new Plan(left, right);
                if (request.Action == "analyze") Emit(plan.Analysis());
                else if (request.Action == "compare")
                {
                    Emit(new BridgeEvent { Type = "progress", Progress = 60, Message = "Einträge werden verglichen …" });
                    var differences = plan.Pairs.Where(x => !x.IsCommon).Select(x => plan.Item(x)).ToArray();
                    Emit(new BridgeEvent { Type = "result", Equal = differences.Length == 0, Conflicts = differences });
                }
                else
                {
                    Emit(new BridgeEvent { Type = "progress", Progress = 30, Message = "Einträge werden abgeglichen …" });
                    var review = plan.ApplyPolicies(request.Policies ?? []);
                    if (review.Count > 0)
                    {
                        Emit(new BridgeEvent { Type = "conflicts", Conflicts = review.Select(x => plan.Item(x)).ToArray() });
                        var answer = JsonSerializer.Deserialize<BridgeRequest>(Console.In.ReadLine() ?? throw new InvalidDataException("Die Entscheidungen fehlen."), json)!;
                        plan.Resolve(review, answer.Choices ?? [], answer.NoteEdits ?? []);
                    }
                    Emit(new BridgeEvent { Type = "progress", Progress = 70, Message = "Neues Backup wird geschrieben …" });
                    var output = Path.GetFullPath(request.Output ?? throw new ArgumentException("Die Zieldatei fehlt."));
                    var stats = new Writer(plan, work).Write(output);
                    Emit(new BridgeEvent { Type = "result", Output = output, Stats = stats });
                }
            }
            break;
        default:
            throw new InvalidOperationException($"Unbekannte Aktion: {request.Action}");
    }
    return 0;
}
catch (Exception error)
{
    Emit(new BridgeEvent { Type = "error", Message = error.Message });
    return 1;
}
