// Stand-in for the CAD host's analytics client: each event is printed as one line on the host
// runner's output (or standard output when no runner is attached), nothing is sent anywhere.
using System.Text.Json;

namespace Autodesk.AutoCAD
{
    public static class AdpTelemetry
    {
        public static void LogData(string eventName, Dictionary<string, string> properties)
        {
            string line = $"\n[telemetry] {eventName} {JsonSerializer.Serialize(properties)}\n";
            var host = ApplicationServices.Core.Application.DocumentManager.Host;
            if (host != null) host.Write(line); else Console.Write(line);
        }
    }
}
