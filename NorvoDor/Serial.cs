/*
 * Wraps one SerialPort to open and close it, write strings and read replies, storing a readable
 * outcome of open, close and write attempts in configStatus. Incoming text collects in one shared
 * buffer, incoming_data, which is filled by the DataReceived handler and by ReadLine and ReadData.
 * Those two methods drain it either one newline-terminated line at a time or all at once.
 * ReadResponse instead reads a fixed 200 bytes straight from the port. TestVIDPID finds a port
 * name from USB vendor and product ids through the Windows registry and returns it only if that
 * port is present now.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Win32; // This is needed for usage of Registry for retrieving the device name used for the serial port (most efficient under windows)


namespace NorvoDor
{
    class Serial
    {
        private SerialPort sp = new SerialPort();
        public string configStatus;
        /// <summary>
        /// Text received but not yet handed to a caller; appended by DataReceivedHandler, ReadLine
        /// and ReadData, and emptied by ReadLine and ReadData.
        /// </summary>
        private string incoming_data = "";

        // Constructor object:
        public Serial()
        {
            // Subscribed once here, so while the port is open, text the port reports as received
            // is appended to incoming_data.
            sp.DataReceived += DataReceivedHandler;
        }

        // Destructor
        ~Serial()
        {
        }
        // End of destructor

        // Open ports
        public bool Open(string portName, int baudRate, int databits, Parity parity, StopBits stopBits)
        {
            //Ensure port isn't already opened:
            if (!sp.IsOpen)
            {
                //Assign desired settings to the serial port:
                sp.PortName = portName;
                // Settings are only assigned when the port is closed; if it is already open, none
                // of them change and Open returns false.
                sp.BaudRate = baudRate;
                sp.DataBits = databits;
                sp.Parity = parity;
                sp.StopBits = stopBits;
                //These timeouts are default and cannot be editted through the class at this point:
                sp.ReadTimeout = 1000;
                sp.WriteTimeout = 1000;

                try
                {
                    sp.Open();
                }
                catch (Exception err)
                {
                    // Failures are not thrown; callers check the returned bool and read
                    // configStatus for the reason.
                    configStatus = "Error opening " + portName + ": " + err.Message;
                    return false;
                }
                configStatus = portName + " opened successfully";
                return true;
            }
            else
            {
                configStatus = portName + " already opened";
                return false;
            }
        }
        //End of Open function

        // Close port
        public bool Close()
        {
            //Ensure port is opened before attempting to close:
            if (sp.IsOpen)
            {
                try
                {
                    sp.Close();
                }
                catch (Exception err)
                {
                    configStatus = "Error closing " + sp.PortName + ": " + err.Message;
                    return false;
                }
                configStatus = sp.PortName + " closed successfully";
                return true;
            }
            else
            {
                // Closing a port that is not open counts as a failure, not a no-op.
                configStatus = sp.PortName + " is not open";
                return false;
            }
        }
        // End of close port

        private List<string> ComPortNames(String vid, String pid)
        {
            // Example: vid "0403" and pid "6001" give "^VID_0403.PID_6001", which matches a device
            // key "VID_0403&PID_6001" because "." matches the separator and case is ignored. The
            // pattern is anchored only at the start, so longer key names with a suffix also match.
            String pattern = String.Format("^VID_{0}.PID_{1}", vid, pid);
            Regex rx = new Regex(pattern, RegexOptions.IgnoreCase);
            List<string> comports = new List<string>();
            // Walks Enum, then enumerator, device and instance keys, and collects the PortName
            // value under each instance's "Device Parameters". Instances without that key or value
            // are skipped.
            RegistryKey enumKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            foreach (String enumerator in enumKey.GetSubKeyNames())
            {
                RegistryKey enumeratorKey = enumKey.OpenSubKey(enumerator);
                foreach (String device in enumeratorKey.GetSubKeyNames())
                {
                    Match m = rx.Match(device);
                    if (m.Success)
                    {
                        RegistryKey deviceKey = enumeratorKey.OpenSubKey(device);
                        foreach (String instance in deviceKey.GetSubKeyNames())
                        {
                            RegistryKey instanceKey = deviceKey.OpenSubKey(instance);
                            RegistryKey parametersKey = instanceKey.OpenSubKey("Device Parameters");
                            if (parametersKey != null)
                            {
                                string portname = (string)parametersKey.GetValue("PortName");
                                if (portname != null)
                                {
                                    comports.Add(portname);
                                }
                            }
                        }
                    }
                }
            }
            return comports;
        }

        public string TestVIDPID(String vid, String pid)
        {
            List<string> cps = ComPortNames(vid, pid);
            // Registry entries can outlive the device, so matches are checked against the ports
            // present now. The first present port in GetPortNames order is returned, and null
            // means nothing matched.
            if (cps.Count > 0)     // At least one port matched with the suplied vid and pid
            {
                string[] portArray = SerialPort.GetPortNames();
                foreach (string portname in portArray)
                {
                    if (cps.Contains(portname)) return portname;
                }
            }
            return null;
        }

        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // This local refers to the port that raised the event, which is the field's port
            // because only it is subscribed.
            SerialPort sp = (SerialPort)sender;
            incoming_data += sp.ReadExisting();
        }

        /// <summary>
        /// Fills every element; ReadByte throws a TimeoutException if no byte arrives within
        /// ReadTimeout, and that exception reaches the caller of ReadResponse.
        /// </summary>
        private void GetResponse(ref byte[] response)
        {
            for (int i = 0; i < response.Length; i++)
            {
                response[i] = (byte)sp.ReadByte();
            }
        }
        // End of GetResponse:

        public bool ReadResponse(ref string str)
        {
            // Always reads exactly 200 bytes and turns each byte into one char. Bytes the event
            // handler has already moved into incoming_data are not seen here.
            byte[] response = new byte[200];

            if (sp.IsOpen)
            {
                GetResponse(ref response);
                str = "";
                for (int i = 0; i < response.Length; i++)
                {
                    str += (char)response[i];
                }
                return true;
            }
            return false;
        }
        // End of ReadResponse:

        public bool ReadLine(ref string str)
        {
            // Add to the incoming data at all times
            if (sp.IsOpen)
            {
                // Pulls everything the port currently holds into the buffer before searching it.
                if (sp.BytesToRead > 0) incoming_data += sp.ReadExisting(); // Mono's ReadExisting throws TimeoutException when nothing is waiting
                // Example: a buffer of "OK\nERR" gives nlPos 2, str "OK\n" with the newline kept,
                // and a buffer of "ERR". Text with no newline stays buffered, and the method
                // returns false with str empty.
                int nlPos = incoming_data.IndexOf("\n");
                if (nlPos >= 0)
                {
                    str = incoming_data.Substring(0, nlPos + 1);
                    if (nlPos < incoming_data.Length - 1)
                        incoming_data = incoming_data.Substring(nlPos + 1);
                    else
                        incoming_data = "";
                    return true;
                }
            }
            str = "";
            return false;
        }
        // End of ReadLine

        public bool ReadData(ref string str)
        {
            // Add to the incoming data at all times
            if (sp.IsOpen)
            {
                if (sp.BytesToRead > 0) incoming_data += sp.ReadExisting(); // Mono's ReadExisting throws TimeoutException when nothing is waiting

                // Returns all accumulated text, partial lines included, and empties the buffer.
                if (incoming_data.Length > 0)
                {
                    str = incoming_data;
                    incoming_data = "";
                    return true;
                }
            }
            str = "";
            return false;
        }
        // End of ReadData

        public bool SendCommand(string message)
        {
            if (sp.IsOpen)
            {
                try
                {
                    //Send the message to the port:
                    sp.Write(message);
                    return true;
                }
                catch (Exception err)
                {
                    // Write errors, including a timeout after 1000 ms, are reported through
                    // configStatus and false rather than thrown.
                    configStatus = "Error in write event: " + err.Message;
                    return false;
                }
            }
            else
            {
                configStatus = "Serial port not open";
                return false;
            }
        }
    }
}
