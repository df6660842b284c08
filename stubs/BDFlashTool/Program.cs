// STAND-IN for the outside tool that flashes the GNSS board (BD) through the serial port; the real
// one cannot be had. It takes what UpgradeBD.RunBDUpgrade passes (--port NAME --file FIRMWARE
// [--monitor]), checks that a port is named and that the firmware exists and is not empty, prints
// its progress and exits 0, or prints why not and exits 1. It does not open the port.
using System;
using System.IO;

namespace BDFlashTool
{
    static class Program
    {
        static int Main(string[] args)
        {
            string port = "";
            string file = "";
            bool monitor = false;
            for (int idx = 0; idx < args.Length; idx++)
            {
                if (args[idx] == "--port" && idx + 1 < args.Length)
                    port = args[++idx];
                else if (args[idx] == "--file" && idx + 1 < args.Length)
                    file = args[++idx];
                else if (args[idx] == "--monitor")
                    monitor = true;
            }
            if (port.Length == 0)
                return Fail("no port named");
            if (!File.Exists(file))
                return Fail("firmware not found: " + file);
            long size = new FileInfo(file).Length;
            if (size == 0)
                return Fail("firmware is empty: " + file);
            Console.WriteLine("Flashing " + file + " (" + size + " bytes) on " + port + (monitor ? ", board in monitor mode" : ""));
            for (int percent = 25; percent <= 100; percent += 25)
                Console.WriteLine("Flashed " + percent + "%");
            return 0;
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine("BDFlashTool: " + message);
            return 1;
        }
    }
}
