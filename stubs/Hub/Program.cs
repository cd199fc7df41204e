// Stands in for the hub, the product's backend: runs it on its own.
// dotnet run --project stubs/Hub -- --urls http://127.0.0.1:5080 [--data FOLDER] [--qa]
// dotnet run --project stubs/Hub -- voz-bot --hub=URL --nombre=NAME "--lobby=LOBBY" [--tono=HZ] [--segundos=N]
using Dordetix.Hub;

if (args.FirstOrDefault() == "voz-bot") return await VoiceBot.RunAsync(args);

var data = Path.Combine(AppContext.BaseDirectory, "data");
var at = Array.IndexOf(args, "--data");
if (at >= 0 && at + 1 < args.Length) data = args[at + 1];

var app = HubServer.Create(data, "http://127.0.0.1:5080", args);
await app.StartAsync();
Console.WriteLine("Hub de prueba en " + string.Join(", ", app.Urls) + " · datos en " + Path.GetFullPath(data) + (args.Contains("--qa") ? " · modo QA" : ""));
await app.WaitForShutdownAsync();
return 0;
