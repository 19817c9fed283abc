/*
 * Drives a USB imaging device through libusbK. The constructor finds the device by vendor and
 * product id, opens it, selects alternate interface 3 and queries the streaming pipe. The
 * resulting UsbK handle is then shared by the I2C LED helper, the image sensor control and
 * short-lived KUsbClass wrappers. Image data comes from ISOStreamStart, which runs a ReadISOStream
 * reader on a background thread that callers poll for frames and byte counts. DeviceAdded reopens
 * the handle for an arriving device and either reads its descriptor strings or loads an Intel HEX
 * firmware image into the 8051 through vendor control transfers. Dispose stops the reader thread
 * and frees the handle before the device list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using libusbK;
using System.Diagnostics;

namespace SeltaRel
{
    public class SyroVik: IDisposable
    {
        #region USB
        // Request Type bits
        private const byte REQ_HOST_TO_DEVICE = 0 << 7;
        /// <summary>
        /// These bits build the USB bmRequestType byte: bit 7 is the direction, bits 5-6 the type
        /// and bits 0-1 the recipient. REQ_HOST_TO_DEVICE | REQ_VENDOR | REQ_DEVICE therefore gives
        /// 0x40, the value every firmware download transfer here uses.
        /// </summary>
        private const byte REQ_DEVICE_TO_HOST = 1 << 7;

        private const byte REQ_STANDARD = 0 << 5;
        private const byte REQ_CLASS = 1 << 5;
        private const byte REQ_VENDOR = 2 << 5;

        private const byte REQ_DEVICE = 0 << 0;
        private const byte REQ_INTERFACE = 1 << 0;
        private const byte REQ_ENDPOINT = 2 << 0;
        private const byte REQ_OTHER = 3 << 0;

        // Vendor Request
        private const byte VR_ANCHOR_DLD = 0xA0;

        // Descriptor types
        private const byte DEVICE_TYPE1 = 0x01;
        /// <summary>
        /// Standard USB descriptor type codes; DeviceAdded passes the device and string types to
        /// GetDescriptor.
        /// </summary>
        private const byte CONFIG_TYPE2 = 0x02;
        private const byte STRING_TYPE3 = 0x03;
        private const byte IFACE_TYPE4 = 0x04;
        private const byte ENDPNT_TYPE5 = 0x05;
        private const byte DEVQUAL_TYPE6 = 0x06;
        private const byte OTHERSPEED_TYPE7 = 0x07;

        /// <summary>
        /// Laid out byte for byte like the 18-byte standard USB device descriptor;
        /// ByteArrayTranslate fills it from a raw buffer instead of marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DEVICE_DESCRIPTOR_STRUCT
        {
            public byte u8Length;
            public byte u8DescriptorType;
            public UInt16 bcdUSB;
            public byte u8DeviceClass;
            public byte u8DeviceSubClass;
            public byte u8DeviceProtocol;
            public byte u8MaxPacketSize0;
            public UInt16 u16VendorID;
            public UInt16 u16ProductID;
            public UInt16 bcdRelease;
            public byte u8ManufacturerIX;
            public byte u8ProductIX;
            public byte u8SerialNumberIX;
            public byte u8NumConfigurations;
            /// <summary>
            /// Needs at least 18 bytes. Two-byte fields are little-endian, so 0x34 at index 8 and
            /// 0x12 at index 9 give a vendor id of 0x1234.
            /// </summary>
            public void ByteArrayTranslate(byte[] au8Buff)
            {
                u8Length = au8Buff[0];
                u8DescriptorType = au8Buff[1];
                bcdUSB = (UInt16)((au8Buff[3] << 8) + au8Buff[2]);
                u8DeviceClass = au8Buff[4];
                u8DeviceSubClass = au8Buff[5];
                u8DeviceProtocol = au8Buff[6];
                u8MaxPacketSize0 = au8Buff[7];
                u16VendorID = (UInt16)((au8Buff[9] << 8) + au8Buff[8]);
                u16ProductID = (UInt16)((au8Buff[11] << 8) + au8Buff[10]);
                bcdRelease = (UInt16)((au8Buff[13] << 8) + au8Buff[12]);
                u8ManufacturerIX = au8Buff[14];
                u8ProductIX = au8Buff[15];
                u8SerialNumberIX = au8Buff[16];
                u8NumConfigurations = au8Buff[17];
            }
        }

        #endregion

        /// <summary>
        /// VID_CYPRESS and PID_FX2_DEV are the ids DeviceAdded compares against; a device reporting
        /// PID_FX2_DEV gets the firmware download instead of descriptor reading.
        /// </summary>
        public const ushort PID_LSCOPE = 0x1004;
        public const ushort VID_CYPRESS = 0x04B4;
        public const ushort PID_FX2_DEV = 0x8613;

        public const byte IMAGE_SENSOR_SHUTTER_WIDTH_LOWER = 0x09;
        public const byte IMAGE_SENSOR_RESET = 0x0D;
        public const byte IMAGE_SENSOR_GLOBAL_GAIN = 0x35;
        public const byte IMAGE_SENSOR_GREEN1_GAIN = 0x2B;
        public const byte IMAGE_SENSOR_BLUE_GAIN = 0x2C;
        public const byte IMAGE_SENSOR_RED_GAIN = 0x2D;
        public const byte IMAGE_SENSOR_GREEN2_GAIN = 0x2E;

        /// <summary>
        /// Member values are the sensor register addresses themselves, so a member can be cast to
        /// the register id that ImageSensorRegisterRead takes.
        /// </summary>
        public enum ECam4ReadSensorRegisters
        {
            EXPOSURE_WIDTH = IMAGE_SENSOR_SHUTTER_WIDTH_LOWER,
            ANALOG_GAIN = IMAGE_SENSOR_GLOBAL_GAIN
        }

        public const int MAX_IMAGE_SENSOR_EXPOSURE = 1943;
        /// <summary>
        /// SetGlobalGain splits its input at MAX_ANALOG_GAIN = 63 and at MAX_DIGITAL_GAIN -
        /// HALF_ANALOG_GAIN + 1 = 96.
        /// </summary>
        private const ushort MAX_ANALOG_GAIN = 0x3F;   // 63 in decimal
        private const ushort MAX_DIGITAL_GAIN = 0x7F;  // 127 in decimal
        private const ushort HALF_ANALOG_GAIN = 0x20;  // 32 in decimal
        public const int MAX_GLOBAL_GAIN_PARAMETER_VALUE = 222;  // last numeric value to produce substantial gain;  ends linear gain curve.
        public const int RECOMMENDED_MIN_GLOBAL_GAIN_PARAMETER_VALUE = 7;  // below this value, the CMOS sensor is yielding many more invalid pixels.

        internal static SyroVik_UtilityForm utilForm;

        /// <summary>
        /// A relative path, so StreamReader resolves it against the process's current directory
        /// when HexFileDownload runs.
        /// </summary>
        private string strM600HexPathFile = "Lumascope600.hex";

        #region INIT
        /// <summary>
        /// Changes which file HexFileDownload reads; a path shorter than 4 characters makes the
        /// download return before touching the device.
        /// </summary>
        public string HexPath
        {
            get { return strM600HexPathFile; }
            set { strM600HexPathFile = value; }
        }
        /// <summary>
        /// Both ids are stored as int and narrowed to ushort here, giving back the values the
        /// constructor was given.
        /// </summary>
        public ushort ProductID
        {
            get { return (ushort)pid; }
        }
        public ushort VendorID
        {
            get { return (ushort)vid; }
        }

        private bool _disposed;

        // KUsb core function context
        private UsbK usbCoreFuncs;

        // List of device descriptions
        private List<string> deviceDescriptions;

        // DLL Param - Variables to open a USB pipe to a device
        private int pid;
        private int vid;
        private VideoParameters vp;
        private byte configurationNum;
        private byte altInterfaceNum;
        private byte pipeID; // the PipeIndex is a value 0-based index of the endpoints ordered as they appear in the device configuration descriptor.
        private byte pipeIndex;
        private KLST_DEVINFO_HANDLE deviceInfo;
        /// <summary>
        /// Set by GetPipeInfo during construction; ISOStreamStart queries the pipe again into its
        /// own local instead of reading this field.
        /// </summary>
        private WINUSB_PIPE_INFORMATION pipeInfo;
        private LstK deviceList;

        // used to retrieve images "asynchronously"
        private ReadISOStream readISOStream;
        /// <summary>
        /// Set by ISOStreamStart. Dispose cancels and joins this thread only when disposal is
        /// explicit and the thread is still alive.
        /// </summary>
        private Thread readISOStreamThread;
        #endregion

        // For set LED
        private I2C_Control m_i2cControl;

        // T1336 Aptina SOC623 5-megapixel image sensor with 2.2-micron x 2.2-micron square pixels.
        private MT9P031_Control m_MT9P031_Control;

        private string m_strManufacter = String.Empty;
        private string m_strProduct = String.Empty;
        private string m_strSerialNumber = String.Empty;
        private string m_strUsbName = String.Empty;

        /// <summary>
        /// A 16 KiB image of the firmware address space, built by HexLineParse; bytes no record
        /// fills stay 0xFF. m_u16EndAddr is one past the highest byte written, and HexFileDownload
        /// sends bytes 0 up to it.
        /// </summary>
        private byte[] m_au8HexDownload;
        /// <summary>
        /// Set only after the final transfer that releases the 8051 from reset succeeds.
        /// </summary>
        private bool m_hexFileLoaded;
        private ushort m_u16EndAddr;

        public string ProductName
        {
            get { return m_strProduct; }
        }

        /// <summary>
        /// Construction opens the device itself. The default VideoParameters carry a fixed
        /// four-byte frame delimiter and the given frame size.
        /// </summary>
        public SyroVik(int vid, int pid, int frameWidthPixels, int frameHeightPixels)
        {
            VideoParameters vp = new VideoParameters();
            vp.frameDelimiter = new byte[] { 0x01, 0xFE, 0x00, 0xFF };     // 4 bytes from image sensor
            vp.width = frameWidthPixels;
            vp.height = frameHeightPixels;

            SyroVik_Init(vid, pid, vp);
        }

        public SyroVik(int vid, int pid, VideoParameters vp)
        {
            SyroVik_Init(vid, pid, vp);
        }

        /// <summary>
        /// Stores the ids, stream geometry and interface numbers before ConnectToUSBDevice, which
        /// reads vid, pid and altInterfaceNum from these fields.
        /// </summary>
        private void SyroVik_Init(int vid, int pid, VideoParameters vp)
        {
            this.vid = vid;
            this.pid = pid;
            this.vp = vp;
            this.configurationNum = 1; // per the device firmware configuration descriptor.
            this.altInterfaceNum = 3;  // per the device firmware's alternate interface descriptor.
            // 0x82 is an endpoint address: endpoint 2 with direction bit 7 set for IN.
            // SetPipeTimeout uses it, while the QueryPipe calls use pipeIndex.
            this.pipeID = 0x82;
            this.pipeIndex = 0;

            ConnectToUSBDevice();
        }

        /// <summary>
        /// Each step runs only when the ones before it succeeded: find the device, open the UsbK
        /// handle with its I2C and sensor helpers, select the alternate setting, then query the
        /// pipe. The outcome is not returned. When no device matches, usbCoreFuncs and both helpers
        /// stay null, and later calls on them throw NullReferenceException.
        /// </summary>
        private void ConnectToUSBDevice()
        {
            bool success = true;

            // Windows Device Manager >> Universal Serial Bus Devices >> Cypress FX2 Lumascope >> Properties >> Driver 
            // >> Driver Details == \SystemRoot\System32\Drivers\WinUsbSS.sys
            // USB VID = (Vendor ID) = 0x04B4 = 1204, the Vendor ID of Cypress Semiconductor Corporation per USB.org
            // USB PID = (Product ID) = 0x1004 = 4100

            if (GetDeviceInfo(out deviceInfo))
            {
                usbCoreFuncs = new UsbK(deviceInfo);
                this.m_i2cControl = new I2C_Control(this.usbCoreFuncs);
                this.m_MT9P031_Control = new MT9P031_Control(this.usbCoreFuncs);
            }
            else
            {
                success = false;
            }
            if (success && !usbCoreFuncs.SetCurrentAlternateSetting(this.altInterfaceNum))
                success = false;
            if (success && !GetPipeInfo(out pipeInfo))
                success = false;
        }


        /// <summary>
        /// Finalizer path: Dispose(false) skips the thread join but still frees the native handle
        /// and the device list.
        /// </summary>
        ~SyroVik()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once; _disposed turns repeat calls into no-ops. The reader thread is handed
        /// usbCoreFuncs, so it is cancelled and joined before that handle is freed.
        /// </summary>
        protected virtual void Dispose (bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    if (readISOStreamThread != null)
                    {
                        if (readISOStreamThread.IsAlive)
                        {
                            this.readISOStream.Cancel = true;
                            this.readISOStreamThread.Join();
                        }
                    }
                }

                if (this.usbCoreFuncs != null)
                {
                    this.usbCoreFuncs.Free();
                    this.usbCoreFuncs.Dispose();
                }

                // The last device list is freed after the handle that may have come from it.
                if (this.deviceList != null)
                    this.deviceList.Free();

                this._disposed = true;
            }
        }

        /// <summary>
        /// Forwards to the stream reader. Before ISOStreamStart has created one, it returns false
        /// with a one-byte placeholder, so buffer is not null on that path.
        /// </summary>
        public bool GetLatest24bppBuffer(out byte[] buffer)
        {
            if (this.readISOStream != null)
            { 
                return this.readISOStream.GetLatest24bppBuffer(out buffer);    
            }

            buffer = new byte[1];
 
            return false;
        }

        /// <summary>
        /// Builds a fresh ReadISOStream whose width and height are one less than the configured
        /// ones, so 640 x 480 becomes 639 x 479, with the same delimiter. It then queries the pipe
        /// and starts the reader thread. readISOStream is replaced before the pipe query, so a
        /// failed query still leaves the new reader in place with no thread. A second call replaces
        /// both fields without stopping the earlier reader.
        /// </summary>
        public bool ISOStreamStart()
        {
            WINUSB_PIPE_INFORMATION pipeInfo;
            usbCoreFuncs.SetCurrentAlternateSetting(this.altInterfaceNum);
            VideoParameters vp = new VideoParameters();
            vp.width = (this.vp.width - 1);
            vp.height = (this.vp.height - 1);
            vp.frameDelimiter = this.vp.frameDelimiter;
            this.readISOStream = new ReadISOStream(vp);
            if (!usbCoreFuncs.QueryPipe(this.altInterfaceNum, this.pipeIndex, out pipeInfo))
            {
                return false;
            }
            
            // Set up the reading thread; it is started below.
            this.readISOStreamThread = new Thread(() => readISOStream.ReadStream(usbCoreFuncs, ref pipeInfo));

            if (readISOStreamThread == null)
            {
                return false;
            }

            // IsBackground lets the process exit while the reader is still running.
            this.readISOStreamThread.IsBackground = true;
            this.readISOStreamThread.Priority = ThreadPriority.Highest;
            this.readISOStreamThread.Start();

            return true;
        }

        /// <summary>
        /// Only raises the cancel flag. Unlike Dispose, it does not wait for the thread to end.
        /// </summary>
        public void ISOStreamStop()
        {
            if (this.readISOStream != null)
            {
                this.readISOStream.Cancel = true;
            }
        }

        // Get total bytes from ISO pipe since we last reset this number.
        public bool GetNumBytesReceived(ref ulong numBytesReceived)
        {
            // There is no null check here, so this call must come after ISOStreamStart has created
            // the reader.
            return readISOStream.GetNumBytesReceived(ref numBytesReceived);
        }

        /// <summary>
        /// Does nothing before a reader exists.
        /// </summary>
        public void ResetNumBytesReceived()
        {
            if (readISOStream != null)
            {
                readISOStream.ResetNumBytesReceived();
            }
        }

        /// <summary>
        /// Reads the current transfer timeout, writes the new one, then reads it back. The -1 and
        /// -2 seeds only mark the buffer before each read. Returns true when all three policy calls
        /// succeed; the read-back value is not compared with the request.
        /// </summary>
        private bool SetPipeTimeout(Int32 pipeTimeoutMilliseconds)
        {
            Int32[] value = new Int32[1] { -1 };
            Int32 value_length = Marshal.SizeOf(typeof(Int32));
            if (!usbCoreFuncs.GetPipePolicy(this.pipeID, WINUSB_POLICY_TYPE.PIPE_TRANSFER_TIMEOUT, ref value_length, value))
            {
                return false;
            }

            value[0] = pipeTimeoutMilliseconds;
            if (!usbCoreFuncs.SetPipePolicy(this.pipeID, WINUSB_POLICY_TYPE.PIPE_TRANSFER_TIMEOUT, Marshal.SizeOf(typeof(Int32)), value))
            {
                return false;
            }

            value[0] = (-2);
            value_length = Marshal.SizeOf(typeof(Int32));
            if (!usbCoreFuncs.GetPipePolicy(this.pipeID, WINUSB_POLICY_TYPE.PIPE_TRANSFER_TIMEOUT, ref value_length, value))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a new device list on each call and keeps it in deviceList. Returns the first
        /// entry whose pid and vid both match; with no match, it returns false and a default
        /// handle.
        /// </summary>
        private bool GetDeviceInfo(out KLST_DEVINFO_HANDLE deviceInfo)
        {
            Int32 count = 0;
            this.deviceList = new LstK(KLST_FLAG.NONE);
            if (deviceList.Count(ref count) && (count > 0))
            {
                while (deviceList.MoveNext(out deviceInfo))
                {
                    if ((pid == deviceInfo.Common.Pid) &&
                        (vid == deviceInfo.Common.Vid))
                        return true;
                }
            }
            deviceInfo = new KLST_DEVINFO_HANDLE();
            return false;
        }

        /// <summary>
        /// Queries pipe pipeIndex on alternate setting altInterfaceNum; on failure the out value is
        /// a default structure.
        /// </summary>
        private bool GetPipeInfo(out WINUSB_PIPE_INFORMATION pipeInfo)
        {
            if (usbCoreFuncs.QueryPipe(this.altInterfaceNum, this.pipeIndex, out pipeInfo))
            {
                return true;
            }

            pipeInfo = new WINUSB_PIPE_INFORMATION();
            return false;
        }

        /// <summary>
        /// Lists every device, not only matching ones, and replaces both deviceList and
        /// deviceDescriptions. The returned list is empty when the count call fails or finds
        /// nothing.
        /// </summary>
        public List<string> GetDeviceDescriptionList()
        {
            KLST_DEVINFO_HANDLE device;
            Int32 count = 0;

            this.deviceList = new LstK(KLST_FLAG.NONE);
            this.deviceDescriptions = new List<string>();
            if (deviceList.Count(ref count) && (count > 0))
            {
                while (deviceList.MoveNext(out device))
                {
                    this.deviceDescriptions.Add(device.DeviceDesc);
                }
            }
            return this.deviceDescriptions;
        }

        /// <summary>
        /// Loads a firmware image into the 8051: hold it in reset, send the image in chunks of up
        /// to 2048 bytes, then release reset. Each step is a VR_ANCHOR_DLD vendor request whose
        /// Value field is the target address. Writing 1 at 0xE600 holds reset, and writing 0 there
        /// releases it.
        /// </summary>
        private void HexFileDownload()
        {
            int i;
            string textLine = string.Empty;
            bool success;
            int lengthTransferred;
            WINUSB_SETUP_PACKET SetupPacket = new WINUSB_SETUP_PACKET();
            ushort requestLength = 0;
            ushort transferLength = 0;
            ushort maxTransferLength = 2048;

            Trace.WriteLine("HexFileDownload()");
            // A path shorter than 4 characters skips the download without touching the device.
            if (strM600HexPathFile.Length < 4)
                return;
            // Starting from all 0xFF, any gaps between HEX records are sent as 0xFF.
            this.m_au8HexDownload = new byte[0x4000];
            this.m_u16EndAddr = 0;
            for (i = 0; i < 0x4000; i++)
                this.m_au8HexDownload[i] = 0xFF;
            {
                // The for loop above only fills the buffer; this braced block runs once,
                // unconditionally.
                Trace.WriteLine("HexFileDownload()..............");
                Trace.WriteLine(strM600HexPathFile);
                SetupPacket.RequestType = REQ_HOST_TO_DEVICE | REQ_VENDOR | REQ_DEVICE;
                SetupPacket.Request = VR_ANCHOR_DLD;
                SetupPacket.Index = 0x0000;
                SetupPacket.Value = 0xE600;
                SetupPacket.Length = 1;

                // Byte 0 doubles as the one-byte payload of the reset request. HexLineParse
                // overwrites it later if the image has data at address 0.
                this.m_au8HexDownload[0] = 1;
                // The image is pinned during each transfer, so the driver reads where it stays.
                GCHandle pinnedImage = GCHandle.Alloc(this.m_au8HexDownload, GCHandleType.Pinned);
                success = this.usbCoreFuncs.ControlTransfer(
                    SetupPacket,
                    Marshal.UnsafeAddrOfPinnedArrayElement(this.m_au8HexDownload, 0),
                    1,
                    out lengthTransferred,
                    IntPtr.Zero);
                pinnedImage.Free();
                // A failed reset request is only traced; the download still goes ahead.
                if (success)
                {
                    Trace.WriteLine("HexFileDownload(): 8051 placed in reset.");
                }
                else
                {
                    Trace.WriteLine("HexFileDownload(): FAILED to place 8051 in reset.");
                }
            }

            // Every line is parsed before anything is sent, so m_u16EndAddr is final when the
            // chunk loop starts.
            StreamReader textFileReader = new StreamReader(this.strM600HexPathFile);
            try
            {
                while ((textLine = textFileReader.ReadLine()) != null)
                    HexLineParse(textLine);
            }
            finally
            {
                textFileReader.Close();
            }

            maxTransferLength = 2048;
            transferLength = maxTransferLength;

            // Example with m_u16EndAddr = 4660: chunks of 2048 bytes go to addresses 0 and 2048.
            // At 4096 the sum 6144 exceeds 4660, so the last chunk is 564 bytes and requestLength
            // ends at 4660.
            while (requestLength < this.m_u16EndAddr)
            {
                SetupPacket.RequestType = REQ_HOST_TO_DEVICE | REQ_VENDOR | REQ_DEVICE;
                SetupPacket.Request = VR_ANCHOR_DLD;
                SetupPacket.Index = 0x0000;
                if ((requestLength + maxTransferLength) > this.m_u16EndAddr)
                {
                    transferLength = (ushort) (this.m_u16EndAddr - requestLength);
                    // maxTransferLength is lowered too, because it, not transferLength, is what
                    // advances requestLength.
                    maxTransferLength = transferLength;
                }
                SetupPacket.Length = transferLength;
                SetupPacket.Value = requestLength;

                // Each chunk pins the whole array and passes the address of the element at
                // requestLength.
                GCHandle pinnedChunk = GCHandle.Alloc(this.m_au8HexDownload, GCHandleType.Pinned);
                success = this.usbCoreFuncs.ControlTransfer(
                    SetupPacket,
                    Marshal.UnsafeAddrOfPinnedArrayElement(this.m_au8HexDownload, requestLength),
                    transferLength,
                    out lengthTransferred,
                    IntPtr.Zero);
                pinnedChunk.Free();
                // An incomplete image must not run, so the 8051 stays in reset.
                if (!success)
                {
                    Trace.WriteLine("HexFileDownload(): FAILED to download the firmware; 8051 left in reset.");
                    return;
                }
                requestLength += maxTransferLength;
            }



            SetupPacket.RequestType = REQ_HOST_TO_DEVICE | REQ_VENDOR | REQ_DEVICE;
            SetupPacket.Request = VR_ANCHOR_DLD;
            SetupPacket.Index = 0x0000;
            SetupPacket.Value = 0xE600;
            SetupPacket.Length = 1;
            // This overwrites image byte 0 only in the buffer; the image has already been sent.
            this.m_au8HexDownload[0] = 0;
            GCHandle pinnedReset = GCHandle.Alloc(this.m_au8HexDownload, GCHandleType.Pinned);
            success = this.usbCoreFuncs.ControlTransfer(
                SetupPacket,
                Marshal.UnsafeAddrOfPinnedArrayElement(this.m_au8HexDownload, 0),
                1,
                out lengthTransferred,
                IntPtr.Zero);
            pinnedReset.Free();

            if (success)
            {
                this.m_hexFileLoaded = true;
                Trace.WriteLine("HexFileDownload(): Released 8051 from reset.");
            }
            else
            {
                Trace.WriteLine("HexFileDownload(): FAILED to release 8051 from reset.");
            }
        }

        /// <summary>
        /// Parses one Intel HEX record, ':LLAAAATT' followed by LL data bytes as hex pairs. For
        /// ':03001000AABBCC', three bytes go to addresses 0x0010 to 0x0012, and m_u16EndAddr rises
        /// to 0x0013 if it was lower. Lines not starting with ':' are skipped. Data addresses must
        /// stay below 0x4000, or the array index throws.
        /// </summary>
        private void HexLineParse(string strLine)
        {
            string strBuf;
            int x;
            int iNumByte;
            int iRecType;
            ushort nextByte = 0;

            if (0 != String.Compare(strLine.Substring(0, 1), ":"))
                return;

            strBuf = strLine.Substring(1, 2);
            iNumByte = Int32.Parse(strBuf, System.Globalization.NumberStyles.HexNumber);

            strBuf = strLine.Substring(3, 4);
            nextByte = UInt16.Parse(strBuf, System.Globalization.NumberStyles.HexNumber);

            strBuf = strLine.Substring(7, 2);
            iRecType = Int32.Parse(strBuf, System.Globalization.NumberStyles.HexNumber);


            if (0 != iRecType)          // not a data record
            {
                if (1 == iRecType)      // end of file
                {
                    return;
                }
                // Any other record, such as an extended address, carries no code bytes.
                strBuf = string.Format("Bad record type  {0}", strLine);
                Trace.WriteLine(strBuf);
                return;
            }

            for (x = 0; x < iNumByte; x++)
            {
                strBuf = strLine.Substring(9 + (x * 2), 2);
                // iRecType is reused here to hold each data byte.
                iRecType = Int32.Parse(strBuf, System.Globalization.NumberStyles.HexNumber);
                this.m_au8HexDownload[nextByte] = (byte)iRecType;
                nextByte += 1;
            }
            if (nextByte > this.m_u16EndAddr) { this.m_u16EndAddr = nextByte; }
        }

        #region Get USB descriptor

        /// <summary>
        /// Handles a newly arrived device. It ignores any other vendor id, reopens usbCoreFuncs and
        /// both helpers on the new device, and reads the product id from the four hex digits after
        /// 'pid_' in the symbolic link. For PID_FX2_DEV it downloads firmware and returns.
        /// Otherwise it reads the device descriptor, then the manufacturer, product and serial
        /// string descriptors.
        /// </summary>
        public void DeviceAdded(KLST_DEVINFO_HANDLE deviceInfo)
        {
            byte request_type = STRING_TYPE3;
            byte index = 1;
            int value = 49;
            int buffer_size = 100;
            byte[] buffer = new byte[buffer_size];
            int transferred = 0;
            String retPID;
            int retInt;
            string retStr = String.Empty;
            bool retBool;
            ushort PID = 0;

            Trace.WriteLine("DeviceAdded()");

            DEVICE_DESCRIPTOR_STRUCT deviceDescripter = new DEVICE_DESCRIPTOR_STRUCT();
            // The three strings are cleared first, so a device of another vendor or a zero string
            // index leaves them empty.
            m_strManufacter = String.Empty;
            m_strProduct = String.Empty;
            m_strSerialNumber = String.Empty;

            // is this OUR device? check vendor, one could check device id too...
            if (VID_CYPRESS != deviceInfo.Common.Vid)
                return;

            // A handle opened before, by the constructor or an earlier arrival, is freed first.
            if (this.usbCoreFuncs != null)
                this.usbCoreFuncs.Free();
            this.usbCoreFuncs = new UsbK(deviceInfo);
            this.m_i2cControl = new I2C_Control(this.usbCoreFuncs);
            this.m_MT9P031_Control = new MT9P031_Control(this.usbCoreFuncs);

            retStr = deviceInfo.SymbolicLink;
            retInt = retStr.IndexOf("pid_");
            retPID = retStr.Substring(retInt + 4, 4);
            // For example, a link containing 'pid_1a2b' parses to 0x1A2B.
            PID = UInt16.Parse(retPID, System.Globalization.NumberStyles.HexNumber);

            if (PID_FX2_DEV == PID)
            {
                m_strUsbName = "FX2 Development board";
                HexFileDownload();
                return;
            }

            request_type = DEVICE_TYPE1;
            index = 0;
            retBool = this.usbCoreFuncs.GetDescriptor(request_type, index, value, buffer, buffer_size, out transferred);
            // ByteArrayTranslate reads the first 18 bytes of the 100-byte buffer. Its string
            // indexes decide which string descriptors are read next, and index 0 means the device
            // has no such string.
            deviceDescripter.ByteArrayTranslate(buffer);



            index = deviceDescripter.u8ManufacturerIX;
            request_type = STRING_TYPE3;
            if (0 != index)
            {
                retBool = this.usbCoreFuncs.GetDescriptor(request_type, index, value, buffer, buffer_size, out transferred);
                if (retBool)
                {
                    // A string descriptor starts with a length byte and a type byte, followed by
                    // UTF-16LE text, so decoding skips 2 bytes. For example, 12 bytes transferred
                    // leave 10 bytes, or 5 characters.
                    m_strManufacter = Encoding.Unicode.GetString(buffer, 2, transferred - 2);
                }
            }

            index = deviceDescripter.u8ProductIX;
            if (0 != index)
            {
                // The same buffer is reused, and each read overwrites it from the start.
                buffer_size = 100;
                transferred = 0;
                retBool = this.usbCoreFuncs.GetDescriptor(request_type, index, value, buffer, buffer_size, out transferred);
                if (retBool)
                {
                    m_strProduct = Encoding.Unicode.GetString(buffer, 2, transferred - 2);
                }
            }

            index = deviceDescripter.u8SerialNumberIX;
            if (0 != index)
            {
                buffer_size = 100;
                transferred = 0;
                retBool = this.usbCoreFuncs.GetDescriptor(request_type, index, value, buffer, buffer_size, out transferred);
                if (retBool)
                {
                    m_strSerialNumber = Encoding.Unicode.GetString(buffer, 2, transferred - 2);
                }
            }
        }

        #endregion

        /// <summary>
        /// Sends three single-byte I2C writes to the LED address: a fixed 0xFF, then ledId, then
        /// brightness, pausing 5 ms after each. Write results are not checked, so the method
        /// returns true in every case.
        /// </summary>
        public bool LedControllerWrite(byte ledId, byte brightness)
        {
            int newValue;   // used for upper byte in write control

            // Register addr for MAX7314 = 0x2A, LED brightness control in 16 steps
            // MAX7314 has 7 output ports for each LED, up to 448mA

            newValue = 0xFF;
            this.m_i2cControl.WriteOneByte(I2C_Control.LED_I2C_ADDRESS, newValue);
            Thread.Sleep(5);

            newValue = ledId;
            this.m_i2cControl.WriteOneByte(I2C_Control.LED_I2C_ADDRESS, newValue);
            Thread.Sleep(5);

            newValue = brightness;
            this.m_i2cControl.WriteOneByte(I2C_Control.LED_I2C_ADDRESS, newValue);
            Thread.Sleep(5);

            return true;
        }

        /// <summary>
        /// speed indexes the text table directly; GetPixelClockDescriptionCount gives the valid
        /// range, 0 to Length - 1.
        /// </summary>
        public static string GetPixelClockDescription(int speed)
        {
            return MT9P031_Const.AptinaPixelClockTextValues[speed];
        }

        public static int GetPixelClockDescriptionCount()
        {
            return MT9P031_Const.AptinaPixelClockTextValues.Length;
        }

        /// <summary>
        /// Each speed uses two words of the pixel clock settings table, at speed * 2 and speed * 2
        /// + 1. The first word's high byte is the M factor and its low byte the N divider; the
        /// second word is the P1 divider. A first word of 0x1203 would give M = 0x12 and N = 0x03.
        /// </summary>
        public bool SetImageSensorPixelClockFrequency(int speed)
        {
            Trace.WriteLine(string.Format("Changing the image sensor PLL to {0} ...",
                MT9P031_Const.AptinaPixelClockTextValues[speed]));
            

            UInt16 bytes1_2 = MT9P031_Const.AptinaPixelClockSettings[speed * 2];
            UInt16 bytes3_4 = MT9P031_Const.AptinaPixelClockSettings[(speed * 2) + 1];

            Trace.WriteLine(string.Format("Selected PLL values: 0x{0:X04} and 0x{1:X04}.",
                bytes1_2, bytes3_4));

            UInt16 m_factor = (UInt16) (bytes1_2 >> 8);
            UInt16 n_divider = (UInt16) (bytes1_2 & 0x00FF);
            UInt16 p1_divider = bytes3_4;

            MT9P031_Types.PLL_Parameters pll = new MT9P031_Types.PLL_Parameters(m_factor, n_divider, p1_divider);
            bool isSuccess = this.m_MT9P031_Control.SetPLLParameters(pll);
            Trace.WriteLine(string.Format("Wrote WORD to image sensor.  m_factor = 0x{0:X04}, n_divider = 0x{1:X04}, p1_divider = 0x{2:X04}, result = {3}.",
                m_factor, n_divider, p1_divider, isSuccess));
            return isSuccess;
        }

        public bool ImageSensorRegisterWrite(UInt16 registerId, UInt16 value)
        {
            // registerId is cast to byte, so only its low 8 bits reach the sensor: 0x0135 writes
            // register 0x35.
            bool isSuccess = this.m_MT9P031_Control.WriteWord16((byte)registerId, value);
            Trace.WriteLine(string.Format("Wrote WORD to image sensor.  Register = 0x{0:X02}, value = 0x{1:X02}, result = {2}.",
                registerId, value, isSuccess));
            return isSuccess;
        }

        public bool ImageSensorRegisterRead(UInt16 registerId, ref UInt16 value)
        {
            // The same byte cast as the write applies here; value is filled in by the read.
            bool isSuccess = this.m_MT9P031_Control.ReadWord16((byte)registerId, ref value);
            Trace.WriteLine(string.Format("Read WORD from image sensor.  Register = 0x{0:X02}, value = 0x{1:X02}, result = {2}.",
                registerId, value, isSuccess));
            return isSuccess;
        }

        /// <summary>
        /// Maps a gain setting to the global gain register word in three ranges. Up to 63, the
        /// value is written as is, so 7 gives 0x0007. From 64 to 95 it becomes (value - 32) | 0x40,
        /// so 80 gives 0x0070. From 96 up, the low byte is 0x7F and value - 95, capped at 127, goes
        /// into the high byte: 100 gives 0x057F and 222 gives 0x7F7F.
        /// </summary>
        public bool SetGlobalGain(UInt16 value)
        {
            UInt16 DigitalGainCoded = 0;
            bool success = false;

            if (value >= MAX_DIGITAL_GAIN - HALF_ANALOG_GAIN + 1)
            {
                // ***** This is the high-gain end of the gain curve: digital gain on top of maximum analog gain.
                UInt16 digitalGainPre = value;
                // Subtracting 95 makes 96 the first digital step, with digital gain 1.
                digitalGainPre -= (MAX_DIGITAL_GAIN - HALF_ANALOG_GAIN);

                // Constrain the digital gain value to the appropriate range.
                UInt16 digitalGain = Math.Min(digitalGainPre, MAX_DIGITAL_GAIN);
                DigitalGainCoded = (ushort) (digitalGain << 8);

                DigitalGainCoded |= 0x40;   // 0x40 = 64

                ushort analogGain = MAX_ANALOG_GAIN;
                DigitalGainCoded |= analogGain;
                
                Trace.WriteLine(string.Format(
                    "LEVEL 3: value = {0}, digitalGain = {1}", value, digitalGain));
            }
            else if (MAX_ANALOG_GAIN < value)
            {
                // Normal gain: deduct 32 from the gain setting and add the 0x40 analog gain bit.
                ushort analogGain = value;
                analogGain -= HALF_ANALOG_GAIN;
                DigitalGainCoded |= analogGain;
                DigitalGainCoded |= 0x40;   // 0x40 = 64
                Trace.WriteLine(string.Format(
                    "LEVEL 2: value = {0}, analogGain = {1}", value, analogGain));
            }
            else
            {
                // The digital gain code is equal to the analog gain, because it's not higher than MAX_ANALOG_GAIN.
                ushort analogGain = value;
                analogGain &= MAX_ANALOG_GAIN; // = 0x3F = 63
                DigitalGainCoded = analogGain;
                Trace.WriteLine(string.Format(
                    "LEVEL 1: value = {0}, analogGain = {1}", value, analogGain));
            }

            success = ImageSensorRegisterWrite(IMAGE_SENSOR_GLOBAL_GAIN, DigitalGainCoded);

            return success;
        }

        /// <summary>
        /// Writes four fixed byte sequences to registers 0x01, 0x10, 0x11 and 0x10 again, pausing
        /// 10 ms after each, and stops silently at the first failed write. Only the final black
        /// level calibration write reports its result, and only in the trace.
        /// </summary>
        public void InitImageSensor()
        {
            byte[] Set_path1 = { 0x02, 0x00, 0x03, 0x1E, 0x03, 0xFF, 0x03, 0xFF };
            byte[] Get_status_path1 = { 0x00, 0x51 };
            byte[] Get_status_path2 = { 0x00, 0x53 };
            byte[] set_context_A = { 0x1B, 0x01, 0x00, 0x0D };

            if (!this.m_MT9P031_Control.Write(0x01, ref Set_path1))
                return;
            Thread.Sleep(10);

            if (!this.m_MT9P031_Control.Write(0x10, ref Get_status_path1))
                return;
            Thread.Sleep(10);           
            
            if (!this.m_MT9P031_Control.Write(0x11, ref set_context_A))
                return;
            Thread.Sleep(10);


            if (!this.m_MT9P031_Control.Write(0x10, ref Get_status_path2))
                return;
            Thread.Sleep(10);

            byte blackLevelCalibrationRegister = 0x62;
            byte[] reset1 = { 0x60, 0x00 };

            if (!this.m_MT9P031_Control.Write(blackLevelCalibrationRegister, ref reset1))
                Trace.WriteLine("Failed to write { 0x60, 0x00 } to Black_Level_Calibration register of the image sensor.");
            else
                Trace.WriteLine("Wrote { 0x60, 0x00 } to Black_Level_Calibration register of the image sensor."); 
        }

        /// <summary>
        /// Writes the window size, then reads it back; success needs the read-back element to
        /// compare equal to the written one with ==.
        /// </summary>
        public bool SetWindowSize(int width, int height)
        {
            bool isSuccess = false;

            string fullDescription = string.Format("{0} x {1} = {2}", width, height, width * height);
            MT9P031_Const.WindowSizeElement data = new MT9P031_Const.WindowSizeElement(width, height, fullDescription);
            if (this.m_MT9P031_Control.SetWindowSize(data))
            {
                MT9P031_Const.WindowSizeElement data2 = this.m_MT9P031_Control.GetWindowSize();
                if (data2 == data)
                {
                    isSuccess = true;
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// The square form of the overload above: 1024 sets 1024 x 1024 with the description '1024
        /// x 1024 = 1048576'.
        /// </summary>
        public bool SetWindowSize(int pixelCountSide)
        {
            bool isSuccess = false;

            int width = pixelCountSide;
            int height = pixelCountSide;

            string fullDescription = string.Format("{0} x {1} = {2}", width, height, width * height);
            MT9P031_Const.WindowSizeElement data = new MT9P031_Const.WindowSizeElement(width, height, fullDescription);
            if (this.m_MT9P031_Control.SetWindowSize(data))
            {
                MT9P031_Const.WindowSizeElement data2 = this.m_MT9P031_Control.GetWindowSize();
                if (data2 == data)
                {
                    isSuccess = true;
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// These four methods each wrap the shared usbCoreFuncs in a new KUsbClass for one request,
        /// so they need the device opened by the constructor or DeviceAdded.
        /// </summary>
        public bool StartStreaming()
        {
            KUsbClass CUsbClass = new KUsbClass(this.usbCoreFuncs);
            return CUsbClass.StartStreaming();
        }

        public bool StopStreaming()
        {
            KUsbClass CUsbClass = new KUsbClass(this.usbCoreFuncs);
            return CUsbClass.StopStreaming();
        }

        public bool GetFx2FirmwareVersion(out short firmwareVersionWord)
        {
            KUsbClass CUsbClass = new KUsbClass(this.usbCoreFuncs);
            return CUsbClass.GetFx2FirmwareVersion(out firmwareVersionWord);
        }

         public bool InitializeGPIF()
        {
            KUsbClass CUsbClass = new KUsbClass(this.usbCoreFuncs);
            return CUsbClass.InitGPIF_FIFOs();
        }
    }

    /// <summary>
    /// Holds the stream geometry and frame delimiter; ISOStreamStart copies it with width and
    /// height reduced by one before handing it to ReadISOStream.
    /// </summary>
    public class VideoParameters
    {
        public byte[] frameDelimiter { get; set; }
        public int width { get; set; }
        public int height { get; set; }

        public VideoParameters()
        { }
    }

    /// <summary>
    /// Adds window style bit 0x04 to the parameters the base ProgressBar builds, so the native
    /// control is created with that style.
    /// </summary>
    class VerticalProgressBar : ProgressBar 
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x04;
                return cp;
            }
        }
    }


}
