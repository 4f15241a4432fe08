// Starts the stand-in for the programmed device: prints its port path, then serves until stopped.
using System;
using System.Threading;
using JALBETIX.IO.Stubs;

Device device = new Device(args[0], args[1], args.Length > 2 ? args[2] : null);
Console.WriteLine(device.PortName);
Thread.Sleep(Timeout.Infinite);
