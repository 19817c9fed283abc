// Stand-in for the members of the libusbK .NET wrapper that SyroVik, its readers and mainForm
// call, compiled into SyroVik.dll beside the wrapper part in SyroVik/src/libusbK. There is
// no libusbK driver here: the calls go to the stand-in devices in Devices.cs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace libusbK
{
    public delegate bool KLIB_HANDLE_CLEANUP_CB(IntPtr Handle, KLIB_HANDLE_TYPE HandleType, IntPtr UserContext);
    public delegate int KSTM_ERROR_CB(IntPtr StreamInfo, IntPtr XferContext, int XferContextIndex, int ErrorCode);
    public delegate int KSTM_SUBMIT_CB(IntPtr StreamInfo, IntPtr XferContext, int XferContextIndex, IntPtr Overlapped);
    public delegate int KSTM_COMPLETE_CB(IntPtr StreamInfo, IntPtr XferContext, int XferContextIndex, int ErrorCode);
    public delegate KSTM_COMPLETE_RESULT KSTM_BEFORE_COMPLETE_CB(IntPtr StreamInfo, IntPtr XferContext, int XferContextIndex, ref int ErrorCode);
    public delegate int KSTM_STARTED_CB(IntPtr StreamInfo, IntPtr XferContext, int XferContextIndex);
    public delegate int KSTM_STOPPED_CB(IntPtr StreamInfo, IntPtr XferContext, int XferContextIndex);

    public enum WINUSB_POLICY_TYPE
    {
        PIPE_TRANSFER_TIMEOUT = 3,
    }

    public struct WINUSB_SETUP_PACKET
    {
        public byte RequestType;
        public byte Request;
        public ushort Value;
        public ushort Index;
        public ushort Length;
    }

    public struct WINUSB_PIPE_INFORMATION
    {
        public EndpointType PipeType;
        public byte PipeId;
        public ushort MaximumPacketSize;
        public byte Interval;
    }

    public struct KISO_PACKET
    {
        public int Offset;
        public int Length;
    }

    public struct KLST_DEV_COMMON_INFO
    {
        public int Vid;
        public int Pid;
    }

    /// <summary>A plugged device; the handle survives a trip through a window message.</summary>
    public struct KLST_DEVINFO_HANDLE
    {
        private readonly IntPtr mHandle;

        public KLST_DEVINFO_HANDLE(IntPtr Handle)
        {
            mHandle = Handle;
        }

        public IntPtr Pointer { get { return mHandle; } }

        internal StubDevice Device { get { return StubDevices.FromHandle(mHandle); } }

        public KLST_DEV_COMMON_INFO Common
        {
            get
            {
                KLST_DEV_COMMON_INFO common = new KLST_DEV_COMMON_INFO();
                common.Vid = Device.Vid;
                common.Pid = Device.Pid;
                return common;
            }
        }

        public string DeviceDesc { get { return Device.Description; } }

        public string SymbolicLink { get { return Device.SymbolicLink; } }
    }

    public struct KHOT_HANDLE
    {
        private readonly IntPtr mHandle;

        public KHOT_HANDLE(IntPtr Handle)
        {
            mHandle = Handle;
        }

        public IntPtr Pointer { get { return mHandle; } }
    }

    public struct KHOT_PATTERN_MATCH
    {
        public string DeviceInterfaceGUID;
    }

    public struct KHOT_PARAMS
    {
        public IntPtr UserHwnd;
        public int UserMessage;
        public KHOT_FLAG Flags;
        public KHOT_PATTERN_MATCH PatternMatch;
    }

    public struct KOVL_HANDLE
    {
        internal StubTransfer Transfer;
    }

    /// <summary>Lists the plugged devices as they are when the list is made.</summary>
    public class LstK
    {
        private readonly List<StubDevice> mDevices;
        private int mPosition = -1;

        /// <summary>
        /// Flags is ignored in this stub, which lists just the devices plugged at that moment; in
        /// libusbK the flags choose what the list takes in, such as devices that are no longer
        /// connected.
        /// </summary>
        public LstK(KLST_FLAG Flags)
        {
            mDevices = StubDevices.Plugged();
        }

        public bool Count(ref int Count)
        {
            Count = mDevices.Count;
            return true;
        }

        public bool MoveNext(out KLST_DEVINFO_HANDLE DeviceInfo)
        {
            if (++mPosition < mDevices.Count)
            {
                DeviceInfo = new KLST_DEVINFO_HANDLE(mDevices[mPosition].Handle);
                return true;
            }
            DeviceInfo = new KLST_DEVINFO_HANDLE();
            return false;
        }

        public bool Free()
        {
            mDevices.Clear();
            return true;
        }
    }

    /// <summary>
    /// Watches the plugged devices. With POST_USER_MESSAGE a removal is posted to UserHwnd as
    /// UserMessage and an arrival as UserMessage + 1, WParam this handle and LParam the device.
    /// </summary>
    public class HotK : IDisposable
    {
        private const int POLL_MS = 200;

        private readonly KHOT_PARAMS mParams;
        private readonly GCHandle mSelf;
        private List<StubDevice> mKnown;
        private readonly Thread mThread;
        private volatile bool mStop;

        public HotK(ref KHOT_PARAMS InitParams)
        {
            mParams = InitParams;
            mSelf = GCHandle.Alloc(this);
            mKnown = StubDevices.Plugged();
            if ((mParams.Flags & KHOT_FLAG.PLUG_ALL_ON_INIT) != 0)
            {
                foreach (StubDevice device in mKnown)
                    Post(mParams.UserMessage + 1, device);
            }
            mThread = new Thread(Watch);
            mThread.IsBackground = true;
            mThread.Start();
        }

        internal bool IsRunning { get { return mThread.IsAlive; } }

        private void Watch()
        {
            while (!mStop)
            {
                Thread.Sleep(POLL_MS);
                List<StubDevice> now = StubDevices.Plugged();
                foreach (StubDevice device in mKnown)
                {
                    if (!now.Contains(device))
                        Post(mParams.UserMessage, device);
                }
                foreach (StubDevice device in now)
                {
                    if (!mKnown.Contains(device))
                        Post(mParams.UserMessage + 1, device);
                }
                mKnown = now;
            }
        }

        private void Post(int msg, StubDevice device)
        {
            if (mStop || (mParams.Flags & KHOT_FLAG.POST_USER_MESSAGE) == 0)
                return;
            Control target = Control.FromHandle(mParams.UserHwnd);
            if (target == null || target.IsDisposed)
                return;
            Message m = Message.Create(mParams.UserHwnd, msg, GCHandle.ToIntPtr(mSelf), device.Handle);
            try
            {
                // This stub hands the message to the window's WinForms control through
                // BeginInvoke, and drops it where the handle has no such control; libusbK posts it
                // to the window's message queue instead.
                target.BeginInvoke((MethodInvoker)delegate { target.WindowTarget.OnMessage(ref m); });
            }
            catch (InvalidOperationException)
            {
                // The window is gone.
            }
        }

        public void Dispose()
        {
            mStop = true;
            if (Thread.CurrentThread != mThread)
                mThread.Join();
            if (mSelf.IsAllocated)
                mSelf.Free();
        }
    }

    /// <summary>An open device.</summary>
    public class UsbK : IDisposable
    {
        private readonly StubDevice mDevice;
        private GCHandle mSelf;
        private readonly Dictionary<byte, int> mPipeTimeouts = new Dictionary<byte, int>();

        /// <summary>
        /// Where the device cannot be found, this stub still builds the object and its calls return
        /// false; the libusbK wrapper throws when opening the device fails.
        /// </summary>
        public UsbK(KLST_DEVINFO_HANDLE DevInfo)
        {
            mDevice = DevInfo.Device;
            mSelf = GCHandle.Alloc(this);
            if (mDevice != null)
                Interlocked.Increment(ref mDevice.OpenHandles);
        }

        public IntPtr Handle { get { return mSelf.IsAllocated ? GCHandle.ToIntPtr(mSelf) : IntPtr.Zero; } }

        /// <summary>
        /// Overlapped is ignored, so the transfer always finishes before the call returns; in
        /// libusbK a non-zero overlapped handle makes the transfer asynchronous.
        /// </summary>
        public bool ControlTransfer(WINUSB_SETUP_PACKET SetupPacket, IntPtr Buffer, int BufferLength, out int LengthTransferred, IntPtr Overlapped)
        {
            LengthTransferred = 0;
            if (!IsOpen)
                return false;
            int length = Math.Min(BufferLength, SetupPacket.Length);
            byte[] data = new byte[length];
            bool toHost = (SetupPacket.RequestType & 0x80) != 0;
            if (!toHost && length > 0)
                Marshal.Copy(Buffer, data, 0, length);
            int transferred;
            if (!mDevice.Control(SetupPacket, data, out transferred))
                return false;
            if (toHost && transferred > 0)
                Marshal.Copy(data, 0, Buffer, transferred);
            LengthTransferred = transferred;
            return true;
        }

        public bool GetDescriptor(byte DescriptorType, byte Index, int LanguageID, byte[] Buffer, int BufferLength, out int LengthTransferred)
        {
            LengthTransferred = 0;
            if (!IsOpen)
                return false;
            byte[] descriptor = mDevice.GetDescriptor(DescriptorType, Index);
            if (descriptor == null)
                return false;
            LengthTransferred = Math.Min(descriptor.Length, BufferLength);
            Array.Copy(descriptor, Buffer, LengthTransferred);
            return true;
        }

        public bool SetCurrentAlternateSetting(byte AltSettingNumber)
        {
            return IsOpen && mDevice.SetAlternateSetting(AltSettingNumber);
        }

        public bool QueryPipe(byte AltSettingNumber, byte PipeIndex, out WINUSB_PIPE_INFORMATION PipeInformation)
        {
            PipeInformation = new WINUSB_PIPE_INFORMATION();
            return IsOpen && mDevice.QueryPipe(AltSettingNumber, PipeIndex, out PipeInformation);
        }

        /// <summary>
        /// PolicyType is ignored here: one value per pipe serves every policy type, whereas libusbK
        /// keeps each policy type apart.
        /// </summary>
        public bool GetPipePolicy(byte PipeID, WINUSB_POLICY_TYPE PolicyType, ref int ValueLength, int[] Value)
        {
            if (!IsOpen || ValueLength < 4)
                return false;
            int timeout;
            mPipeTimeouts.TryGetValue(PipeID, out timeout);
            Value[0] = timeout;
            ValueLength = 4;
            return true;
        }

        public bool SetPipePolicy(byte PipeID, WINUSB_POLICY_TYPE PolicyType, int ValueLength, int[] Value)
        {
            if (!IsOpen || ValueLength < 4)
                return false;
            mPipeTimeouts[PipeID] = Value[0];
            return true;
        }

        /// <summary>
        /// Queues an isochronous read. Like an overlapped read it returns false with the last
        /// error ERROR_IO_PENDING (997) once queued; OvlK.Wait then waits for its data.
        /// </summary>
        public bool IsoReadPipe(byte PipeID, byte[] Buffer, int BufferLength, KOVL_HANDLE Overlapped, IntPtr IsoContext)
        {
            IsoK iso = (IsoK)GCHandle.FromIntPtr(IsoContext).Target;
            int error = IsOpen ? mDevice.IsoRead(PipeID, Buffer, BufferLength, iso, Overlapped.Transfer) : StubDevices.ERROR_DEVICE_NOT_CONNECTED;
            StubDevices.SetLastError(error);
            return false;
        }

        private bool IsOpen { get { return mDevice != null && mSelf.IsAllocated; } }

        public bool Free()
        {
            if (!mSelf.IsAllocated)
                return false;
            mSelf.Free();
            if (mDevice != null)
                Interlocked.Decrement(ref mDevice.OpenHandles);
            return true;
        }

        public void Dispose()
        {
            Free();
        }
    }

    /// <summary>The packets of one isochronous transfer.</summary>
    public class IsoK
    {
        private readonly KISO_PACKET[] mPackets;
        private GCHandle mSelf;

        /// <summary>
        /// StartFrame is ignored in this stub; libusbK keeps it as the transfer's start frame.
        /// </summary>
        public IsoK(int NumberOfPackets, int StartFrame)
        {
            mPackets = new KISO_PACKET[NumberOfPackets];
            mSelf = GCHandle.Alloc(this);
        }

        public int NumberOfPackets { get { return mPackets.Length; } }

        public IntPtr Handle { get { return GCHandle.ToIntPtr(mSelf); } }

        internal KISO_PACKET[] Packets { get { return mPackets; } }

        public bool SetPackets(int PacketSize)
        {
            for (int i = 0; i < mPackets.Length; i++)
            {
                mPackets[i].Offset = i * PacketSize;
                mPackets[i].Length = 0;
            }
            return true;
        }

        public bool GetPacket(int PacketIndex, out KISO_PACKET IsoPacket)
        {
            if (PacketIndex < 0 || PacketIndex >= mPackets.Length)
            {
                IsoPacket = new KISO_PACKET();
                return false;
            }
            IsoPacket = mPackets[PacketIndex];
            return true;
        }

        public bool Free()
        {
            if (mSelf.IsAllocated)
                mSelf.Free();
            return true;
        }
    }

    /// <summary>A pool of overlapped handles for queued reads.</summary>
    public class OvlK
    {
        private const int ERROR_IO_INCOMPLETE = 996;

        private readonly int mMaxCount;
        private int mCount;

        /// <summary>
        /// UsbHandle and Flags are ignored; libusbK binds the pool to the given device handle.
        /// </summary>
        public OvlK(IntPtr UsbHandle, int MaxOverlappedCount, KOVL_POOL_FLAG Flags)
        {
            mMaxCount = MaxOverlappedCount;
        }

        public bool Acquire(out KOVL_HANDLE OverlappedK)
        {
            OverlappedK = new KOVL_HANDLE();
            if (mCount == mMaxCount)
                return false;
            mCount++;
            OverlappedK.Transfer = new StubTransfer();
            return true;
        }

        public bool ReUse(KOVL_HANDLE OverlappedK)
        {
            OverlappedK.Transfer.Reset();
            return true;
        }

        /// <summary>
        /// Returns when the read's data is in, or false at the timeout (a negative one waits as
        /// long as it takes); with CANCEL_ON_TIMEOUT the read is dropped then.
        /// </summary>
        public bool Wait(KOVL_HANDLE OverlappedK, int TimeoutMS, KOVL_WAIT_FLAG WaitFlags, out int TransferredLength)
        {
            if (OverlappedK.Transfer.Wait(TimeoutMS, out TransferredLength))
                return true;
            if ((WaitFlags & KOVL_WAIT_FLAG.CANCEL_ON_TIMEOUT) != 0)
                OverlappedK.Transfer.Reset();
            StubDevices.SetLastError(ERROR_IO_INCOMPLETE);
            return false;
        }

        public bool WaitAndRelease(KOVL_HANDLE OverlappedK, int TimeoutMS, out int TransferredLength)
        {
            bool ok = Wait(OverlappedK, TimeoutMS, KOVL_WAIT_FLAG.NONE, out TransferredLength);
            OverlappedK.Transfer.Reset();
            return ok;
        }

        public bool Free()
        {
            mCount = 0;
            return true;
        }
    }
}
