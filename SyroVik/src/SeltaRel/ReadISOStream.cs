/*
 * Reads an isochronous USB stream through a queue of pending transfers and passes every non-empty
 * packet to a frame buffer that builds 24bpp RGB frames. It also keeps a running byte count that
 * another thread can poll. ReadStream keeps idle transfers submitted, waits for one to finish,
 * counts its bytes and appends its packets until cancelled or the stream ends. The constructor
 * sizes the frame buffer and bitmap from the video parameters, so it must run before any frame is
 * read. The other extract methods send finished frames or hex dumps to form controls with
 * BeginInvoke.
 */
using System;
using System.Collections.Concurrent;
using System.Management;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SeltaRel
{
    class ReadISOStream
    {
        /// <summary>
        /// Read and written only through Cancel, under locker, so the loop sees a cancel set by
        /// another thread.
        /// </summary>
        bool cancelReadStream = false;
        ulong numBytesReceived = 0;
        /// <summary>
        /// Snapshot of numBytesReceived handed to GetNumBytesReceived; only written while no unread
        /// snapshot is waiting.
        /// </summary>
        ulong numBytesReceivedReadBuf = 0;
        FrameBuffer frameBuffer = null;
        Bitmap bm = null;

        private object locker = new object();
        private object locker2 = new object();
        private object locker3 = new object();

        /// <summary>
        /// Acts as a one-slot mailbox flag: true means numBytesReceivedReadBuf holds a value the
        /// reader has not taken yet.
        /// </summary>
        private volatile bool numBytesReceivedReadOK = false;
        private volatile bool resetNumBytesReceived = false;

        /// <summary>
        /// Raised by ExtractData each time the frame buffer reports a delimiter match.
        /// </summary>
        int frameDelimiterCount = 0;

        /// <summary>
        /// Both values go straight to the ReadIsoTransferQueue constructor when ReadStream starts.
        /// </summary>
        public int maxPendingTransfers = 16;
        public int isoPacketsPerXfer = 256;

        public ReadISOStream(VideoParameters vp)
        {
            FrameBuffer.FrameBufferParams fbp;

            fbp = new FrameBuffer.FrameBufferParams();

            fbp.frameBufferCount = 3;
            // The frame length is the pixel count, for example 640 x 480 = 307200.
            fbp.frameLength = vp.width * vp.height;
            fbp.delimiter = vp.frameDelimiter;
            // One bitmap of the frame size is reused for every frame shown by
            // ExtractDataToPictureBox.
            bm = new Bitmap(vp.width, vp.height);

            fbp.imageWidth = vp.width;
            fbp.imageHeight = vp.height;
            fbp.storeAs24bppRgbBitmap = true;
            frameBuffer = new FrameBuffer(fbp);
        }

        public bool GetLatest24bppBuffer(out byte[] buffer)
        {
            return frameBuffer.GetLatest24bppRgbBitmapFrameBuffer(out buffer);
        }


        public bool Cancel {
            get
            {
                lock (locker)
                {
                    return cancelReadStream;
                }
            }

            set
            {
                lock (locker)
                {
                    cancelReadStream = value;
                }
            }
        }


        /// <summary>
        /// Returns true once for each published snapshot and clears the flag, so the next snapshot
        /// can be written; on false the argument is left unchanged.
        /// </summary>
        public bool GetNumBytesReceived(ref ulong numBytesReceivedArg)
        {
            if (numBytesReceivedReadOK)
            {
                numBytesReceivedArg = numBytesReceivedReadBuf;
                numBytesReceivedReadOK = false;
                return true;
            }
            else
            {
                return false;
            }
        }


        //The next call to AddNumBytesReceived resets numBytesReceived instead of adding the length of that packet.
        public void ResetNumBytesReceived()
        {
            resetNumBytesReceived = true;
        }

        /// <summary>
        /// A pending reset drops this addend instead of adding it: with a count of 5000, a pending
        /// reset and an addend of 1024, the count becomes 0, not 1024.
        /// </summary>
        private void AddNumBytesReceived(ulong addend)
        {
            if (resetNumBytesReceived)
            {
                numBytesReceived = 0;
                resetNumBytesReceived = false;
            }
            else
            {
                numBytesReceived += addend;
            }

            // If the reader has not taken the last snapshot, it stays as it is, so the reader gets
            // that older value before any newer one.
            if (!numBytesReceivedReadOK)
            {
                numBytesReceivedReadBuf = numBytesReceived;
                numBytesReceivedReadOK = true;
            }
        }


        /// <summary>
        /// Appends each non-empty packet, and whenever a full frame is ready, copies it into the
        /// shared bitmap and posts that bitmap to the picture box.
        /// </summary>
        private void ExtractDataToPictureBox(IsoTransferItem iti, int bytesTransferred)
        {
            libusbK.KISO_PACKET pkt = new libusbK.KISO_PACKET();
            byte[] frameBuf = new byte[1];

            for (int i = 0; i < iti.Iso.NumberOfPackets; i++)
            {
                iti.Iso.GetPacket(i, out pkt);

                if (0 < pkt.Length)
                {
                    frameBuffer.Append24bppRgbBitmap(iti.Buffer, pkt.Offset, pkt.Length);

                    if (frameBuffer.GetLatest24bppRgbBitmapFrameBuffer(out frameBuf))
                    {
                        Rectangle r1 = new Rectangle(new Point(), bm.Size);
                        // The lock is taken in 24bpp RGB format, the same format the frame buffer
                        // builds.
                        BitmapData bd1 = bm.LockBits(r1, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                        Marshal.Copy(frameBuf, 0, bd1.Scan0, frameBuf.Length);
                        bm.UnlockBits(bd1);

                        PictureBoxUpdate(SyroVik.utilForm.pbReceivedImage, bm);
                    }
                }
            }
        }


        /// <summary>
        /// Unlike the other extract methods, it skips any packet whose GetPacket call returns
        /// false, as well as empty packets.
        /// </summary>
        private void ExtractDataToFrameBuffer(IsoTransferItem iti, int bytesTransferred)
        {
            {
                libusbK.KISO_PACKET pkt = new libusbK.KISO_PACKET();

                for (int i = 0; i < iti.Iso.NumberOfPackets; i++)
                {
                    if (iti.Iso.GetPacket(i, out pkt) && 0 < pkt.Length)
                    {
                        frameBuffer.Append24bppRgbBitmap(iti.Buffer, pkt.Offset, pkt.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Builds hex dumps of finished frames and of the packet data and counts delimiter matches.
        /// Every dump line holds 32 bytes.
        /// </summary>
        private void ExtractData(IsoTransferItem iti, int bytesTransferred)
        {
            int i, j;
            string s = "";
            libusbK.KISO_PACKET pkt = new libusbK.KISO_PACKET();
            byte[] frameBuf = new byte[1];


            TextBoxUpdate(SyroVik.utilForm.tbBytesTransferred, (bytesTransferred).ToString());

            j = 0;
            for (int pktNum = 0; pktNum < iti.Iso.NumberOfPackets; pktNum++)
            {
                iti.Iso.GetPacket(pktNum, out pkt);
                if (0 < pkt.Length)
                {
                    frameBuffer.Append(iti.Buffer, pkt.Offset, pkt.Length);

                    if (frameBuffer.GetLastFrameBuffer(out frameBuf))
                    {
                        for (int k = 0; k < frameBuf.Length; k++)
                        {
                            s += string.Format("{0:X2} ", frameBuf[k]);

                            // The check runs before j is raised, so the newline comes after the
                            // 32nd byte, when j is 31.
                            if (31 <= j++)
                            {
                                s += System.Environment.NewLine;
                                j = 0;
                            }
                        }

                        j = 0;

                        TextBoxUpdate(SyroVik.utilForm.tbFrameBuffer, s);
                        s = "";
                    }

                    for (i = pkt.Offset; i < pkt.Offset + pkt.Length; i++)
                    {
                        // Only the first 1024 bytes of each packet go into the dump, but the
                        // delimiter search below still scans every byte.
                        if (i - pkt.Offset < 1024)
                        {
                            s += string.Format("{0:X2} ", iti.Buffer[i]);

                            if (31 <= j++)
                            {
                                s += System.Environment.NewLine;
                                j = 0;
                            }
                        }

                        if (frameBuffer.SearchForDelimiter(iti.Buffer[i]))
                        {
                            TextBoxUpdate(SyroVik.utilForm.tbDelimiterDetectionCount, (++frameDelimiterCount).ToString());
                        }
                    }

                }
            }

            TextBoxUpdate(SyroVik.utilForm.tbData, s);
        }

        private delegate void TextBoxUpdateDelegateType(TextBox tb, string s);

        private void TextBoxUpdateDelegateMethod(TextBox tb, string s)
        {
            tb.Text = s;
        }

        private void TextBoxUpdate(TextBox tb, string s)
        {
            // BeginInvoke runs the update on the control's UI thread without waiting, so the USB
            // read loop is not held up by the form.
            tb.BeginInvoke(new TextBoxUpdateDelegateType(TextBoxUpdateDelegateMethod), new object[] { tb, s });
        }

        private delegate void PictureBoxUpdateDelegateType(PictureBox pb, Bitmap bm);

        private void PictureBoxUpdateDelegateMethod(PictureBox pb, Bitmap bm)
        {
            pb.Image = bm;
        }

        private void PictureBoxUpdate(PictureBox pb, Bitmap bm)
        {
            pb.BeginInvoke(new PictureBoxUpdateDelegateType(PictureBoxUpdateDelegateMethod), new object[] { pb, bm });
        }

        public void ReadStream(libusbK.UsbK usb_arg, ref libusbK.WINUSB_PIPE_INFORMATION pipeInfo)
        {
            ReadIsoTransferQueue queue;
            IsoTransferItem isoTransferItem = new IsoTransferItem();
            int res;
            int bytesTransferred;
            bool endOfStream = false;

            queue = new ReadIsoTransferQueue(usb_arg, ref pipeInfo, maxPendingTransfers, isoPacketsPerXfer);

            // Clears any earlier cancel so a new read is not stopped at once.
            Cancel = false;

            do
            {
                // Submits every idle transfer before waiting, so as many reads as possible stay
                // queued on the device.
                while (0 < queue.Idle.Count && !Cancel)
                {
                    res = queue.SubmitNextRead();
                    if (0 != res)
                    {
                        // Assume we're at the end of the data stream
                        endOfStream = true;
                        break;
                    }
                }

                if (endOfStream)
                {
                    break;
                }

                // Stops when nothing is pending, since there would be nothing to wait for.
                if (0 == queue.Pending.Count)
                {
                    break;
                }

                // Waits up to 2000 ms. On any non-zero result the item is skipped and the loop
                // goes on until Cancel is set.
                res = queue.WaitRead(out isoTransferItem, 2000, out bytesTransferred);
                if (0 == res)
                {
                    // Zero-byte transfers are counted as well; an addend of zero still uses up a
                    // pending reset.
                    AddNumBytesReceived((ulong)bytesTransferred);

                    if (bytesTransferred > 0)
                    {
                        ExtractDataToFrameBuffer(isoTransferItem, bytesTransferred);
                    }
                }
            } while (!Cancel);

            // The queue is destroyed only after the loop ends, whether by cancel, end of stream or
            // having no pending transfers.
            queue.Destroy();

            // Only the running count is reset here; a snapshot not yet read can still be taken by
            // GetNumBytesReceived.
            numBytesReceived = 0;
        }
    }
}
