/*
 * Runs a console bridge to a serial device between opening and closing the KSN dataset. Run picks
 * the port, opens it with no parity and one stop bit, and starts a reader thread that polls the
 * port while the main thread sends each console line. The two threads share only the port and the
 * running flag. When input ends, a pause lets late answers arrive, the flag stops the reader, and
 * the port is closed after the reader has joined.
 */
using System;
using System.IO.Ports;
using System.Threading;
using KSNClass;

namespace NorvoDor
{
    static class Program
    {
        // NorvoDor PORT BAUD, or NorvoDor VID PID BAUD: sends each line typed to the serial device and prints
        // each line it sends back, until the input ends.
        [STAThread]
        static int Main(string[] args)
        {
            KSNSettings.OpenKsn();
            int exitCode = Run(args);
            KSNSettings.CloseKsn();
            return exitCode;
        }

        static int Run(string[] args)
        {
            Serial serial = new Serial();
            if (args.Length != 2 && args.Length != 3)
            {
                Console.WriteLine("Usage: NorvoDor PORT BAUD | NorvoDor VID PID BAUD");
                return 1;
            }
            // With two arguments the first is the port name, as in "COM3 9600". With three, the
            // first two go to TestVIDPID, and null from it means no matching port. The baud is
            // always the last argument.
            string port = args.Length == 2 ? args[0] : serial.TestVIDPID(args[0], args[1]);
            if (port == null)
            {
                Console.WriteLine("No serial port found for VID " + args[0] + " PID " + args[1]);
                return 1;
            }
            bool opened = serial.Open(port, Convert.ToInt32(args[args.Length - 1]), 8, Parity.None, StopBits.One);
            Console.WriteLine(serial.configStatus);
            if (!opened) return 1;

            bool running = true;
            Thread reader = new Thread(() =>
            {
                string line = "";
                while (running)
                {
                    if (serial.ReadLine(ref line)) Console.Write(line);
                    else Thread.Sleep(10);
                }
            });
            reader.Start();
            string input;
            while ((input = Console.ReadLine()) != null)
            {
                // Console.ReadLine strips the line ending, so CRLF is added back. A failed send
                // only prints configStatus, and the loop goes on reading input.
                if (!serial.SendCommand(input + "\r\n")) Console.WriteLine(serial.configStatus);
            }
            Thread.Sleep(1000); // the device's answers to the last lines
            running = false;
            reader.Join();
            serial.Close();
            Console.WriteLine(serial.configStatus);
            return 0;
        }
    }
}
