// Stand-in for the SX interface hardware: serves one protocol on a pseudo-terminal until stopped.
using SxKonfigTool.Stubs;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: SxInterfaceSimulator <protocol-id>   (trix-classic, rautenhaus-sx, muet, fcc, rmx, zs2)");
    return 2;
}

using var simulator = new SxInterfaceSimulator(args[0]);
Console.WriteLine($"{args[0]}: choose {simulator.PortName} as COM port; Ctrl+C stops.");
using var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (_, cancel) => { cancel.Cancel = true; stopped.Set(); };
stopped.Wait();
return 0;
