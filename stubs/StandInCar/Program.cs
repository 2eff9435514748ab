// The stand-in car's console: it stands in for the car's head unit, a device this machine does
// not have. Arguments as CarOptions.Parse reads them; commands as Car.CommandAsync reads them, one
// per line on the standard input. Ctrl+C or "quit" ends it.
using DorveRia.StandInCar;

var options = CarOptions.Parse(args);
using var car = new Car(options, line => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [car  ] {line}"));
Console.WriteLine($"[car  ] \"{options.Name}\" ({car.Id}) answers the search on udp {car.UdpPort} and takes computers on tcp {car.TcpPort}");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
var running = car.RunAsync(stop.Token);
_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        if (line.Trim() == "quit") { stop.Cancel(); return; }
        try { await car.CommandAsync(line); }
        catch (FormatException) { Console.WriteLine("[car  ] not a number in: " + line); }
    }
});
await running;
