namespace SeltaRel
{
	using System;
	using System.Runtime.InteropServices;
	using libusbK;
	using System.Collections.Generic;

	/// <summary>
	/// Owns a fixed pool of isochronous reads. Every item is always in Master, and in exactly one
	/// of Idle or Pending.
	/// </summary>
	internal class ReadIsoTransferQueue {
        private const int ERROR_IO_PENDING = 997;
        private const int ERROR_IO_INCOMPLETE = 996;    // a wait that timed out on a read still in flight
        private const int INFINITE = -1;

        // Parms
        public readonly UsbK Usb;
        public readonly int DataBufferSize;
        public readonly WINUSB_PIPE_INFORMATION PipeInfo;
        public readonly OvlK OvlPool;

        // Objects
        public LinkedList<IsoTransferItem> Master = new LinkedList<IsoTransferItem>();
        public LinkedList<IsoTransferItem> Idle = new LinkedList<IsoTransferItem>();
        public LinkedList<IsoTransferItem> Pending = new LinkedList<IsoTransferItem>();

        /// <summary>
        /// Creates maxPendingTransfers items up front. Each buffer is one max-size packet per iso
        /// packet, e.g. 1024 bytes x 32 packets = 32768 bytes.
        /// </summary>
        public ReadIsoTransferQueue(UsbK usb, ref WINUSB_PIPE_INFORMATION pipeInfo, int maxPendingTransfers, int isoPacketsPerXfer) {
            this.PipeInfo = pipeInfo;
            this.Usb      = usb;
            OvlPool = new OvlK(this.Usb.Handle, maxPendingTransfers, KOVL_POOL_FLAG.NONE);

            int isoPacketSize = pipeInfo.MaximumPacketSize;

            // Pool Data
            DataBufferSize = isoPacketSize * isoPacketsPerXfer;

            //
            // Init transfers
            //
            int x;
            for (x = 0; x < maxPendingTransfers; x++) {
                IsoTransferItem isoTransfer = new IsoTransferItem();
                isoTransfer.Buffer = new byte[DataBufferSize];
                // The buffer is pinned so the driver can write into it while the read is
                // outstanding and the GC cannot move it.
                isoTransfer.BufferGC = GCHandle.Alloc(isoTransfer.Buffer, GCHandleType.Pinned);
                isoTransfer.Iso      = new IsoK(isoPacketsPerXfer, 0);
                // Splits the buffer into isoPacketsPerXfer equal packet slots of isoPacketSize
                // bytes.
                isoTransfer.Iso.SetPackets(isoPacketSize);
                OvlPool.Acquire(out isoTransfer.Ovl);

                Master.AddLast(isoTransfer);
                Idle.AddLast(isoTransfer);
            }
        } // end ReadIsoTransferQueue

        /// <summary>
        /// Cancels every outstanding read and waits until the driver is done with it before
        /// freeing, then unpins the buffers and releases the overlapped pool.
        /// </summary>
        public void Destroy() {
            int transferred;
            foreach (IsoTransferItem iso in Pending) {
                OvlPool.Wait(iso.Ovl, 0, KOVL_WAIT_FLAG.CANCEL_ON_TIMEOUT, out transferred);
                OvlPool.WaitAndRelease(iso.Ovl,INFINITE,out transferred);
            }

            Idle.Clear();
            Pending.Clear();

            // Free Transfers
            foreach (IsoTransferItem isoTransfer in Master) {
                isoTransfer.Iso.Free();
                isoTransfer.BufferGC.Free();
            }
            Master.Clear();
            OvlPool.Free();
        } // end Destroy

        /// <summary>
        /// Moves the oldest idle item to the tail of Pending and starts its read. Idle must not be
        /// empty, or First is null and this throws.
        /// </summary>
        public int SubmitNextRead() {
            int error;
            IsoTransferItem isoTransfer = Idle.First.Value;
            Idle.RemoveFirst();
            Pending.AddLast(isoTransfer);
            // The overlapped handle must be reset before it is reused, or the wait could return at
            // once on the old completion.
            OvlPool.ReUse(isoTransfer.Ovl);

            error = 0;
            Usb.IsoReadPipe(this.PipeInfo.PipeId, isoTransfer.Buffer, this.DataBufferSize, isoTransfer.Ovl, isoTransfer.Iso.Handle);
            // An asynchronous read reports ERROR_IO_PENDING on success, so only other codes are
            // returned as errors.
            error = Marshal.GetLastWin32Error();
            if (error != ERROR_IO_PENDING) 
                return error;

            return 0; // no error
        } // end SubmitNextRead

        /// <summary>
        /// Reads complete in submission order, so only the oldest pending item is waited on.
        /// Returns -1 when nothing is pending.
        /// </summary>
        public int WaitRead(out IsoTransferItem isoTransferItem, int timeoutMS, out int transferred) {
            int error;
            bool ok = false;

            transferred = -1;

            if (this.Pending.Count == 0){
                isoTransferItem = new IsoTransferItem();
                return -1; // No pending reads to wait for.
            }

            // 
            // Wait for the first pending transfer to complete.
            //
            isoTransferItem = Pending.First.Value;
            ok = OvlPool.Wait(isoTransferItem.Ovl, timeoutMS, KOVL_WAIT_FLAG.NONE, out transferred);
            error = Marshal.GetLastWin32Error();

            // A read that timed out is still in flight, so it stays pending and is waited on again.
            if (!ok && ERROR_IO_INCOMPLETE == error)
                return error;

            // The item goes back to Idle once its read has ended, even on failure, so the caller
            // can resubmit it.
            Pending.RemoveFirst();
            Idle.AddLast(isoTransferItem);

            if (!ok)
                return error; // not ok. return the error.

            return 0; // ok
        }
	}
    // end class ReadIsoTransferQueue
}
