// Stand-in for the bug-report server, which files each report as an Asana task and is not
// rebuilt here: it checks the report, stores it as reports/<n>.json and prints one line.
// Usage: dotnet run --project stubs/ReportServer [-- port]   (default 5080, on 127.0.0.1)
using System.Text.Json;
using GameOpsReporter;

var port = args.Length > 0 ? args[0] : "5080";
var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// The library sends up to 40 MB.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
var app = builder.Build();
Directory.CreateDirectory("reports");
var count = Directory.GetFiles("reports").Length;
var json = new JsonSerializerOptions { IncludeFields = true };

app.MapPost("/error-reporter/GameOpsReporter", async (HttpRequest request) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    DTO.ErrorData report;
    try
    {
        report = JsonSerializer.Deserialize<DTO.ErrorData>(body, json);
    }
    catch (JsonException)
    {
        return Results.Text("body is not a report", statusCode: 400);
    }
    if (report == null || string.IsNullOrEmpty(report.asanaID?.workspace) || string.IsNullOrEmpty(report.asanaID.project))
    {
        return Results.Text("asanaID.workspace and asanaID.project are required", statusCode: 400);
    }
    var n = Interlocked.Increment(ref count);
    await File.WriteAllTextAsync(Path.Combine("reports", n + ".json"), body);
    Console.WriteLine($"task {n}: \"{report.title}\" workspace {report.asanaID.workspace} project {report.asanaID.project} " +
        $"owner {report.asanaID.taskOwner} userData {report.userData?.Length ?? 0} files {report.files?.Length ?? 0} screenshot {report.screenshot?.Length ?? 0}");
    return Results.Text($"task {n} created: {report.title}");
});

app.Run("http://127.0.0.1:" + port);
