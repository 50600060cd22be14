// Reports a bug the way a game does: dotnet run --project example -- "<title>" "<description>" [file ...]
using System;
using System.Linq;
using System.Threading;
using GameOpsReporter;
using UnityEngine;

var builder = new ErrorReport.Builder();
// An empty first argument also falls back to the default title.
if (args.Length > 0 && args[0].Length > 0)
{
    builder.SetTitle(args[0]);
}
else
{
    builder.SetDefaultTitle();
}
builder.SetDescription(args.ElementAtOrDefault(1)).SetScreenshoot(new Texture2D(320, 240));
foreach (var file in args.Skip(2))
{
    builder.AttachFile(file);
}
builder.AddDefaultUserData();

ErrorReport report;
try
{
    report = builder.Build();
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
    return 1;
}
report.Send();
// Send returns while the report is still in flight, so poll until the state leaves SEND.
while (report.State == ReportState.SEND)
{
    Thread.Sleep(100);
}
Console.WriteLine($"State: {report.State}");
Console.WriteLine($"Status: {(int)report.Result.status} {report.Result.status}");
Console.WriteLine(report.Result.message);
return 0;
