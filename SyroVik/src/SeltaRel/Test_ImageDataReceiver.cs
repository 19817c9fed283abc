/*
 * Polls a FrameBuffer on a worker thread for its latest 24bpp RGB frame, copies the bytes into a
 * new Bitmap and passes it to the UI thread through Invoke for display. The trackbar sets the poll
 * rate, and the loop takes up the derived sleep delay after each sleep. Stopping works by a
 * handshake on cancel: a caller sets it, and the loop clears it together with loopActive when it
 * exits. SetParams must supply the FrameBuffer before receiving starts, because the loop
 * dereferences fb.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;


namespace SeltaRel
{
    internal class Test_ImageDataReceiver : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnStartReceive;
        private System.Windows.Forms.PictureBox pbReceivedImage;
        private System.Windows.Forms.Button btnStopReceive;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tbSleepDelay;
        private System.Windows.Forms.TextBox tbMeasured;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TrackBar trkPollRate;
        private System.Windows.Forms.TextBox tbPollRate;
        private System.Windows.Forms.Label label1;

        private FrameBuffer fb = null;
        /// <summary>
        /// Set true to ask the loop to stop; the loop sets it back to false on exit, which is what
        /// waiters poll for.
        /// </summary>
        public volatile bool cancel = false;
        private volatile bool loopActive = false;
        byte[] imageByteBuf;
        Bitmap bm;

        double pollRate;
        int sleepDelay;
        /// <summary>
        /// Written by UpdatePollRate on the UI thread and read by the worker loop.
        /// </summary>
        private volatile int newSleepDelay;

        Thread t;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnStartReceive = new System.Windows.Forms.Button();
            this.pbReceivedImage = new System.Windows.Forms.PictureBox();
            this.btnStopReceive = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.tbSleepDelay = new System.Windows.Forms.TextBox();
            this.tbMeasured = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.trkPollRate = new System.Windows.Forms.TrackBar();
            this.tbPollRate = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbReceivedImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trkPollRate)).BeginInit();
            this.SuspendLayout();
            // 
            // btnStartReceive
            // 
            this.btnStartReceive.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStartReceive.Location = new System.Drawing.Point(12, 12);
            this.btnStartReceive.Name = "btnStartReceive";
            this.btnStartReceive.Size = new System.Drawing.Size(144, 68);
            this.btnStartReceive.TabIndex = 0;
            this.btnStartReceive.Text = "Start Receive";
            this.btnStartReceive.UseVisualStyleBackColor = true;
            this.btnStartReceive.Click += new System.EventHandler(this.btnStartReceive_Click);
            // 
            // pbReceivedImage
            // 
            this.pbReceivedImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pbReceivedImage.Location = new System.Drawing.Point(12, 196);
            this.pbReceivedImage.Name = "pbReceivedImage";
            this.pbReceivedImage.Size = new System.Drawing.Size(500, 500);
            this.pbReceivedImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbReceivedImage.TabIndex = 1;
            this.pbReceivedImage.TabStop = false;
            // 
            // btnStopReceive
            // 
            this.btnStopReceive.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStopReceive.Location = new System.Drawing.Point(162, 12);
            this.btnStopReceive.Name = "btnStopReceive";
            this.btnStopReceive.Size = new System.Drawing.Size(144, 68);
            this.btnStopReceive.TabIndex = 2;
            this.btnStopReceive.Text = "Stop Receive";
            this.btnStopReceive.UseVisualStyleBackColor = true;
            this.btnStopReceive.Click += new System.EventHandler(this.btnStopReceive_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(311, 150);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(109, 25);
            this.label3.TabIndex = 15;
            this.label3.Text = "sleepDelay";
            // 
            // tbSleepDelay
            // 
            this.tbSleepDelay.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbSleepDelay.Location = new System.Drawing.Point(511, 147);
            this.tbSleepDelay.Name = "tbSleepDelay";
            this.tbSleepDelay.Size = new System.Drawing.Size(113, 30);
            this.tbSleepDelay.TabIndex = 14;
            // 
            // tbMeasured
            // 
            this.tbMeasured.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbMeasured.Location = new System.Drawing.Point(511, 97);
            this.tbMeasured.Name = "tbMeasured";
            this.tbMeasured.Size = new System.Drawing.Size(113, 30);
            this.tbMeasured.TabIndex = 13;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(307, 100);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(194, 25);
            this.label2.TabIndex = 12;
            this.label2.Text = "Measured (frames/s)";
            // 
            // trkPollRate
            // 
            this.trkPollRate.Location = new System.Drawing.Point(312, 46);
            this.trkPollRate.Maximum = 300;
            this.trkPollRate.Name = "trkPollRate";
            this.trkPollRate.Size = new System.Drawing.Size(383, 56);
            this.trkPollRate.TabIndex = 11;
            this.trkPollRate.TickFrequency = 10;
            this.trkPollRate.Scroll += new System.EventHandler(this.trkPollRate_Scroll);
            // 
            // tbPollRate
            // 
            this.tbPollRate.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbPollRate.Location = new System.Drawing.Point(511, 10);
            this.tbPollRate.Name = "tbPollRate";
            this.tbPollRate.Size = new System.Drawing.Size(113, 30);
            this.tbPollRate.TabIndex = 10;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(307, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(183, 25);
            this.label1.TabIndex = 9;
            this.label1.Text = "Poll Rate (frames/s)";
            // 
            // Test_ImageDataReceiver
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(737, 709);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbSleepDelay);
            this.Controls.Add(this.tbMeasured);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.trkPollRate);
            this.Controls.Add(this.tbPollRate);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnStopReceive);
            this.Controls.Add(this.pbReceivedImage);
            this.Controls.Add(this.btnStartReceive);
            this.Name = "Test_ImageDataReceiver";
            this.Text = "Test_ImageDataReceiver";
            ((System.ComponentModel.ISupportInitialize)(this.pbReceivedImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trkPollRate)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public Test_ImageDataReceiver()
        {
            InitializeComponent();

            // Seeds the delay from the trackbar's starting value 0, giving 10^0 = 1 frame/s and
            // 1000 ms.
            UpdatePollRate();
        }

        public void SetParams( FrameBuffer fb)
        {
            this.fb = fb;
        }

        private void btnStartReceive_Click(object sender, EventArgs e)
        {
            t = new Thread(new ThreadStart(this.TestReceiveData));
            t.Priority = ThreadPriority.Normal;
            t.Start();
            loopActive = true;
        }
        private void TestReceiveData()
        {
            object[] param = new object[1];
            DisplayImageDelType del = new DisplayImageDelType(DisplayImage);

            sleepDelay = this.newSleepDelay;
            cancel = false;

            while (!cancel)
            {
                // When no frame is available, the iteration only sleeps.
                if (fb.GetLatest24bppRgbBitmapFrameBuffer(out imageByteBuf))
                {
                    // A fresh Bitmap is made for each frame, because the previous one stays in the
                    // PictureBox until DisplayImage disposes it.
                    bm = new Bitmap(fb.fbParams.imageWidth, fb.fbParams.imageHeight);

                    Rectangle rect = new Rectangle(new Point(), bm.Size);

                    // Lock the bitmap's bits.  
                    BitmapData bmd = bm.LockBits(rect, ImageLockMode.WriteOnly,
                    PixelFormat.Format24bppRgb);

                    // Copy the RGB values into the bitmap.
                    Marshal.Copy(imageByteBuf, 0, bmd.Scan0, imageByteBuf.Length);

                    byte[] testBuf = new byte[imageByteBuf.Length];

                    Marshal.Copy(bmd.Scan0, testBuf, 0, imageByteBuf.Length);

                    // Unlock the bits.
                    bm.UnlockBits(bmd);
                    param[0] = bm;

                    // Invoke blocks until the UI thread has shown the frame, so the handoff of bm
                    // completes before the next iteration replaces it.
                    this.Invoke(del, param);
                }
                Thread.Sleep(sleepDelay);
                // A changed rate takes effect from the next sleep.
                sleepDelay = this.newSleepDelay;
            }

            // Clearing cancel tells ShutDown that the loop has finished.
            cancel = false;
            loopActive = false;
        }

        private void DisplayImage(Bitmap bm)
        {
            // The old image is disposed only after the swap, so the box never holds a disposed
            // image.
            Image shown = pbReceivedImage.Image;
            pbReceivedImage.Image = bm;
            pbReceivedImage.Refresh();
            // The frame replaced is shown no more.
            if (shown != null)
                shown.Dispose();
        }

        private void btnStopReceive_Click(object sender, EventArgs e)
        {
            this.cancel = true;
        }

        private void trkPollRate_Scroll(object sender, EventArgs e)
        {
            UpdatePollRate();
        }

        private void UpdatePollRate()
        {
            // Logarithmic map of 0..300 to 10^(v/100): 100 gives 10 frames/s and 100 ms; 250 gives
            // 316.23 frames/s and (int)3.16 = 3 ms.
            pollRate = Math.Pow(10, (Convert.ToDouble(trkPollRate.Value) / 100.0));
            newSleepDelay = (int)(1000.0 / pollRate);
            tbSleepDelay.Text = newSleepDelay.ToString();
            tbPollRate.Text = pollRate.ToString("0.00");
        }

        public void CloseForm()
        {
            // The wait runs on its own thread, because blocking the UI thread would stall the
            // loop's Invoke and the loop could never clear cancel.
            t = new Thread(new ThreadStart(this.ShutDown));
            t.Start();
        }

       private void ShutDown()
        {
            if (loopActive)
            {
                cancel = true;
                while (cancel)
                {
                    Thread.Sleep(100);
                 }
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
             if (loopActive)
             {
                cancel = true;
                while (cancel)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Signature used to marshal DisplayImage onto the UI thread.
        /// </summary>
        private delegate void DisplayImageDelType(Bitmap bm);
   }
}
