// The host runner's command line: HostRunner [--product NAME] [drawing.json ...]
// Starts the CAD host's stand-in with the plug-in, then reads input lines until end of input or QUIT.
using HostRunner;

string? product = null;
string plugin = Path.Combine(AppContext.BaseDirectory, "AutodeskAutoCADMcp.dll");
var drawings = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--product": product = args[++i]; break;
        default: drawings.Add(args[i]); break;
    }
}

var host = new Host(Console.Out);
host.Start(plugin, product, drawings);
while (Console.In.ReadLine() is { } line)
{
    if (line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase))
        break;
    host.Feed(line);
}
host.Quit();
return 0;
