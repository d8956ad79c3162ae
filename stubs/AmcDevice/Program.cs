// Stand-in for an AMC device, which is not rebuilt: started with its port on 127.0.0.1 and its
// firmware and bootloader major versions, it serves until Ctrl+C.
//   AmcDevice --port 4711 --firmware 48 --bootloader 48 [--bootloader-hidden]
using System;
using System.Threading;

namespace AmcDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 4711, firmware = 50, bootloader = 49;
            var hidden = false;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--firmware": firmware = int.Parse(args[++i]); break;
                    case "--bootloader": bootloader = int.Parse(args[++i]); break;
                    case "--bootloader-hidden": hidden = true; break;
                    default:
                        Console.Error.WriteLine("usage: AmcDevice --port N --firmware N --bootloader N [--bootloader-hidden]");
                        return 2;
                }
            }

            using var device = new Device(firmware, bootloader, hidden);
            device.Start(port);
            Console.WriteLine($"AMC device on 127.0.0.1:{device.Port}, firmware {firmware}, bootloader {bootloader}{(hidden ? " (not reported until a cold start)" : "")}");

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }
    }
}
