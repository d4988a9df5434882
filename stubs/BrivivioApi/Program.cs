// Stand-in for the Brivivio backend: `dotnet run --project stubs/BrivivioApi -- --urls http://127.0.0.1:PORT [--users name:password,...] [--app-version X] [--edge-version X]`.
using BrivivioApi;

var state = new BrivivioState();
var config = new ConfigurationBuilder().AddCommandLine(args).Build();
foreach (var pair in (config["users"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
{
    var parts = pair.Split(':', 2);
    state.AddUser(parts[0], parts.Length > 1 ? parts[1] : "");
}
if (config["app-version"] is { Length: > 0 } app) state.AddAppVersion(app, "", []);
if (config["edge-version"] is { Length: > 0 } edge) state.AddEdgeVersion(edge, "windows", "x86_64", []);
var server = BrivivioServer.Build(args, state);
await server.StartAsync();
Console.WriteLine("Brivivio stand-in listening on " + string.Join(", ", BrivivioServer.Addresses(server)));
await server.WaitForShutdownAsync();
