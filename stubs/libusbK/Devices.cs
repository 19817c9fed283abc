// Stand-in for what stands behind the libusbK wrapper: the driver and the plugged devices. The
// plugged devices are read from the text file named by LIBUSBK_DEVICE_LIST, one "VID PID" in hex a
// line; with the variable unset, one camera 04B4:1004 is plugged. The camera is an FX2 with an
// MT9P031 sensor on I2C 0x5D, a MAX7314 LED driver on I2C 0x2A and an isochronous video stream on
// pipe 0x82; any other device is a blank FX2 board that takes firmware through request 0xA0.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace libusbK
{
    internal static class StubDevices
    {
        public const string ListVariable = "LIBUSBK_DEVICE_LIST";
        public const int ERROR_INVALID_PARAMETER = 87;
        public const int ERROR_IO_PENDING = 997;
        public const int ERROR_DEVICE_NOT_CONNECTED = 1167;

        private static readonly object s_lock = new object();
        private static List<StubDevice> s_plugged = new List<StubDevice>();

        /// <summary>The plugged devices; a device keeps its object while it stays in the list.</summary>
        public static List<StubDevice> Plugged()
        {
            lock (s_lock)
            {
                List<StubDevice> now = new List<StubDevice>();
                Dictionary<string, int> seen = new Dictionary<string, int>();
                foreach (string line in ReadList())
                {
                    string[] ids = line.Split(new char[] { ' ', '\t', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ids.Length < 2)
                        continue;
                    int vid = Convert.ToInt32(ids[0], 16);
                    int pid = Convert.ToInt32(ids[1], 16);
                    string name = string.Format("{0:x4}:{1:x4}", vid, pid);
                    int count;
                    seen.TryGetValue(name, out count);
                    seen[name] = count + 1;
                    string key = name + "#" + count;
                    StubDevice device = s_plugged.Find(d => d.Key == key);
                    if (device == null)
                        device = pid == 0x1004 ? (StubDevice)new StubCamera(key, vid, pid) : new StubFx2Board(key, vid, pid);
                    now.Add(device);
                }
                s_plugged = now;
                return new List<StubDevice>(now);
            }
        }

        private static string[] ReadList()
        {
            string path = Environment.GetEnvironmentVariable(ListVariable);
            if (path == null)
                return new string[] { "04B4 1004" };
            try
            {
                return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            }
            catch (IOException)
            {
                lock (s_lock)
                {
                    return s_plugged.ConvertAll(d => d.Key.Split('#')[0]).ToArray();
                }
            }
        }

        public static StubDevice FromHandle(IntPtr handle)
        {
            return handle == IntPtr.Zero ? null : (StubDevice)GCHandle.FromIntPtr(handle).Target;
        }

        public static T Find<T>(int pid) where T : StubDevice
        {
            return (T)Plugged().Find(d => d.Pid == pid && d is T);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr __errno_location();

        /// <summary>Sets what Marshal.GetLastWin32Error returns next, as a driver call would.</summary>
        public static void SetLastError(int error)
        {
            Marshal.WriteInt32(__errno_location(), error);
            __errno_location();
        }
    }

    internal abstract class StubDevice
    {
        public readonly string Key;
        public readonly int Vid;
        public readonly int Pid;
        public readonly IntPtr Handle;
        public int OpenHandles;
        protected readonly string[] Strings;

        protected StubDevice(string key, int vid, int pid, string manufacturer, string product, string serial)
        {
            Key = key;
            Vid = vid;
            Pid = pid;
            Strings = new string[] { null, manufacturer, product, serial };
            Handle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        }

        public string Description { get { return Strings[2]; } }

        public string SymbolicLink
        {
            get { return string.Format(@"\\?\usb#vid_{0:x4}&pid_{1:x4}#{2}#{{a5dcbf10-6530-11d2-901f-00c04fb951ed}}", Vid, Pid, Strings[3]); }
        }

        public byte[] GetDescriptor(byte type, byte index)
        {
            if (type == 1)
            {
                return new byte[] { 18, 1, 0x00, 0x02, 0xFF, 0xFF, 0xFF, 64,
                    (byte)Vid, (byte)(Vid >> 8), (byte)Pid, (byte)(Pid >> 8), 0x00, 0x01, 1, 2, 3, 1 };
            }
            if (type == 3 && index == 0)
                return new byte[] { 4, 3, 0x09, 0x04 };
            if (type == 3 && index < Strings.Length)
            {
                byte[] text = Encoding.Unicode.GetBytes(Strings[index]);
                byte[] descriptor = new byte[text.Length + 2];
                descriptor[0] = (byte)descriptor.Length;
                descriptor[1] = 3;
                text.CopyTo(descriptor, 2);
                return descriptor;
            }
            return null;
        }

        public virtual bool SetAlternateSetting(byte alternateSetting) { return alternateSetting == 0; }

        public virtual bool QueryPipe(byte alternateSetting, byte pipeIndex, out WINUSB_PIPE_INFORMATION pipe)
        {
            pipe = new WINUSB_PIPE_INFORMATION();
            return false;
        }

        public virtual int IsoRead(byte pipeId, byte[] buffer, int length, IsoK iso, StubTransfer transfer)
        {
            return StubDevices.ERROR_INVALID_PARAMETER;
        }

        /// <summary>Carries one control request; data is sent, or filled for a device-to-host one.</summary>
        public abstract bool Control(WINUSB_SETUP_PACKET setup, byte[] data, out int transferred);
    }

    /// <summary>A blank FX2 board: request 0xA0 writes its RAM, and CPUCS (0xE600) holds the 8051 in reset.</summary>
    internal class StubFx2Board : StubDevice
    {
        public const int CPUCS = 0xE600;
        public readonly byte[] Memory = new byte[0x10000];
        public byte Cpucs;
        public int BytesWrittenInReset;
        public int BytesWrittenRunning;

        public StubFx2Board(string key, int vid, int pid)
            : base(key, vid, pid, "Generic", vid == 0x04B4 && pid == 0x8613 ? "FX2 Development Board" : "USB Device", "00000000") { }

        public override bool Control(WINUSB_SETUP_PACKET setup, byte[] data, out int transferred)
        {
            transferred = 0;
            // Only host-to-device 0xA0 requests are accepted. A real FX2 also answers 0xA0 reads
            // with the contents of its RAM, which this stub refuses.
            if (setup.Request != 0xA0 || (setup.RequestType & 0x80) != 0 || setup.Value + data.Length > Memory.Length)
                return false;
            lock (this)
            {
                if (setup.Value == CPUCS)
                {
                    Cpucs = data[0];
                    Trace.WriteLine(string.Format("FX2 board stand-in: CPUCS = {0} ({1}).", Cpucs, (Cpucs & 1) != 0 ? "8051 in reset" : "8051 running"));
                }
                else
                {
                    Array.Copy(data, 0, Memory, setup.Value, data.Length);
                    if ((Cpucs & 1) != 0)
                        BytesWrittenInReset += data.Length;
                    else
                        BytesWrittenRunning += data.Length;
                    Trace.WriteLine(string.Format("FX2 board stand-in: {0} bytes written at 0x{1:X4}.", data.Length, setup.Value));
                }
            }
            transferred = data.Length;
            return true;
        }
    }

    /// <summary>The camera: the FX2 firmware's vendor requests, the sensor, the LED driver and the stream.</summary>
    internal class StubCamera : StubDevice
    {
        public const int SENSOR_ADDRESS = 0x5D;
        public const int LED_ADDRESS = 0x2A;
        public const ushort FIRMWARE_VERSION = 0x0102;
        public const int MAX_PACKET_SIZE = 3072;
        private static readonly byte[] Delimiter = { 0x01, 0xFE, 0x00, 0xFF };

        public readonly ushort[] Registers = new ushort[256];
        public readonly byte[] Leds = new byte[256];
        public bool GpifReady;
        public bool Streaming;
        private byte m_alternateSetting;
        private byte m_registerPointer;
        private int m_ledState;
        private byte m_ledId;
        private int m_version;

        // the stream: a delimiter and a frame, again and again, at the pixel clock
        private readonly object m_streamLock = new object();
        private byte[] m_cycle = new byte[0];
        private int m_cyclePosition;
        private int m_cycleVersion = -1;
        private long m_nextDue;

        public StubCamera(string key, int vid, int pid) : base(key, vid, pid, "Generic", "USB Camera", "00000001")
        {
            Registers[0x00] = 0x1801;   // chip version
            Registers[0x03] = 1943;     // row size
            Registers[0x04] = 2591;     // column size
            Registers[0x09] = 1943;     // shutter width lower
            Registers[0x11] = 0x1801;   // PLL M = 24, N = 1
            Registers[0x12] = 0x000B;   // PLL P1 = 11: 24 MHz
            Registers[0x35] = 0x0008;   // global gain
        }

        /// <summary>24 MHz x M / (N + 1) / (P1 + 1), M and N from register 0x11, P1 from 0x12.</summary>
        public double PixelClockHz
        {
            get
            {
                lock (this)
                {
                    return 24e6 * (Registers[0x11] >> 8) / ((Registers[0x11] & 0x3F) + 1) / ((Registers[0x12] & 0x1F) + 1);
                }
            }
        }

        public override bool SetAlternateSetting(byte alternateSetting)
        {
            m_alternateSetting = alternateSetting;
            return alternateSetting <= 3;
        }

        public override bool QueryPipe(byte alternateSetting, byte pipeIndex, out WINUSB_PIPE_INFORMATION pipe)
        {
            pipe = new WINUSB_PIPE_INFORMATION();
            if (alternateSetting != 3 || pipeIndex != 0)
                return false;
            pipe.PipeType = EndpointType.ISOCHRONOUS;
            pipe.PipeId = 0x82;
            pipe.MaximumPacketSize = MAX_PACKET_SIZE;
            pipe.Interval = 1;
            return true;
        }

        public override bool Control(WINUSB_SETUP_PACKET setup, byte[] data, out int transferred)
        {
            transferred = 0;
            lock (this)
            {
                switch (setup.Request)
                {
                    case 0xB3:  // I2C write
                        if (setup.Index == SENSOR_ADDRESS && data.Length > 0)
                        {
                            m_registerPointer = data[0];
                            for (int i = 1; i + 1 < data.Length; i += 2)
                                Registers[(byte)(data[0] + i / 2)] = (ushort)((data[i] << 8) | data[i + 1]);
                        }
                        else if (setup.Index == LED_ADDRESS)
                        {
                            foreach (byte b in data)
                                LedDriverByte(b);
                        }
                        else
                        {
                            return false;
                        }
                        m_version++;
                        transferred = data.Length;
                        return true;

                    case 0xB2:  // I2C read
                    case 0xB4:  // sensor read from register Value
                        if (setup.Index == SENSOR_ADDRESS)
                        {
                            byte register = setup.Request == 0xB4 ? (byte)setup.Value : m_registerPointer;
                            for (int i = 0; i < data.Length; i++)
                                data[i] = (byte)(i % 2 == 0 ? Registers[(byte)(register + i / 2)] >> 8 : Registers[(byte)(register + i / 2)]);
                        }
                        else if (setup.Index == LED_ADDRESS && setup.Request == 0xB2)
                        {
                            for (int i = 0; i < data.Length; i++)
                                data[i] = Leds[m_ledId];
                        }
                        else
                        {
                            return false;
                        }
                        transferred = data.Length;
                        return true;

                    case 0xB9:  // GPIF and FIFO init
                        GpifReady = true;
                        return true;

                    case 0xBC:  // start streaming
                        Streaming = true;
                        return true;

                    case 0xBD:  // stop streaming
                        Streaming = false;
                        return true;

                    case 0xBE:  // firmware version, low byte first
                        if (data.Length < 2)
                            return false;
                        data[0] = FIRMWARE_VERSION & 0xFF;
                        data[1] = (byte)(FIRMWARE_VERSION >> 8);
                        transferred = 2;
                        return true;
                }
            }
            return false;
        }

        /// <summary>The LED driver takes one byte a write: 0xFF, the LED id, then the brightness.</summary>
        private void LedDriverByte(byte b)
        {
            if (m_ledState == 0)
            {
                m_ledState = b == 0xFF ? 1 : 0;
            }
            else if (m_ledState == 1)
            {
                m_ledId = b;
                m_ledState = 2;
            }
            else
            {
                Leds[m_ledId] = b;
                m_ledState = 0;
                Trace.WriteLine(string.Format("MAX7314 stand-in: LED 0x{0:X2} = {1}", m_ledId, b));
            }
        }

        /// <summary>
        /// Queues a read; it is due when its bytes have arrived at the pixel clock, or after its
        /// packets' microframes when no data flows. The data is filled in when it is waited for.
        /// </summary>
        public override int IsoRead(byte pipeId, byte[] buffer, int length, IsoK iso, StubTransfer transfer)
        {
            if (pipeId != 0x82 || m_alternateSetting != 3)
                return StubDevices.ERROR_INVALID_PARAMETER;
            int capacity = Math.Min(length, iso.NumberOfPackets * MAX_PACKET_SIZE);
            double seconds;
            lock (this)
            {
                seconds = GpifReady && Streaming ? capacity / PixelClockHz : iso.NumberOfPackets * 125e-6;
            }
            lock (m_streamLock)
            {
                long due = Math.Max(Stopwatch.GetTimestamp(), m_nextDue) + (long)(seconds * Stopwatch.Frequency);
                m_nextDue = due;
                transfer.Start(due, () => Fill(buffer, iso, capacity));
            }
            return StubDevices.ERROR_IO_PENDING;
        }

        private int Fill(byte[] buffer, IsoK iso, int capacity)
        {
            KISO_PACKET[] packets = iso.Packets;
            bool flowing;
            lock (this)
            {
                flowing = GpifReady && Streaming;
            }
            int filled = 0;
            lock (m_streamLock)
            {
                for (int i = 0; i < packets.Length; i++)
                {
                    int packetLength = flowing ? Math.Min(MAX_PACKET_SIZE, capacity - filled) : 0;
                    packets[i].Length = packetLength;
                    for (int done = 0; done < packetLength; )
                    {
                        if (m_cyclePosition == 0)
                            NextFrame();
                        int count = Math.Min(packetLength - done, m_cycle.Length - m_cyclePosition);
                        Buffer.BlockCopy(m_cycle, m_cyclePosition, buffer, packets[i].Offset + done, count);
                        done += count;
                        m_cyclePosition = (m_cyclePosition + count) % m_cycle.Length;
                    }
                    filled += packetLength;
                }
            }
            return filled;
        }

        /// <summary>
        /// Builds the next delimiter and frame from the registers: column size (0x04) x row size
        /// (0x03) one-byte pixels, brighter with exposure (0x09), gain (0x35) and the LEDs. No
        /// pixel is 0x01, so pixels never form the delimiter.
        /// </summary>
        private void NextFrame()
        {
            int width, height, version;
            double scale, light;
            lock (this)
            {
                version = m_version;
                width = Math.Max((int)Registers[0x04], 1);
                height = Math.Max((int)Registers[0x03], 1);
                ushort gainCode = Registers[0x35];
                double gain = (gainCode & 0x3F) * ((gainCode & 0x40) != 0 ? 2 : 1) * (1 + (gainCode >> 8) / 8.0) / 8.0;
                scale = Registers[0x09] / 1943.0 * gain / 6.25;
                light = (Leds[0x41] + Leds[0x42] + Leds[0x43] + Leds[0x44]) / 8.0;
            }
            if (version == m_cycleVersion && m_cycle.Length == Delimiter.Length + width * height)
                return;
            m_cycle = new byte[Delimiter.Length + width * height];
            Delimiter.CopyTo(m_cycle, 0);
            int radius2 = Math.Min(width, height) * Math.Min(width, height) / 16;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int dx = x - width / 2, dy = y - height / 2;
                    double scene = 40 + 120.0 * (x + y) / (width + height) + (dx * dx + dy * dy < radius2 ? 60 : 0);
                    m_cycle[Delimiter.Length + y * width + x] = (byte)Math.Max(2, Math.Min(250, scene * scale + light));
                }
            }
            m_cycleVersion = version;
        }
    }

    /// <summary>One queued read of an overlapped handle.</summary>
    internal class StubTransfer
    {
        private long m_due;
        private Func<int> m_complete;
        private bool m_started;
        private int m_transferred;

        public void Start(long due, Func<int> complete)
        {
            lock (this)
            {
                m_due = due;
                m_complete = complete;
                m_started = true;
                m_transferred = 0;
            }
        }

        public void Reset()
        {
            lock (this)
            {
                m_started = false;
                m_complete = null;
            }
        }

        public bool Wait(int timeoutMS, out int transferred)
        {
            transferred = 0;
            long due;
            lock (this)
            {
                if (!m_started)
                    return false;
                due = m_due;
            }
            long waitMS = (due - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
            if (timeoutMS >= 0 && waitMS > timeoutMS)
            {
                Thread.Sleep(Math.Max(timeoutMS, 0));
                return false;
            }
            if (waitMS > 0)
                Thread.Sleep((int)waitMS);
            lock (this)
            {
                if (m_complete != null)
                {
                    m_transferred = m_complete();
                    m_complete = null;
                }
                transferred = m_transferred;
            }
            return true;
        }
    }
}
