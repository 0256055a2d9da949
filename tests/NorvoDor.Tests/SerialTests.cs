using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using KSNClass;
using Xunit;

namespace NorvoDor.Tests
{
    // Runs on the echoing serial-device stand-in that stubs/serial-device.sh starts at /dev/ttyUSB7.
    public class SerialTests : IDisposable
    {
        const string Port = "/dev/ttyUSB7";
        readonly Serial serial = new Serial();

        public void Dispose()
        {
            serial.Close();
            // The directory is deleted only if it exists, so tests that never created it still
            // clean up without error.
            if (Directory.Exists(KSNSettings.GetKsnPath(null))) Directory.Delete(KSNSettings.GetKsnPath(null), true);
        }

        static (int, string) RunNorvoDor(string arguments, string input)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorvoDor.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var p = Process.Start(start))
            {
                p.StandardInput.Write(input);
                // Closing stdin lets the program see end of input. Output is read to the end
                // before WaitForExit so that a full pipe cannot stall the child.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        [Fact]
        public void NorvoDorEchoesTypedLinesThroughTheDevice()
        {
            var (code, output) = RunNorvoDor(Port + " 9600", "first\nsecond\n");
            Assert.Equal(0, code);
            // Each typed line comes back with \r\n, framed by the open and close messages.
            Assert.Equal(Port + " opened successfully\nfirst\r\nsecond\r\n" + Port + " closed successfully\n", output);

            (code, output) = RunNorvoDor("0403 6001 115200", "by vid\n");
            Assert.Equal(0, code);
            Assert.Contains("by vid\r\n", output);

            (code, output) = RunNorvoDor("/dev/ttyUSB99 9600", "");
            // An unknown port ends with exit code 1 and an error message as the first output.
            Assert.Equal(1, code);
            Assert.StartsWith("Error opening /dev/ttyUSB99", output);
        }

        [Fact]
        public void OpenSendAndReadLines()
        {
            Assert.True(serial.Open(Port, 9600, 8, Parity.None, StopBits.One));
            // A second Open on the same port fails and records the reason in configStatus.
            Assert.False(serial.Open(Port, 9600, 8, Parity.None, StopBits.One));
            Assert.Equal(Port + " already opened", serial.configStatus);
            string line = null;
            // "thr" has no newline, so only "one" and "two" are complete lines. The third read
            // fails and returns an empty string until "ee\n" completes "three".
            Assert.True(serial.SendCommand("one\ntwo\nthr"));
            Thread.Sleep(300);
            Assert.True(serial.ReadLine(ref line));
            Assert.Equal("one\n", line);
            Assert.True(serial.ReadLine(ref line));
            Assert.Equal("two\n", line);
            Assert.False(serial.ReadLine(ref line));
            Assert.Equal("", line);
            serial.SendCommand("ee\n");
            Thread.Sleep(300);
            Assert.True(serial.ReadLine(ref line));
            Assert.Equal("three\n", line);

            serial.SendCommand("raw");
            Thread.Sleep(300);
            // ReadData returns whatever is buffered without needing a newline, and fails once the
            // buffer is empty.
            Assert.True(serial.ReadData(ref line));
            Assert.Equal("raw", line);
            Assert.False(serial.ReadData(ref line));

            string response = null;
            serial.SendCommand(new string('x', 199) + "y");
            // No sleep comes before ReadResponse, yet all 200 echoed characters, ending in "xy",
            // must come back.
            Assert.True(serial.ReadResponse(ref response));
            Assert.Equal(200, response.Length);
            Assert.EndsWith("xy", response);

            Assert.True(serial.Close());
            Assert.Equal(Port + " closed successfully", serial.configStatus);
        }

        [Fact]
        public void ClosedPortRefusesAndVidPidFindsThePort()
        {
            string str = "unchanged";
            // Every operation on a never-opened port returns false, and configStatus explains why.
            Assert.False(serial.Close());
            Assert.EndsWith(" is not open", serial.configStatus);
            Assert.False(serial.SendCommand("x"));
            Assert.Equal("Serial port not open", serial.configStatus);
            Assert.False(serial.ReadLine(ref str));
            Assert.False(serial.ReadResponse(ref str));
            // TestVIDPID returns the port path for a matching USB ID and null when no device
            // matches.
            Assert.Equal(Port, serial.TestVIDPID("0403", "6001"));
            Assert.Null(serial.TestVIDPID("1234", "5678"));
        }
    }
}
