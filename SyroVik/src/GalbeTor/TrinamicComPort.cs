/*
 * Finds and drives one serial device. Open scans the listed COM ports for a description containing
 * a fixed marker text and opens that port, and Send writes a command and waits for a fixed-size
 * reply. A single WSC4CSerialCOM object, made in the constructor, is shared by all members. Send
 * yields data only after Open has succeeded, and Dispose closes the port.
 */
using System;
using System.Linq;
using System.Diagnostics;

using _720Tester2;

namespace GalbeTor
{
    public sealed class TrinamicComPort : IDisposable
    {
        WSC4CSerialCOM m_serialPort;

        public TrinamicComPort()
        {
            m_serialPort = new WSC4CSerialCOM();
        }

        public string PortName { get; private set; }
        public int Timeout { get; private set; }   // get - read only.
        public bool IsOpen { get { return m_serialPort.PortOpen; } }

        /// <summary>
        /// An already open port returns true at once, and errorMsg keeps its initial failure text.
        /// Otherwise every listed port is checked, so when several descriptions match, the last
        /// match is the one opened. With no match, nothing is opened and the result is false.
        /// </summary>
        public bool Open(out string errorMsg)
        {
            bool success = false;
            errorMsg = "Failed to open port successfully!";

            if (m_serialPort.PortOpen)
            {
                return true;
            }

            bool found = false;
            string comName = "";

            foreach (COMPortInfo found_port in COMPortInfo.GetCOMPortsInfo())
            {
                if (found_port.Description.Contains("Trinamic"))
                {
                    comName = found_port.Name;
                    Trace.WriteLine("Found 'Trinamic'!!!");
                    found = true;
                }
            }

            if (found) 
            {
                try
                {
                    m_serialPort.OpenCOM(comName);
                    errorMsg = "Opened port successfully!";
                    // Success comes from the port's own open flag after the call, not just from
                    // the absence of an exception.
                    success = m_serialPort.PortOpen;
                }
                catch (Exception e)
                {
                    errorMsg = string.Format("Failed to open COM port - {0}", e.Message);
                    Trace.WriteLine(errorMsg);
                }
            }

            return success;
        }

        public void Close()
        {
            m_serialPort.CloseCOM();
        }

        /// <summary>
        /// Returns null if the port is closed, the transmit fails, no full reply of
        /// TMCL.BYTES_PER_REPLY_MESSAGE bytes arrives within 500 ms, or the receive fails.
        /// </summary>
        public byte[]Send(byte[] command, int responseMessageSize)
        {
            responseMessageSize = 0;

            if (m_serialPort.PortOpen == false)
            {
                return null;
            }

            if (m_serialPort.Transmit(command))
            {
                int msgSize = TMCL.BYTES_PER_REPLY_MESSAGE;
                long timeout = 500; // ms

                if (m_serialPort.BlockUntilBytesReceived(msgSize, timeout))
                {
                    byte[] responseMessage = new byte[TMCL.BYTES_PER_REPLY_MESSAGE];

                    if (m_serialPort.Receive(ref responseMessage))
                    {
                        responseMessageSize = TMCL.BYTES_PER_REPLY_MESSAGE;
                        return responseMessage;
                    }
                }
            }

            return null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
