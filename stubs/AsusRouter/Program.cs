// Starts the router stand-in: dotnet run --project stubs/AsusRouter -- stubs/AsusRouter/router.json 8080
using System.Text.Json;
using AsusRouter;

var file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "router.json");
var port = args.Length > 1 ? int.Parse(args[1]) : 8080;
var state = JsonSerializer.Deserialize<RouterState>(File.ReadAllText(file), RouterState.Json)!;
using var router = new RouterStub(state, port);
Console.WriteLine($"Router stand-in on {router.Address}/ (user {state.Username}). Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
