/*
 * Wraps the native wsc32.dll serial library for one port at a time. The constructor passes the key
 * code, and OpenCOM maps a "COMn" name to a zero-based port index and resets that port. Transmit,
 * Receive and BlockUntilBytesReceived then use that index until CloseCOM releases it. pvtPortOpen
 * gates each of these, so while the port is closed they return false without calling the library.
 * Failures of the key, reset and done calls leave a message in ErrorMsg and write it to Trace,
 * while the other calls report only true or false.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;

namespace _720Tester2
{
    public class WSC4CSerialCOM
    {
        #region pvtParms.
        private const int WSC_KEY_CODE = 0x78E430BD;
        /// <summary>
        /// Named negative codes for comparison with native return values. The methods below only
        /// test whether a code is below zero and do not tell them apart.
        /// </summary>
        public const int WSC_BUSY = -100;
        public const int WSC_NO_DATA = -100;
        public const int WSC_RANGE = -101;
        public const int WSC_ABORTED = -102;
        public const int WSC_WIN32ERR = -103;
        public const int WSC_EXPIRED = -104;
        public const int WSC_BUFFERS = -105;
        public const int WSC_THREAD = -106;
        public const int WSC_TIMEOUT = -107;
        public const int WSC_IE_BADID = -1;
        public const int WSC_IE_OPEN = -2;
        public const int WSC_IE_NOPEN = -3;
        public const int WSC_IE_MEMORY = -4;
        public const int WSC_IE_DEFAULT = -5;
        public const int WSC_IE_HARDWARE = -10;
        public const int WSC_IE_BYTESIZE = -11;
        public const int WSC_IE_BAUDRATE = -12;
        public const int WSC_IO_ERROR = -13;
        public const int WSC_GET_VERSION = 86;
        public const int WSC_GET_BUILD = 66;
        public const int WSC_IS_32BITS = 51;
        #endregion

        private System.ComponentModel.Container components = null;
        /// <summary>
        /// True only between a successful OpenCOM and a successful CloseCOM.
        /// </summary>
        private bool pvtPortOpen;
        /// <summary>
        /// Holds the text of the most recent failure and is not cleared by later successful calls.
        /// </summary>
        private string pvtErrorMsg;
        /// <summary>
        /// Zero-based port index set by OpenCOM and passed to every native call afterwards.
        /// </summary>
        private int port;

        #region DLLImports
        /// <summary>
        /// Native entry points. The pointer overloads need a pinned buffer, as Transmit and Receive
        /// provide with fixed. This class calls only six of them: SioKeyCode, SioReset, SioDone,
        /// SioPuts, SioGets and SioRxQue.
        /// </summary>
        [DllImport("wsc32.dll")]
        public static extern int SioKeyCode(long KeyCode);
        [DllImport("wsc32.dll")]
        public static extern unsafe int SioGetReg(byte* Buffer, int Size);
        [DllImport("wsc32.dll")]
        public static extern int SioReset(int Port, int InQueue, int OutQueue);
        [DllImport("wsc32.dll")]
        public static extern int SioDone(int Port);
        [DllImport("wsc32.dll")]
        public static extern int SioBaud(int Port, long BaudRate);
        [DllImport("wsc32.dll")]
        public static extern int SioPutc(int Port, byte Byte);
        [DllImport("wsc32.dll")]
        public static extern unsafe int SioPuts(int Port, byte* Buffer, int Size);
        [DllImport("wsc32.dll")]
        public static extern int SioGetc(int Port);
        [DllImport("wsc32.dll")]
        public static extern unsafe int SioGets(int Port, byte* Buffer, int Size);
        [DllImport("wsc32.dll")]
        public static extern int SioDTR(int Port, char Cmd);
        [DllImport("wsc32.dll")]
        public static extern int SioRTS(int Port, char Cmd);
        [DllImport("wsc32.dll")]
        public static extern int SioTxClear(int Port);
        [DllImport("wsc32.dll")]
        public static extern int SioRxClear(int Port);
        [DllImport("wsc32.dll")]
        public static extern int SioTxQue(int Port);
        [DllImport("wsc32.dll")]
        public static extern int SioRxQue(int Port);
        [DllImport("wsc32.dll")]
        public static extern int SioStatus(int Port, long Mask);
        [DllImport("wsc32.dll")]
        public static extern int SioFlow(int Port, char Cmd);
        [DllImport("wsc32.dll")]
        public static extern int SioParms(int Port, int Parity, int StopBits, int DataBits);
        [DllImport("wsc32.dll")]
        public static extern int SioCTS(int Port);
        [DllImport("wsc32.dll")]
        public static extern int SioDSR(int Port);
        [DllImport("wsc32.dll")]
        public static extern int SioRI(int Port);
        [DllImport("wsc32.dll")]
        public static extern int SioDebug(int Parm);
        [DllImport("wsc32.dll")]
        public static extern int SioSetInteger(int Port, int ParmName, long ParmValue);
        [DllImport("wsc32.dll")]
        public static extern int SioInfo(char Parm);
        [DllImport("wsc32.dll")]
        public static extern int SioDCD(int Port);
        [DllImport("wsc32.dll")]
        public static extern int SioBrkSig(int Port, char Cmd);
        [DllImport("wsc32.dll")]
        public static extern int SioUnGetc(int Port, char Chr);
        [DllImport("wsc32.dll")]
        public static extern unsafe int SioWinError(byte* Buffer, int Size);
        [DllImport("wsc32.dll")]
        public static extern int SioRead(int Port, int Reg);
        [DllImport("wsc32.dll")]
        public static extern int SioEvent(int Port, long MaskArg);
        [DllImport("wsc32.dll")]
        public static extern int SioMessage(int Port, long hMsgWnd, int MsgCode, long Mask);
        [DllImport("wsc32.dll")]
        public static extern int SioEventWait(int Port, long MaskArg, long Timeout);
        [DllImport("wsc32.dll")]
        public static extern int SioEventChar(int Port, char EventChar, long Timeout);
        [DllImport("wsc32.dll")]
        public static extern unsafe int SioByteToShort(char* Ptr);
        [DllImport("wsc32.dll")]
        public static extern unsafe int SioShortToByte(char* Ptr);
        #endregion

        public bool PortOpen
        {
            get { return pvtPortOpen; }
        }
        public string ErrorMsg
        {
            get { return pvtErrorMsg; }
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
        }

        /// <summary>
        /// A negative result from SioKeyCode is only recorded; the object is still created with the
        /// port closed.
        /// </summary>
        public WSC4CSerialCOM()
        {
            int returnCode = SioKeyCode(WSC_KEY_CODE);
            if (returnCode < 0)
            {
                pvtErrorMsg = string.Format("SioKeyCode Error {0}.", returnCode);
                Trace.WriteLine(pvtErrorMsg);                
            }
            else
            {
                pvtPortOpen = false;
            }
        }
        #region Boolean returning Methods.
        /// <summary>
        /// Polls the receive queue count every 5 ms until it reaches byteCount or the timeout
        /// passes, using wall-clock milliseconds from DateTime.Now. A 100 ms timeout gives about 20
        /// polls. A closed port returns false at once, without waiting.
        /// </summary>
        public bool BlockUntilBytesReceived(int byteCount, long timeoutMilliseconds)
        {
            if (pvtPortOpen)
            {
                long startTime;
                DateTime dt = DateTime.Now;
                startTime = dt.Ticks / TimeSpan.TicksPerMillisecond;
                while (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond < (startTime + timeoutMilliseconds))
                {
                    if (byteCount <= SioRxQue(port))
                    {
                        return true;
                    }
                    System.Threading.Thread.Sleep(5);
                }
            }
            return false;
        }

        public bool OpenCOM(string comPortName)
        {
            if (!pvtPortOpen)
            {
                // TrimStart removes any leading 'C', 'O' or 'M' characters, so "COM3" gives port
                // index 2 and "COM10" gives 9. A name such as "com3" leaves text that
                // Convert.ToInt32 rejects with a FormatException.
                port = Convert.ToInt32(comPortName.TrimStart(new char[]{'C','O','M'} )) - 1;
                // The two 2048 arguments are the InQueue and OutQueue sizes. If a port is already
                // open, none of this runs and the call returns true without switching to the new
                // name.
                int returnCode = SioReset(port, 2048, 2048);
                if (returnCode < 0)
                {
                    pvtErrorMsg = string.Format("SioReset Error {0}.", returnCode);
                    Trace.WriteLine(pvtErrorMsg);                    
                    return false;
                }
                else
                    pvtPortOpen = true;
            }
            return true;
        }

        public bool CloseCOM()
        {
            if (pvtPortOpen)
            {
                // If SioDone fails, the port stays marked open and the call returns false, so it
                // can be retried.
                int returnCode = SioDone(port);
                if (returnCode < 0)
                {
                    pvtErrorMsg = string.Format("SioDone Error {0}.", returnCode);
                    Trace.WriteLine(pvtErrorMsg);                    
                    return false;
                }
                else
                    pvtPortOpen = false;
            }
            return true;
        }

        #region IO METHODS.
        public bool Transmit(byte[] data)
        {
            // Forwards to the ref overload, which only reads the array and never replaces it.
            return Transmit(ref data);
        }
        public unsafe bool Transmit(ref byte[] data)
        {
            if (!pvtPortOpen)
            {
                return false;
            }
            Int32 returnCode;
            // fixed pins the array so the garbage collector cannot move it during the native call.
            // An empty array yields a null pointer together with a length of 0.
            fixed (byte* byteData = data)
            {
                returnCode = SioPuts(port, byteData, data.Length);
            }
            // Only the sign of the native return code is used.
            if (returnCode < 0)
                return false;
            else return true;
        }
        public unsafe bool Receive(ref byte[] data)
        {
            if (!pvtPortOpen)
                return false;

            Int32 returnCode;
            fixed (byte* byteData = data)
            {
                // Fills the caller's buffer in place, passing data.Length as the size. Only the
                // sign of the return code reaches the caller.
                returnCode = SioGets(port, byteData, data.Length);
            }
            if (returnCode < 0)
                return false;
            else return true;

        }
        #endregion
        #endregion
    }
}
