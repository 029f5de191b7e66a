using System;
using System.IO;
using System.Linq;

namespace FirmataDevice
{
    /// <summary>
    /// Stand-in for an Arduino running Firmata, which is a device: it reads Firmata messages on
    /// standard input, answers the firmware query on standard output and prints, on standard
    /// error, each pin-mode message and each pin whose state a digital port message changes.
    /// Run it behind a pseudo-terminal: socat PTY,link=/tmp/ttyTally,raw,echo=0 EXEC:"mono FirmataDevice.exe"
    /// </summary>
    class Program
    {
        static void Main()
        {
            var input = Console.OpenStandardInput();
            var output = Console.OpenStandardOutput();
            var ports = new int[16];
            Console.Error.WriteLine("device ready");
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b == 0xF0)
                {
                    var command = input.ReadByte();
                    while (b >= 0 && b != 0xF7)
                    {
                        b = input.ReadByte();
                    }
                    if (command == 0x79)
                    {
                        // Firmware report: protocol 2.5, name "Stub" as 7-bit pairs.
                        var reply = new byte[] { 0xF0, 0x79, 2, 5 }
                            .Concat("Stub".SelectMany(c => new[] { (byte)(c & 0x7F), (byte)(c >> 7) }))
                            .Concat(new byte[] { 0xF7 }).ToArray();
                        output.Write(reply, 0, reply.Length);
                        output.Flush();
                        Console.Error.WriteLine("version query answered");
                    }
                }
                else if (b == 0xF4)
                {
                    var pin = input.ReadByte();
                    var mode = input.ReadByte();
                    Console.Error.WriteLine("pin {0} mode {1}", pin, mode);
                }
                else if ((b & 0xF0) == 0x90)
                {
                    var port = b & 0x0F;
                    var value = (input.ReadByte() & 0x7F) | ((input.ReadByte() & 0x7F) << 7);
                    for (var bit = 0; bit < 8; bit++)
                    {
                        var on = (value >> bit & 1) == 1;
                        if (on != ((ports[port] >> bit & 1) == 1))
                        {
                            Console.Error.WriteLine("pin {0} {1}", port * 8 + bit, on ? "on" : "off");
                        }
                    }
                    ports[port] = value;
                }
            }
        }
    }
}
