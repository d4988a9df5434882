// Stand-in for the n2n-style edge (Engine/edge.exe): answers its JSON management port on 127.0.0.1, nothing else.
// Usage: edge [edge.conf] [--port N]   (port 5644 by default; lines typed as "connect|disconnect <community>" are pushed as events)
using EdgeStub;

string? conf = null;
var port = EdgeStubServer.DefaultPort;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else conf = args[i];
}

using var server = EdgeStubServer.FromConf(port, conf);
server.Start();
Console.WriteLine($"edge stand-in: management port udp 127.0.0.1:{server.Port}");
string? line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 2) server.Publish(parts[0], parts[1]);
}
Thread.Sleep(Timeout.Infinite);
