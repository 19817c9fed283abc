/*
 * Pushes synthetic frames into a FrameBuffer on a highest-priority background thread and shows the
 * frame rate it reaches. Pressing Start builds 200 frames of 2000 by 2000 bytes, where frame k has
 * its first 10*k rows at 255 and the rest at 0. The thread then loops, appending a two-byte marker
 * and one frame per pass and cycling through the set. The UI and the send thread share volatile
 * flags: cancel asks the loop to stop and is cleared by the loop on exit, and loopActive stays
 * true until then. A UI timer polls the lock-guarded rate, while the trackbar's target delay is
 * read only by the paced TestSendData loop.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace SeltaRel
{
    class Test_ImageDataSender : Form
    {
        /// <summary>
        /// WIDTH is used as both the row and the column count of the generated frames; HEIGHT is
        /// only handed on to GetBitmapData.
        /// </summary>
        const int WIDTH = 2000;
        const int HEIGHT = 2000;
        /// <summary>
        /// Must stay at or below WIDTH / 10 + 1, the number of arrays MakeImageDataArray builds
        /// (201 for 2000), or TestSendData2 indexes past the end.
        /// </summary>
        const int NUMBER_OF_STEPS = 200;
        const double MaxMeasurementInterval = 0.5;   // seconds

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnStartSending;
        private System.Windows.Forms.Button btnStopSending;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbSendRate;
        private System.Windows.Forms.TrackBar trkSendRate;
        private System.Windows.Forms.Timer tmrUpdate;
        private System.Windows.Forms.TextBox tbMeasured;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbSleepDelay;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox tbElapsedTime;
        private System.Windows.Forms.PictureBox pbSentImage;
        private System.Windows.Forms.CheckBox cbShowSentImages;

        double sendRate;
        /// <summary>
        /// Set by the UI to request a stop; the send loop sets it back to false as it exits, which
        /// is the signal ShutDown waits for.
        /// </summary>
        public volatile bool cancel;
        volatile bool loopActive;
        FrameBuffer fb;
        TestForm.GetBitmapData[] gbdArray;
        int sleepDelay;
        /// <summary>
        /// Written on the UI thread by UpdateSendRate and read on every pass of TestSendData;
        /// sleepDelay holds the loop's corrected copy of it.
        /// </summary>
        volatile int newSleepDelay;
        System.TimeSpan ts;
        int loopsPerMeasurement;
        volatile int newLoopsPerMeasurement;
        double _measuredFramesPerSec;
        double elapsedTime;
        volatile bool showSentImages;
        object fpsLocker;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnStartSending = new System.Windows.Forms.Button();
            this.btnStopSending = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.tbSendRate = new System.Windows.Forms.TextBox();
            this.trkSendRate = new System.Windows.Forms.TrackBar();
            this.tmrUpdate = new System.Windows.Forms.Timer(this.components);
            this.tbMeasured = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tbSleepDelay = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.tbElapsedTime = new System.Windows.Forms.TextBox();
            this.pbSentImage = new System.Windows.Forms.PictureBox();
            this.cbShowSentImages = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.trkSendRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbSentImage)).BeginInit();
            this.SuspendLayout();
            // 
            // btnStartSending
            // 
            this.btnStartSending.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStartSending.Location = new System.Drawing.Point(12, 12);
            this.btnStartSending.Name = "btnStartSending";
            this.btnStartSending.Size = new System.Drawing.Size(197, 64);
            this.btnStartSending.TabIndex = 0;
            this.btnStartSending.Text = "Start Sending";
            this.btnStartSending.UseVisualStyleBackColor = true;
            this.btnStartSending.Click += new System.EventHandler(this.btnStartSending_Click);
            // 
            // btnStopSending
            // 
            this.btnStopSending.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStopSending.Location = new System.Drawing.Point(12, 82);
            this.btnStopSending.Name = "btnStopSending";
            this.btnStopSending.Size = new System.Drawing.Size(197, 64);
            this.btnStopSending.TabIndex = 1;
            this.btnStopSending.Text = "Stop Sending";
            this.btnStopSending.UseVisualStyleBackColor = true;
            this.btnStopSending.Click += new System.EventHandler(this.btnStopSending_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(227, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(198, 25);
            this.label1.TabIndex = 2;
            this.label1.Text = "Send Rate (frames/s)";
            // 
            // tbSendRate
            // 
            this.tbSendRate.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbSendRate.Location = new System.Drawing.Point(431, 29);
            this.tbSendRate.Name = "tbSendRate";
            this.tbSendRate.Size = new System.Drawing.Size(113, 30);
            this.tbSendRate.TabIndex = 3;
            // 
            // trkSendRate
            // 
            this.trkSendRate.Location = new System.Drawing.Point(232, 65);
            this.trkSendRate.Maximum = 300;
            this.trkSendRate.Name = "trkSendRate";
            this.trkSendRate.Size = new System.Drawing.Size(321, 56);
            this.trkSendRate.TabIndex = 4;
            this.trkSendRate.TickFrequency = 10;
            this.trkSendRate.Scroll += new System.EventHandler(this.trkSendRate_Scroll);
            // 
            // tmrUpdate
            // 
            this.tmrUpdate.Tick += new System.EventHandler(this.tmrUpdate_Tick);
            // 
            // tbMeasured
            // 
            this.tbMeasured.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbMeasured.Location = new System.Drawing.Point(431, 116);
            this.tbMeasured.Name = "tbMeasured";
            this.tbMeasured.Size = new System.Drawing.Size(113, 30);
            this.tbMeasured.TabIndex = 6;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(227, 119);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(194, 25);
            this.label2.TabIndex = 5;
            this.label2.Text = "Measured (frames/s)";
            // 
            // tbSleepDelay
            // 
            this.tbSleepDelay.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbSleepDelay.Location = new System.Drawing.Point(431, 166);
            this.tbSleepDelay.Name = "tbSleepDelay";
            this.tbSleepDelay.Size = new System.Drawing.Size(113, 30);
            this.tbSleepDelay.TabIndex = 7;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(231, 169);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(109, 25);
            this.label3.TabIndex = 8;
            this.label3.Text = "sleepDelay";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(231, 221);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(122, 25);
            this.label4.TabIndex = 10;
            this.label4.Text = "elapsed time";
            // 
            // tbElapsedTime
            // 
            this.tbElapsedTime.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbElapsedTime.Location = new System.Drawing.Point(431, 218);
            this.tbElapsedTime.Name = "tbElapsedTime";
            this.tbElapsedTime.Size = new System.Drawing.Size(113, 30);
            this.tbElapsedTime.TabIndex = 9;
            // 
            // pbSentImage
            // 
            this.pbSentImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pbSentImage.Location = new System.Drawing.Point(12, 264);
            this.pbSentImage.Name = "pbSentImage";
            this.pbSentImage.Size = new System.Drawing.Size(500, 500);
            this.pbSentImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbSentImage.TabIndex = 11;
            this.pbSentImage.TabStop = false;
            // 
            // cbShowSentImages
            // 
            this.cbShowSentImages.AutoSize = true;
            this.cbShowSentImages.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbShowSentImages.Location = new System.Drawing.Point(12, 229);
            this.cbShowSentImages.Name = "cbShowSentImages";
            this.cbShowSentImages.Size = new System.Drawing.Size(199, 29);
            this.cbShowSentImages.TabIndex = 12;
            this.cbShowSentImages.Text = "Show Sent Images";
            this.cbShowSentImages.UseVisualStyleBackColor = true;
            this.cbShowSentImages.CheckedChanged += new System.EventHandler(this.cbShowSentImages_CheckedChanged);
            // 
            // Test_ImageDataSender
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(558, 775);
            this.Controls.Add(this.cbShowSentImages);
            this.Controls.Add(this.pbSentImage);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.tbElapsedTime);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbSleepDelay);
            this.Controls.Add(this.tbMeasured);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.trkSendRate);
            this.Controls.Add(this.tbSendRate);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnStopSending);
            this.Controls.Add(this.btnStartSending);
            this.Name = "Test_ImageDataSender";
            this.Text = "Test_ImageDataSender";
            ((System.ComponentModel.ISupportInitialize)(this.trkSendRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbSentImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// The trackbar starts at 0, which UpdateSendRate turns into 1 frame/s and a 1000 ms delay.
        /// fpsLocker is created after the timer is enabled, which works because a Forms timer only
        /// ticks through the message loop, after the constructor has returned.
        /// </summary>
        public Test_ImageDataSender()
        {
            InitializeComponent();
            trkSendRate.Value = 0;
            UpdateSendRate();
            tmrUpdate.Enabled = true;
            fpsLocker = new Object();

        }

        /// <summary>
        /// Builds numberOfRows / 10 + 1 square images of one byte per pixel. Image k is white (255)
        /// in rows 0 to 10*k-1 and black (0) below, so image 0 is all black and each next image
        /// moves the divider down ten rows.
        /// </summary>
        private byte[][] MakeImageDataArray(int numberOfRows)
        {
            int numberOfInternalArrays = (numberOfRows / 10) + 1;
            byte[][] imageArray;
            imageArray = new byte[numberOfInternalArrays][];
            int numberColumns = numberOfRows;

            for (int arrayNum = 0; arrayNum < numberOfInternalArrays; arrayNum++)
            {
                // Each image is allocated separately. For 2000 rows that is 4,000,000 bytes each,
                // and about 804,000,000 bytes for all 201.
                imageArray[arrayNum] = new byte[numberOfRows * numberColumns];
                int numRowsInside = 10 * arrayNum;
                for (int rowAboveTheDivider = 0; rowAboveTheDivider < numRowsInside; rowAboveTheDivider++)
                {
                    for (int column = 0; column < numberColumns; column++)
                    {
                        imageArray[arrayNum][(rowAboveTheDivider * numberColumns) + column] = 255;
                    }
                }
                for (int rowBelowTheDivider = numRowsInside; rowBelowTheDivider < numberOfRows; rowBelowTheDivider++)
                {
                    for (int column = 0; column < numberColumns; column++)
                    {
                        imageArray[arrayNum][(rowBelowTheDivider * numberColumns) + column] = 0;
                    }
                }
            }
            return imageArray;
        }

        /// <summary>
        /// fb must be supplied here before Start is pressed, because the send loop appends to it
        /// without a null check. An array given here is replaced by TestSendData2 when sending
        /// starts.
        /// </summary>
        internal void SetParams(FrameBuffer fb, TestForm.GetBitmapData[] gbdArray)
        {
            this.fb = fb;
            this.gbdArray = gbdArray;
        }


        private void btnStartSending_Click(object sender, EventArgs e)
        {
            // One send loop at a time: a stopped one may still be building its frames.
            if (loopActive)
                return;
            btnStartSending.Enabled = false;
            btnStopSending.Enabled = true;

            // Cleared here, before the frames are built, so a stop pressed meanwhile still counts.
            cancel = false;
            // The thread runs TestSendData2, which builds the frames and then stays in
            // TestSendData3 until cancel is seen.
            Thread sendThread = new Thread(() => TestSendData2());
            sendThread.Priority = ThreadPriority.Highest;
            sendThread.Start();
            loopActive = true;
        }

        /// <summary>
        /// Runs on the send thread and rebuilds every frame on each Start. Only the first
        /// NUMBER_OF_STEPS images are wrapped.
        /// </summary>
        internal void TestSendData2()
        {
            byte[][] imageDataArray;
            imageDataArray = MakeImageDataArray(WIDTH);
            gbdArray = new TestForm.GetBitmapData[NUMBER_OF_STEPS];
            for (int imageNum = 0; imageNum < NUMBER_OF_STEPS; imageNum++)
            {
                gbdArray[imageNum] = new TestForm.GetBitmapData(imageDataArray[imageNum], WIDTH, HEIGHT);
            }
            TestSendData3();
        }

        /// <summary>
        /// Written by the send thread and read by the UI timer. The lock keeps a reader from seeing
        /// a half-written double, since double reads and writes are not guaranteed atomic in .NET.
        /// </summary>
        double measuredFramesPerSec
        {
            get
            {
                double ret;
                lock (fpsLocker)
                {
                    ret = _measuredFramesPerSec;
                }
                return ret;
            }
            set
            {
                lock (fpsLocker)
                {
                    _measuredFramesPerSec = value;
                }
            }
        }
         
        /// <summary>
        /// Unpaced send loop: it never sleeps and computes the rate over windows of 20 frames.
        /// </summary>
        internal void TestSendData3()
        {
            System.Diagnostics.Stopwatch stopwatch2 = new Stopwatch();
            int loopCount;
            byte[] beginBytes = new byte[] { 10, 11 };
            loopCount = 0;
            loopsPerMeasurement = 20;
            int imageIndex = 0;
            while (cancel == false)
            {
                // Reset stops and zeroes the stopwatch at the end of each window. This restarts it
                // on the first pass of the next window, so the time spent computing the rate is
                // not counted.
                if (loopCount++ == 0)
                {
                    stopwatch2.Start();
                }
                // Each frame is preceded by the same two marker bytes.
                fb.Append24bppRgbBitmap(beginBytes, 0, beginBytes.Length);
                fb.Append24bppRgbBitmap(gbdArray[imageIndex].imageBytes, 0, gbdArray[imageIndex].imageBytes.Length);
                if (++imageIndex == gbdArray.Length)
                    imageIndex = 0;
                // For example, 20 frames in 0.25 s gives 20 / 0.25 = 80 frames/s.
                if (loopCount == loopsPerMeasurement)
                {
                    ts = stopwatch2.Elapsed;
                    stopwatch2.Reset();
                    loopCount = 0;
                    elapsedTime = ts.TotalSeconds;
                    measuredFramesPerSec = loopsPerMeasurement / elapsedTime;
                }
            }
            // Clearing cancel tells ShutDown the loop is gone. loopActive then lets a new Start
            // through.
            cancel = false;
            loopActive = false;
        }

        /// <summary>
        /// Paced variant of the loop: it sleeps between frames and shortens the sleep by the
        /// per-frame overhead measured in the previous window. It can also hand each frame's bitmap
        /// to the UI for display.
        /// </summary>
        internal void TestSendData()
        {
            System.Diagnostics.Stopwatch stopwatch2 = new Stopwatch();
            int loopCount, correctionSleepDelay;
            object[] param = new object[1];
            byte[] beginBytes = new byte[] { 10, 11 };
            correctionSleepDelay = 0;
            loopCount = 0;
            loopsPerMeasurement = newLoopsPerMeasurement;
            sleepDelay = newSleepDelay;
            DisplayImageDelType dd = new DisplayImageDelType(DisplayImage);
            int imageIndex = 0;
            cancel = false;
            while (cancel==false)
            {
                if (loopCount++==0)
                {
                    stopwatch2.Start();
                }
                fb.Append24bppRgbBitmap(beginBytes, 0, beginBytes.Length);
                fb.Append24bppRgbBitmap(gbdArray[imageIndex].imageBytes, 0, gbdArray[imageIndex].imageBytes.Length);            
                param[0] = gbdArray[imageIndex].bm;
                // BeginInvoke queues DisplayImage on the UI thread without waiting. Skipping it
                // once cancel is set avoids queuing work while the form is closing.
                if (showSentImages && cancel == false)
                {
                    BeginInvoke(dd,param);
                }
                if (++imageIndex == gbdArray.Length)
                    imageIndex = 0;
                // The target delay is re-read every pass, so trackbar moves take effect at once.
                // The result is clamped so that a correction larger than the target gives 0 rather
                // than a negative sleep.
                sleepDelay = newSleepDelay - correctionSleepDelay;
                if (sleepDelay<0)
                {
                    sleepDelay = 0;
                }
                loopsPerMeasurement = newLoopsPerMeasurement;
                if (sleepDelay>0)
                {
                    System.Threading.Thread.Sleep(sleepDelay);
                }
                if (loopCount>=loopsPerMeasurement)
                {
                    ts = stopwatch2.Elapsed;
                    stopwatch2.Reset();
                    loopCount = 0;
                    elapsedTime = ts.TotalSeconds;
                    measuredFramesPerSec = loopsPerMeasurement / elapsedTime;
                    // Uses the Milliseconds component of the elapsed span. For example, with
                    // sleepDelay 10 and 20 loops taking 260 ms, 260 / 20 - 10 = 3 ms of overhead,
                    // so the next passes sleep 7 ms.
                    correctionSleepDelay = (ts.Milliseconds / loopsPerMeasurement) - sleepDelay;
                    if (correctionSleepDelay<0)
                    {
                        correctionSleepDelay = 0;
                    }                                   
                }                
            }
            cancel = false;
            loopActive = false;
        }

        private void trkSendRate_Scroll(object sender, EventArgs e)
        {
            UpdateSendRate();
        }

        private void UpdateSendRate()
        {
            // The 0–300 trackbar maps to a logarithmic rate of 10^(value/100): 0 gives 1, 100
            // gives 10 and 300 gives 1000 frames/s. The delay is truncated, so 250 gives 316.23
            // frames/s and a 1000 / 316.23 = 3 ms delay.
            sendRate = Math.Pow(10, (Convert.ToDouble(trkSendRate.Value)/100));
            newSleepDelay = (int)(1000 / sendRate);
            tbSleepDelay.Text = newSleepDelay.ToString();
            tbSendRate.Text = sendRate.ToString("0.00");
        }

        /// <summary>
        /// Runs on the UI thread and reads the rate through the locking property, so it never
        /// touches the send thread's field directly.
        /// </summary>
        private void tmrUpdate_Tick(object sender, EventArgs e)
        {
            tbMeasured.Text = measuredFramesPerSec.ToString();
            tbMeasured.Refresh();
        }
        
        private delegate void DisplayImageDelType(Bitmap bm);

        /// <summary>
        /// Always reached through BeginInvoke, so it runs on the UI thread as the PictureBox
        /// requires.
        /// </summary>
        private void DisplayImage(Bitmap bm)
        {
            pbSentImage.Image = bm;
            pbSentImage.Refresh();
        }
 
        private delegate void CloseFormDel();

        /// <summary>
        /// May be called from another thread. BeginInvoke moves ShutDown onto the UI thread and
        /// returns without waiting for it.
        /// </summary>
        public void CloseForm()
        {
            CloseFormDel dd = new CloseFormDel(ShutDown);
            BeginInvoke(dd);
        }

        /// <summary>
        /// Blocks the UI thread in 100 ms steps until the send loop clears cancel, then closes. By
        /// then loopActive is false, so OnFormClosing has nothing to stop.
        /// </summary>
        private void ShutDown()
        {
            if (loopActive)
            {
                cancel = true;
                while (cancel)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            Close();
        }

        /// <summary>
        /// The loop notices cancel at its next pass. The button state changes at once, but a new
        /// Start is refused until loopActive clears.
        /// </summary>
        private void btnStopSending_Click(object sender, EventArgs e)
        {
            cancel = true;
            btnStartSending.Enabled = true;
            btnStopSending.Enabled = false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The send loop does not outlive its window.
            if (loopActive)
                cancel = true;
            base.OnFormClosing(e);
        }

        private void cbShowSentImages_CheckedChanged(object sender, EventArgs e)
        {
            showSentImages = cbShowSentImages.Checked;
        }
    }
}
