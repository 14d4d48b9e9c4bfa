// Stand-in for the F1 25 game (the Agent finds it by its process name F1_25): sends the game's UDP
// telemetry to 127.0.0.1:20777 while one car drives a few short laps, then exits.
// Usage: F1_25 [--laps N] [--lap-seconds S] [--host H] [--port P]
using System.Net;
using F1Game;

var laps = 3;
var lapSeconds = 20.0;
var host = "127.0.0.1";
var port = 20777;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--laps": laps = int.Parse(args[i + 1]); break;
        case "--lap-seconds": lapSeconds = double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--host": host = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
    }
}

using var cancel = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
Console.WriteLine($"F1_25 stand-in: {laps} laps of about {lapSeconds:F0} s to {host}:{port}");
var car = new F1Car(laps, TimeSpan.FromSeconds(lapSeconds));
await car.DriveAsync(new IPEndPoint(IPAddress.Parse(host), port), cancel.Token,
    lap => Console.WriteLine($"lap {lap.Number}: {lap.TimeMs} ms"));
