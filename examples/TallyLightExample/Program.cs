/*
 * Drives a tally light from the command line: it connects on the given port, lights each listed
 * pin for three seconds while printing status events, then shuts the device down. Exit code 2
 * means bad usage, 0 a connected run and 1 no connection.
 */
using System;
using System.Linq;
using System.Threading;
using NortaRix;

namespace TallyLightExample
{
    /// <summary>
    /// TallyLightExample.exe PORT MAXPIN PIN...: lights each pin in turn for 3 seconds, printing
    /// every status event, then shuts the lights down.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: TallyLightExample.exe PORT MAXPIN PIN...");
                return 2;
            }
            var light = new ArduinoTallyLight(args[0], int.Parse(args[1]));
            light.StatusChanged += (s, e) => Console.WriteLine("status: " + e.state);
            light.Init();
            // Polls every 100 ms, at most 150 times, so the device gets about 15 seconds to
            // connect.
            for (var i = 0; i < 150 && !light.IsConnected(); i++)
            {
                Thread.Sleep(100);
            }
            var connected = light.IsConnected();
            if (connected)
            {
                foreach (var pin in args.Skip(2).Select(int.Parse))
                {
                    Console.WriteLine("light pin " + pin);
                    light.Send(pin);
                    Thread.Sleep(3000);
                }
            }
            else
            {
                Console.WriteLine("no device answered on " + args[0]);
            }
            light.Destory();
            // Waits up to about 5 seconds for the close to finish; the exit code still follows the
            // earlier connection result.
            for (var i = 0; i < 50 && light.GetConnectStatus() != TallyLightConnectStatus.Closed; i++)
            {
                Thread.Sleep(100);
            }
            return connected ? 0 : 1;
        }
    }
}
