// Stands in for the game's server: the command line that runs it.
//   AlterenServer [--port 47000] [--http-port 47080] [--content DIR]
// UDP auth + zone endpoint and HTTP content files, both on 127.0.0.1; runs until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using AlterenServer;

int port = 47000, httpPort = 47080;
string content = Path.Combine(AppContext.BaseDirectory, "content");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--http-port": httpPort = int.Parse(args[i + 1]); break;
        case "--content": content = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

using var host = new AlterenServerHost();
host.Start(port, httpPort, content);
Console.WriteLine($"listening on 127.0.0.1:{host.Port}");
Console.WriteLine($"http on http://127.0.0.1:{host.HttpPort}/ serving {Path.GetFullPath(content)}");

var stop = new ManualResetEventSlim();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.Set(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Set(); });
stop.Wait();
return 0;
