using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SeltaRel
{
    /// <summary>
    /// Frame-buffer bench: one FrameBuffer shared by a sender form that fills it and a receiver
    /// form that shows its newest frame.
    /// </summary>
    public class TestForm : Form
    {
        const int WIDTH = 2000;
        const int HEIGHT = 2000;

        private Test_ImageDataSender sender;
        private Test_ImageDataReceiver receiver;

        /// <summary>
        /// One generated frame: one byte a pixel. The bitmap is built only when it is read, since
        /// the sender keeps 200 of these.
        /// </summary>
        public class GetBitmapData
        {
            public byte[] imageBytes;
            private int width;
            private int height;

            public GetBitmapData(byte[] imageBytes, int width, int height)
            {
                this.imageBytes = imageBytes;
                this.width = width;
                this.height = height;
            }

            public Bitmap bm
            {
                get
                {
                    Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
                    ColorPalette palette = bitmap.Palette;
                    for (int i = 0; i < 256; i++)
                    {
                        palette.Entries[i] = Color.FromArgb(i, i, i);
                    }
                    bitmap.Palette = palette;
                    BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                    for (int row = 0; row < height; row++)
                    {
                        Marshal.Copy(imageBytes, row * width, bitmapData.Scan0 + row * bitmapData.Stride, width);
                    }
                    bitmap.UnlockBits(bitmapData);
                    return bitmap;
                }
            }
        }

        public TestForm()
        {
            FrameBuffer.FrameBufferParams fbp = new FrameBuffer.FrameBufferParams();
            fbp.frameBufferCount = 3;
            fbp.delimiter = new byte[] { 10, 11 };
            fbp.storeAs24bppRgbBitmap = true;
            fbp.imageWidth = WIDTH;
            fbp.imageHeight = HEIGHT;
            fbp.frameLength = WIDTH * HEIGHT;
            FrameBuffer fb = new FrameBuffer(fbp);

            Text = "Frame Buffer Bench";
            StartPosition = FormStartPosition.Manual;
            sender = new Test_ImageDataSender();
            receiver = new Test_ImageDataReceiver();
            sender.SetParams(fb, null);
            receiver.SetParams(fb);
            Load += new EventHandler(TestForm_Load);
            FormClosing += new FormClosingEventHandler(TestForm_FormClosing);
        }

        private void TestForm_Load(object s, EventArgs e)
        {
            sender.StartPosition = FormStartPosition.Manual;
            receiver.StartPosition = FormStartPosition.Manual;
            sender.Location = new Point(0, 0);
            receiver.Location = new Point(sender.Width, 0);
            Location = new Point(sender.Width, receiver.Height);
            sender.Show();
            receiver.Show();
        }

        private void TestForm_FormClosing(object s, FormClosingEventArgs e)
        {
            // Each loop clears its cancel flag as it ends; the receive loop needs this thread's
            // messages to finish its last Invoke. A loop that is not running leaves its flag set.
            sender.cancel = true;
            receiver.cancel = true;
            DateTime end = DateTime.Now.AddSeconds(2);
            while ((sender.cancel || receiver.cancel) && DateTime.Now < end)
            {
                Application.DoEvents();
            }
        }
    }
}
