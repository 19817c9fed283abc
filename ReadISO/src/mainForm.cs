/*
 * Shows live video from a USB image sensor and lets the user adjust its LEDs, gain, exposure and
 * pixel clock. libusbK hot-plug notices arrive as window messages in WndProc, and OnHotPlugInvoked
 * creates or destroys the single SyroVik object `usb` that every hardware call goes through.
 * StartStreamRead rebuilds the bitmaps if needed, programs the sensor, and runs ISOStreamStart on
 * a background thread. It then enables two timers: one copies the newest 24bpp frame into one of
 * two alternating bitmaps, and the other shows the byte count and the transfer rate. Both timers
 * and every control handler use `usb`, so a device removal stops the timers before the object is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using libusbK;

namespace SeltaRel
{
	public class mainForm : System.Windows.Forms.Form
	{
		#region Constants

		private const int WM_USER = 0x0400;

		// Mono posts its own messages from WM_USER to WM_USER + 5 (WM_USER + 1 on each mouse enter).
		private const int WM_USER_HOT_BASE = WM_USER + 0x100;
		/// <summary>
		/// Removal is posted as the base message and arrival as base + 1, because HotK is given
		/// WM_USER_HOT_BASE as its user message; WndProc tests for these two values.
		/// </summary>
		private const int WM_USER_HOT_REMOVAL = WM_USER_HOT_BASE;
		private const int WM_USER_HOT_ARRIVAL = WM_USER_HOT_BASE + 1;

		/// <summary>
		/// Loaded into the width and height boxes by the constructor, so the first bitmaps are
		/// built at 1200 x 1200.
		/// </summary>
		private const int DEFAULT_VIDEO_WIDTH = 1200;
		private const int DEFAULT_VIDEO_HEIGHT = 1200;

		/// <summary>
		/// Index into the pixel clock description list; the list must hold at least eight entries,
		/// or setting SelectedIndex in mainForm_Load throws.
		/// </summary>
		private const int DEFAULT_PIXEL_CLOCK_FREQUENCY_INDEX = 7;

		/// <summary>
		/// Written to the gain box each time InitializeImageSensor runs, which replaces whatever
		/// gain the user chose before the stream started.
		/// </summary>
		public const int DEFAULT_GAIN = 50;

		#endregion

		private System.ComponentModel.IContainer components;

		#region Private Member Variables

		// USB object
		private SyroVik usb;

		// input video parameters
		//
		// 'frameDelimiter' is a unique sequence of bytes that is guaranteed to
		//  not exist in the video data of a valid 'frame'.
		//
		// width
		// height
		//
		private VideoParameters videoParams; 

		// image double buffer
		private System.Drawing.Bitmap bmap1;
		private System.Drawing.Bitmap bmap2;
		/// <summary>
		/// Chooses which bitmap the next frame is written into; tmrUpdateImage_Tick flips it after
		/// every frame it shows.
		/// </summary>
		private bool useBitmap1;
		/// <summary>
		/// Covers the whole bitmap, so LockBits exposes every row for the flat copy.
		/// </summary>
		private Rectangle rectBmap; 
		private Point ptTopLeft;
		private byte[] buffer; // image buffer for image of 'size' bytes

		// hot plug variables
		private HotK mHotK;		
		/// <summary>
		/// Filled in mainForm_Load before HotK is constructed, so the notices target this window's
		/// handle.
		/// </summary>
		private KHOT_PARAMS mHotParams;

		// stopwatch to calculate byte rate
		private Stopwatch sw1;

		/// <summary>
		/// Byte total at the last rate update; tmrUpdate_Tick divides the growth since then by the
		/// elapsed time.
		/// </summary>
		private ulong lastByteCount;
		/// <summary>
		/// Ticks left before the next rate update; it counts down only on ticks where the byte
		/// count was read.
		/// </summary>
		private int tickSpan;

		private Button btnResetByteCount;
		private Button btnGetDeviceList;

		private TextBox tbDeviceList;
		private TextBox tbStreamRead;
		private Button btnStartStreamRead;
		private Button btnStopStreamRead;
		private TextBox tbNumBytesRead;
		private System.Windows.Forms.Timer tmrUpdate;
		private Label label1;
		private Label label2;
		private TextBox tbRate;
		private GroupBox gbUsbCtrls;
		private Panel pnlImage;
		private System.Windows.Forms.Timer tmrUpdateImage;
		private PictureBox pbImage;
		private Button btnSaveImage;
		private GroupBox ledBrightnessGroupBox;
		private NumericUpDown F1LedBrightness;
		private Label label3;
		private NumericUpDown F2LedBrightness;
		private Label label4;
		private NumericUpDown F3LedBrightness;
		private Label label5;
		private NumericUpDown whiteLedBrightness;
		private Label label6;
		private GroupBox groupBox2;
		private NumericUpDown globalGain;
		private GroupBox groupBox3;
		private Label label8;
		private Label label7;
		private NumericUpDown imageSizeHeight;
		private NumericUpDown imageSizeWidth;
		private RichTextBox richTextBox1;
		private TextBox imageSavePath;
		private GroupBox groupBox4;
		private Label label10;
		private GroupBox groupBox1;
		private NumericUpDown exposureUpDown;
		private GroupBox groupBox5;
		private Label applicationVersion;
		private Label syroVikVersion;
		private Button helpButton;
		private ComboBox pixelClockFrequencySelection;
		private Label label11;
		private TextBox pixelClockFrequency;
		private TextBox framesPerSecond;
		private Label label12;
		private GroupBox groupBox6;

		/// <summary>
		/// Kept in sync with the combo box and applied to the sensor at each stream start.
		/// </summary>
		private int pixelClockFrequencyIndex = DEFAULT_PIXEL_CLOCK_FREQUENCY_INDEX;

		/// <summary>
		/// While true, InitializeVideoParameters keeps the current bitmaps; it is cleared on each
		/// device arrival and removal.
		/// </summary>
		private bool videoParamsAlreadyInitialized = false;

		// frame rate calculation stuff
		private BufferedFrameRateCalculator bufferedFrameRateCalculator; 

		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The container owns both timers, so disposing it stops and frees them.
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
			this.btnGetDeviceList = new System.Windows.Forms.Button();
			this.tbDeviceList = new System.Windows.Forms.TextBox();
			this.tbStreamRead = new System.Windows.Forms.TextBox();
			this.btnStartStreamRead = new System.Windows.Forms.Button();
			this.btnStopStreamRead = new System.Windows.Forms.Button();
			this.tbNumBytesRead = new System.Windows.Forms.TextBox();
			this.tmrUpdate = new System.Windows.Forms.Timer(this.components);
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.tbRate = new System.Windows.Forms.TextBox();
			this.gbUsbCtrls = new System.Windows.Forms.GroupBox();
			this.label12 = new System.Windows.Forms.Label();
			this.pixelClockFrequency = new System.Windows.Forms.TextBox();
			this.framesPerSecond = new System.Windows.Forms.TextBox();
			this.label11 = new System.Windows.Forms.Label();
			this.btnResetByteCount = new System.Windows.Forms.Button();
			this.pnlImage = new System.Windows.Forms.Panel();
			this.pbImage = new System.Windows.Forms.PictureBox();
			this.tmrUpdateImage = new System.Windows.Forms.Timer(this.components);
			this.btnSaveImage = new System.Windows.Forms.Button();
			this.ledBrightnessGroupBox = new System.Windows.Forms.GroupBox();
			this.whiteLedBrightness = new System.Windows.Forms.NumericUpDown();
			this.label6 = new System.Windows.Forms.Label();
			this.F3LedBrightness = new System.Windows.Forms.NumericUpDown();
			this.label5 = new System.Windows.Forms.Label();
			this.F2LedBrightness = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			this.F1LedBrightness = new System.Windows.Forms.NumericUpDown();
			this.label3 = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.globalGain = new System.Windows.Forms.NumericUpDown();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.richTextBox1 = new System.Windows.Forms.RichTextBox();
			this.label8 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.imageSizeHeight = new System.Windows.Forms.NumericUpDown();
			this.imageSizeWidth = new System.Windows.Forms.NumericUpDown();
			this.pixelClockFrequencySelection = new System.Windows.Forms.ComboBox();
			this.imageSavePath = new System.Windows.Forms.TextBox();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.label10 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.exposureUpDown = new System.Windows.Forms.NumericUpDown();
			this.groupBox5 = new System.Windows.Forms.GroupBox();
			this.helpButton = new System.Windows.Forms.Button();
			this.syroVikVersion = new System.Windows.Forms.Label();
			this.applicationVersion = new System.Windows.Forms.Label();
			this.groupBox6 = new System.Windows.Forms.GroupBox();
			this.gbUsbCtrls.SuspendLayout();
			this.pnlImage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
			this.ledBrightnessGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.whiteLedBrightness)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.F3LedBrightness)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.F2LedBrightness)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.F1LedBrightness)).BeginInit();
			this.groupBox2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.globalGain)).BeginInit();
			this.groupBox3.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.imageSizeHeight)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.imageSizeWidth)).BeginInit();
			this.groupBox4.SuspendLayout();
			this.groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.exposureUpDown)).BeginInit();
			this.groupBox5.SuspendLayout();
			this.groupBox6.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnGetDeviceList
			// 
			this.btnGetDeviceList.Location = new System.Drawing.Point(4, 35);
			this.btnGetDeviceList.Margin = new System.Windows.Forms.Padding(2);
			this.btnGetDeviceList.Name = "btnGetDeviceList";
			this.btnGetDeviceList.Size = new System.Drawing.Size(121, 27);
			this.btnGetDeviceList.TabIndex = 3;
			this.btnGetDeviceList.Text = "Get Device List";
			this.btnGetDeviceList.UseVisualStyleBackColor = true;
			this.btnGetDeviceList.Click += new System.EventHandler(this.btnGetDeviceList_Click);
			// 
			// tbDeviceList
			// 
			this.tbDeviceList.Location = new System.Drawing.Point(131, 16);
			this.tbDeviceList.Margin = new System.Windows.Forms.Padding(2);
			this.tbDeviceList.Multiline = true;
			this.tbDeviceList.Name = "tbDeviceList";
			this.tbDeviceList.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbDeviceList.Size = new System.Drawing.Size(231, 58);
			this.tbDeviceList.TabIndex = 4;
			// 
			// tbStreamRead
			// 
			this.tbStreamRead.Location = new System.Drawing.Point(131, 83);
			this.tbStreamRead.Margin = new System.Windows.Forms.Padding(2);
			this.tbStreamRead.Multiline = true;
			this.tbStreamRead.Name = "tbStreamRead";
			this.tbStreamRead.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbStreamRead.Size = new System.Drawing.Size(231, 56);
			this.tbStreamRead.TabIndex = 9;
			// 
			// btnStartStreamRead
			// 
			this.btnStartStreamRead.Location = new System.Drawing.Point(4, 83);
			this.btnStartStreamRead.Margin = new System.Windows.Forms.Padding(2);
			this.btnStartStreamRead.Name = "btnStartStreamRead";
			this.btnStartStreamRead.Size = new System.Drawing.Size(121, 25);
			this.btnStartStreamRead.TabIndex = 8;
			this.btnStartStreamRead.Text = "Start Stream Read";
			this.btnStartStreamRead.UseVisualStyleBackColor = true;
			this.btnStartStreamRead.Click += new System.EventHandler(this.btnStartStreamRead_Click);
			// 
			// btnStopStreamRead
			// 
			this.btnStopStreamRead.Location = new System.Drawing.Point(6, 112);
			this.btnStopStreamRead.Margin = new System.Windows.Forms.Padding(2);
			this.btnStopStreamRead.Name = "btnStopStreamRead";
			this.btnStopStreamRead.Size = new System.Drawing.Size(121, 24);
			this.btnStopStreamRead.TabIndex = 10;
			this.btnStopStreamRead.Text = "Stop Stream Read";
			this.btnStopStreamRead.UseVisualStyleBackColor = true;
			this.btnStopStreamRead.Click += new System.EventHandler(this.btnStopStreamRead_Click);
			// 
			// tbNumBytesRead
			// 
			this.tbNumBytesRead.Location = new System.Drawing.Point(172, 147);
			this.tbNumBytesRead.Margin = new System.Windows.Forms.Padding(2);
			this.tbNumBytesRead.Name = "tbNumBytesRead";
			this.tbNumBytesRead.ReadOnly = true;
			this.tbNumBytesRead.Size = new System.Drawing.Size(156, 20);
			this.tbNumBytesRead.TabIndex = 11;
			// 
			// tmrUpdate
			// 
			this.tmrUpdate.Tick += new System.EventHandler(this.tmrUpdate_Tick);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(136, 150);
			this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(33, 13);
			this.label1.TabIndex = 14;
			this.label1.Text = "Bytes";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(136, 174);
			this.label2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(65, 13);
			this.label2.TabIndex = 16;
			this.label2.Text = "Rate (MB/s)";
			// 
			// tbRate
			// 
			this.tbRate.Location = new System.Drawing.Point(202, 172);
			this.tbRate.Margin = new System.Windows.Forms.Padding(2);
			this.tbRate.Name = "tbRate";
			this.tbRate.ReadOnly = true;
			this.tbRate.Size = new System.Drawing.Size(125, 20);
			this.tbRate.TabIndex = 15;
			// 
			// gbUsbCtrls
			// 
			this.gbUsbCtrls.Controls.Add(this.label12);
			this.gbUsbCtrls.Controls.Add(this.pixelClockFrequency);
			this.gbUsbCtrls.Controls.Add(this.framesPerSecond);
			this.gbUsbCtrls.Controls.Add(this.label11);
			this.gbUsbCtrls.Controls.Add(this.btnResetByteCount);
			this.gbUsbCtrls.Controls.Add(this.label2);
			this.gbUsbCtrls.Controls.Add(this.tbRate);
			this.gbUsbCtrls.Controls.Add(this.label1);
			this.gbUsbCtrls.Controls.Add(this.tbNumBytesRead);
			this.gbUsbCtrls.Controls.Add(this.btnStopStreamRead);
			this.gbUsbCtrls.Controls.Add(this.tbStreamRead);
			this.gbUsbCtrls.Controls.Add(this.btnStartStreamRead);
			this.gbUsbCtrls.Controls.Add(this.tbDeviceList);
			this.gbUsbCtrls.Controls.Add(this.btnGetDeviceList);
			this.gbUsbCtrls.Enabled = false;
			this.gbUsbCtrls.Location = new System.Drawing.Point(9, 168);
			this.gbUsbCtrls.Margin = new System.Windows.Forms.Padding(2);
			this.gbUsbCtrls.Name = "gbUsbCtrls";
			this.gbUsbCtrls.Padding = new System.Windows.Forms.Padding(2);
			this.gbUsbCtrls.Size = new System.Drawing.Size(377, 252);
			this.gbUsbCtrls.TabIndex = 17;
			this.gbUsbCtrls.TabStop = false;
			// 
			// label12
			// 
			this.label12.AutoSize = true;
			this.label12.Location = new System.Drawing.Point(41, 224);
			this.label12.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(128, 13);
			this.label12.TabIndex = 28;
			this.label12.Text = "Image Sensor Frequency:";
			// 
			// pixelClockFrequency
			// 
			this.pixelClockFrequency.Location = new System.Drawing.Point(177, 221);
			this.pixelClockFrequency.Name = "pixelClockFrequency";
			this.pixelClockFrequency.ReadOnly = true;
			this.pixelClockFrequency.Size = new System.Drawing.Size(100, 20);
			this.pixelClockFrequency.TabIndex = 27;
			// 
			// framesPerSecond
			// 
			this.framesPerSecond.Location = new System.Drawing.Point(177, 197);
			this.framesPerSecond.Name = "framesPerSecond";
			this.framesPerSecond.ReadOnly = true;
			this.framesPerSecond.Size = new System.Drawing.Size(100, 20);
			this.framesPerSecond.TabIndex = 26;
			// 
			// label11
			// 
			this.label11.AutoSize = true;
			this.label11.Location = new System.Drawing.Point(69, 201);
			this.label11.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(100, 13);
			this.label11.TabIndex = 25;
			this.label11.Text = "Frames per second:";
			// 
			// btnResetByteCount
			// 
			this.btnResetByteCount.Location = new System.Drawing.Point(6, 165);
			this.btnResetByteCount.Margin = new System.Windows.Forms.Padding(2);
			this.btnResetByteCount.Name = "btnResetByteCount";
			this.btnResetByteCount.Size = new System.Drawing.Size(121, 22);
			this.btnResetByteCount.TabIndex = 17;
			this.btnResetByteCount.Text = "Reset Byte Count";
			this.btnResetByteCount.UseVisualStyleBackColor = true;
			this.btnResetByteCount.Click += new System.EventHandler(this.btnResetByteCount_Click);
			// 
			// pnlImage
			// 
			this.pnlImage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pnlImage.AutoScroll = true;
			this.pnlImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.pnlImage.Controls.Add(this.pbImage);
			this.pnlImage.Location = new System.Drawing.Point(410, 10);
			this.pnlImage.Margin = new System.Windows.Forms.Padding(2);
			this.pnlImage.Name = "pnlImage";
			this.pnlImage.Size = new System.Drawing.Size(671, 734);
			this.pnlImage.TabIndex = 18;
			// 
			// pbImage
			// 
			this.pbImage.Location = new System.Drawing.Point(0, 0);
			this.pbImage.Margin = new System.Windows.Forms.Padding(2);
			this.pbImage.Name = "pbImage";
			this.pbImage.Size = new System.Drawing.Size(667, 832);
			this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.pbImage.TabIndex = 1;
			this.pbImage.TabStop = false;
			// 
			// tmrUpdateImage
			// 
			this.tmrUpdateImage.Interval = 10;
			this.tmrUpdateImage.Tick += new System.EventHandler(this.tmrUpdateImage_Tick);
			// 
			// btnSaveImage
			// 
			this.btnSaveImage.Location = new System.Drawing.Point(267, 12);
			this.btnSaveImage.Margin = new System.Windows.Forms.Padding(2);
			this.btnSaveImage.Name = "btnSaveImage";
			this.btnSaveImage.Size = new System.Drawing.Size(94, 28);
			this.btnSaveImage.TabIndex = 19;
			this.btnSaveImage.Text = "Save Image";
			this.btnSaveImage.UseVisualStyleBackColor = true;
			this.btnSaveImage.Click += new System.EventHandler(this.btnSaveImage_Click);
			// 
			// ledBrightnessGroupBox
			// 
			this.ledBrightnessGroupBox.Controls.Add(this.whiteLedBrightness);
			this.ledBrightnessGroupBox.Controls.Add(this.label6);
			this.ledBrightnessGroupBox.Controls.Add(this.F3LedBrightness);
			this.ledBrightnessGroupBox.Controls.Add(this.label5);
			this.ledBrightnessGroupBox.Controls.Add(this.F2LedBrightness);
			this.ledBrightnessGroupBox.Controls.Add(this.label4);
			this.ledBrightnessGroupBox.Controls.Add(this.F1LedBrightness);
			this.ledBrightnessGroupBox.Controls.Add(this.label3);
			this.ledBrightnessGroupBox.Location = new System.Drawing.Point(10, 485);
			this.ledBrightnessGroupBox.Name = "ledBrightnessGroupBox";
			this.ledBrightnessGroupBox.Size = new System.Drawing.Size(168, 226);
			this.ledBrightnessGroupBox.TabIndex = 20;
			this.ledBrightnessGroupBox.TabStop = false;
			this.ledBrightnessGroupBox.Text = "LED Brightness (0 - 255)";
			// 
			// whiteLedBrightness
			// 
			this.whiteLedBrightness.Location = new System.Drawing.Point(65, 169);
			this.whiteLedBrightness.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.whiteLedBrightness.Name = "whiteLedBrightness";
			this.whiteLedBrightness.Size = new System.Drawing.Size(65, 20);
			this.whiteLedBrightness.TabIndex = 27;
			this.whiteLedBrightness.ValueChanged += new System.EventHandler(this.whiteLedBrightness_ValueChanged);
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(8, 172);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(49, 13);
			this.label6.TabIndex = 26;
			this.label6.Text = "WHITE :";
			// 
			// F3LedBrightness
			// 
			this.F3LedBrightness.Location = new System.Drawing.Point(65, 123);
			this.F3LedBrightness.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.F3LedBrightness.Name = "F3LedBrightness";
			this.F3LedBrightness.Size = new System.Drawing.Size(65, 20);
			this.F3LedBrightness.TabIndex = 25;
			this.F3LedBrightness.ValueChanged += new System.EventHandler(this.F3LedBrightness_ValueChanged);
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(32, 126);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(25, 13);
			this.label5.TabIndex = 24;
			this.label5.Text = "F3 :";
			// 
			// F2LedBrightness
			// 
			this.F2LedBrightness.Location = new System.Drawing.Point(65, 79);
			this.F2LedBrightness.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.F2LedBrightness.Name = "F2LedBrightness";
			this.F2LedBrightness.Size = new System.Drawing.Size(65, 20);
			this.F2LedBrightness.TabIndex = 23;
			this.F2LedBrightness.ValueChanged += new System.EventHandler(this.F2LedBrightness_ValueChanged);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(32, 82);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(25, 13);
			this.label4.TabIndex = 22;
			this.label4.Text = "F2 :";
			// 
			// F1LedBrightness
			// 
			this.F1LedBrightness.Location = new System.Drawing.Point(65, 35);
			this.F1LedBrightness.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.F1LedBrightness.Name = "F1LedBrightness";
			this.F1LedBrightness.Size = new System.Drawing.Size(65, 20);
			this.F1LedBrightness.TabIndex = 21;
			this.F1LedBrightness.ValueChanged += new System.EventHandler(this.F1LedBrightness_ValueChanged);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(32, 38);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(25, 13);
			this.label3.TabIndex = 0;
			this.label3.Text = "F1 :";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.globalGain);
			this.groupBox2.Location = new System.Drawing.Point(9, 429);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(169, 53);
			this.groupBox2.TabIndex = 21;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Image Sensor Global Gain";
			// 
			// globalGain
			// 
			this.globalGain.Location = new System.Drawing.Point(16, 20);
			this.globalGain.Maximum = new decimal(new int[] {
            777,
            0,
            0,
            0});
			this.globalGain.Name = "globalGain";
			this.globalGain.Size = new System.Drawing.Size(78, 20);
			this.globalGain.TabIndex = 22;
			this.globalGain.ValueChanged += new System.EventHandler(this.globalGain_ValueChanged);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.richTextBox1);
			this.groupBox3.Controls.Add(this.label8);
			this.groupBox3.Controls.Add(this.label7);
			this.groupBox3.Controls.Add(this.imageSizeHeight);
			this.groupBox3.Controls.Add(this.imageSizeWidth);
			this.groupBox3.Location = new System.Drawing.Point(185, 485);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(201, 167);
			this.groupBox3.TabIndex = 22;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Image Frame Size (pixels)";
			// 
			// richTextBox1
			// 
			this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.richTextBox1.Location = new System.Drawing.Point(13, 21);
			this.richTextBox1.Name = "richTextBox1";
			this.richTextBox1.ReadOnly = true;
			this.richTextBox1.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
			this.richTextBox1.Size = new System.Drawing.Size(155, 88);
			this.richTextBox1.TabIndex = 23;
			this.richTextBox1.Text = "To change the image frame size and/or image sensor frequency, start the applicati" +
    "on with the USB cable unplugged, change width/height and then press \'Start Strea" +
    "m Read\'.";
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(15, 142);
			this.label8.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(39, 13);
			this.label8.TabIndex = 24;
			this.label8.Text = "height:";
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(15, 116);
			this.label7.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(35, 13);
			this.label7.TabIndex = 23;
			this.label7.Text = "width:";
			// 
			// imageSizeHeight
			// 
			this.imageSizeHeight.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.imageSizeHeight.Location = new System.Drawing.Point(80, 136);
			this.imageSizeHeight.Maximum = new decimal(new int[] {
            1900,
            0,
            0,
            0});
			this.imageSizeHeight.Minimum = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.imageSizeHeight.Name = "imageSizeHeight";
			this.imageSizeHeight.Size = new System.Drawing.Size(78, 20);
			this.imageSizeHeight.TabIndex = 23;
			this.imageSizeHeight.Value = new decimal(new int[] {
            500,
            0,
            0,
            0});
			// 
			// imageSizeWidth
			// 
			this.imageSizeWidth.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.imageSizeWidth.Location = new System.Drawing.Point(80, 111);
			this.imageSizeWidth.Maximum = new decimal(new int[] {
            1900,
            0,
            0,
            0});
			this.imageSizeWidth.Minimum = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.imageSizeWidth.Name = "imageSizeWidth";
			this.imageSizeWidth.Size = new System.Drawing.Size(78, 20);
			this.imageSizeWidth.TabIndex = 23;
			this.imageSizeWidth.Value = new decimal(new int[] {
            500,
            0,
            0,
            0});
			// 
			// pixelClockFrequencySelection
			// 
			this.pixelClockFrequencySelection.FormattingEnabled = true;
			this.pixelClockFrequencySelection.Location = new System.Drawing.Point(21, 19);
			this.pixelClockFrequencySelection.Name = "pixelClockFrequencySelection";
			this.pixelClockFrequencySelection.Size = new System.Drawing.Size(146, 21);
			this.pixelClockFrequencySelection.TabIndex = 25;
			this.pixelClockFrequencySelection.SelectedIndexChanged += new System.EventHandler(this.pixelClockFrequencySelection_SelectedIndexChanged);
			// 
			// imageSavePath
			// 
			this.imageSavePath.Location = new System.Drawing.Point(21, 138);
			this.imageSavePath.Name = "imageSavePath";
			this.imageSavePath.Size = new System.Drawing.Size(350, 20);
			this.imageSavePath.TabIndex = 23;
			this.imageSavePath.Text = "savedImage.bmp";
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.label10);
			this.groupBox4.Controls.Add(this.btnSaveImage);
			this.groupBox4.Location = new System.Drawing.Point(10, 90);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(376, 76);
			this.groupBox4.TabIndex = 24;
			this.groupBox4.TabStop = false;
			// 
			// label10
			// 
			this.label10.AutoSize = true;
			this.label10.Location = new System.Drawing.Point(13, 21);
			this.label10.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(232, 13);
			this.label10.TabIndex = 15;
			this.label10.Text = "Path of file to save (default is working directory):";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.exposureUpDown);
			this.groupBox1.Location = new System.Drawing.Point(185, 429);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(201, 53);
			this.groupBox1.TabIndex = 23;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Exposure";
			// 
			// exposureUpDown
			// 
			this.exposureUpDown.Location = new System.Drawing.Point(16, 20);
			this.exposureUpDown.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.exposureUpDown.Name = "exposureUpDown";
			this.exposureUpDown.Size = new System.Drawing.Size(78, 20);
			this.exposureUpDown.TabIndex = 22;
			this.exposureUpDown.ValueChanged += new System.EventHandler(this.exposure_ValueChanged);
			// 
			// groupBox5
			// 
			this.groupBox5.Controls.Add(this.helpButton);
			this.groupBox5.Controls.Add(this.syroVikVersion);
			this.groupBox5.Controls.Add(this.applicationVersion);
			this.groupBox5.Location = new System.Drawing.Point(10, 5);
			this.groupBox5.Name = "groupBox5";
			this.groupBox5.Size = new System.Drawing.Size(376, 92);
			this.groupBox5.TabIndex = 25;
			this.groupBox5.TabStop = false;
			this.groupBox5.Text = "Application/Version";
			// 
			// helpButton
			// 
			this.helpButton.Location = new System.Drawing.Point(286, 51);
			this.helpButton.Name = "helpButton";
			this.helpButton.Size = new System.Drawing.Size(75, 23);
			this.helpButton.TabIndex = 2;
			this.helpButton.Text = "Help";
			this.helpButton.UseVisualStyleBackColor = true;
			this.helpButton.Click += new System.EventHandler(this.helpButton_Click);
			// 
			// syroVikVersion
			// 
			this.syroVikVersion.AutoSize = true;
			this.syroVikVersion.Location = new System.Drawing.Point(13, 56);
			this.syroVikVersion.Name = "syroVikVersion";
			this.syroVikVersion.Size = new System.Drawing.Size(147, 13);
			this.syroVikVersion.TabIndex = 1;
			this.syroVikVersion.Text = "SyroVik.DLL, vYY.MM.DD.";
			// 
			// applicationVersion
			// 
			this.applicationVersion.AutoSize = true;
			this.applicationVersion.Location = new System.Drawing.Point(13, 26);
			this.applicationVersion.Name = "applicationVersion";
			this.applicationVersion.Size = new System.Drawing.Size(212, 13);
			this.applicationVersion.TabIndex = 0;
			this.applicationVersion.Text = "ReadISO Application version: vYY.MM.DD.";
			// 
			// groupBox6
			// 
			this.groupBox6.Controls.Add(this.pixelClockFrequencySelection);
			this.groupBox6.Location = new System.Drawing.Point(186, 659);
			this.groupBox6.Name = "groupBox6";
			this.groupBox6.Size = new System.Drawing.Size(200, 52);
			this.groupBox6.TabIndex = 26;
			this.groupBox6.TabStop = false;
			this.groupBox6.Text = "Select image sensor frequency";
			// 
			// mainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1085, 748);
			this.Controls.Add(this.groupBox6);
			this.Controls.Add(this.groupBox5);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.imageSavePath);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.ledBrightnessGroupBox);
			this.Controls.Add(this.pnlImage);
			this.Controls.Add(this.gbUsbCtrls);
			this.Controls.Add(this.groupBox4);
			this.Margin = new System.Windows.Forms.Padding(2);
			this.Name = "mainForm";
			this.Text = "Read ISO";
			this.Load += new System.EventHandler(this.mainForm_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.mainForm_FormClosing);
			this.gbUsbCtrls.ResumeLayout(false);
			this.gbUsbCtrls.PerformLayout();
			this.pnlImage.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
			this.ledBrightnessGroupBox.ResumeLayout(false);
			this.ledBrightnessGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.whiteLedBrightness)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.F3LedBrightness)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.F2LedBrightness)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.F1LedBrightness)).EndInit();
			this.groupBox2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.globalGain)).EndInit();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.imageSizeHeight)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.imageSizeWidth)).EndInit();
			this.groupBox4.ResumeLayout(false);
			this.groupBox4.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.exposureUpDown)).EndInit();
			this.groupBox5.ResumeLayout(false);
			this.groupBox5.PerformLayout();
			this.groupBox6.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public mainForm()
		{
			InitializeComponent();

			// These assignments run before InitializeVideoParameters reads the boxes; 1200 lies
			// within the 100–1900 range set in the designer.
			imageSizeWidth.Value = DEFAULT_VIDEO_WIDTH;
			imageSizeHeight.Value = DEFAULT_VIDEO_HEIGHT;

			InitializeVideoParameters();

			// instantiate frame rate calculator
			bufferedFrameRateCalculator = new BufferedFrameRateCalculator(5);
		}

		#region Callbacks, Event Handlers
		private void mainForm_Load(object sender, EventArgs e)
		{
			// The "*" interface pattern lets every device reach OnHotPlugInvoked, which then
			// filters by vendor ID.
			mHotParams.PatternMatch.DeviceInterfaceGUID = "*";
			mHotParams.UserHwnd = Handle;
			mHotParams.UserMessage = WM_USER_HOT_BASE;
			// With PLUG_ALL_ON_INIT, devices already attached at startup are also reported as
			// arrivals. Because the notices are posted, WndProc handles them only after this
			// handler returns and the message loop runs.
			mHotParams.Flags = KHOT_FLAG.PLUG_ALL_ON_INIT;
			mHotParams.Flags |= KHOT_FLAG.POST_USER_MESSAGE;
			mHotK = new HotK(ref mHotParams);

			// Controls stay disabled until an arrival creates `usb`, because their handlers call
			// it without a null check.
			EnableControls(false);

			LoadPixelClockFrequencySelectionComboBox();
			// Setting SelectedIndex raises SelectedIndexChanged, which writes the same index back
			// and traces it.
			pixelClockFrequencySelection.SelectedIndex = pixelClockFrequencyIndex; 

			// setup ranges for image sensors controls
			//
			exposureUpDown.Minimum = 0;
			// These limits replace the designer's maximums (255 and 777), so the sensor's limits
			// decide the valid range.
			exposureUpDown.Maximum = SyroVik.MAX_IMAGE_SENSOR_EXPOSURE;

			globalGain.Minimum = 0;
			globalGain.Maximum = SyroVik.MAX_GLOBAL_GAIN_PARAMETER_VALUE;


			// set version display (use 'executable' version info)
			//
			string appName = Process.GetCurrentProcess().MainModule.ModuleName;
			// GetVersionInfo resolves a bare file name against the working directory and throws if
			// the file is not found there; the same holds for "SyroVik.dll" below.
			FileVersionInfo appVersionInfo = FileVersionInfo.GetVersionInfo(appName);
			string appLabel =
	string.Format(appVersionInfo.FileDescription + ".EXE, version: " + appVersionInfo.FileVersion);
			applicationVersion.Text = appLabel;

			// use dll version info
			//
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo("SyroVik.dll");
			string versionLabel = string.Format(versionInfo.FileDescription + ".DLL, version: " + versionInfo.FileVersion);
			syroVikVersion.Text = versionLabel; 
		} 
		
		private void InitializeVideoParameters()
		{
			// Bitmaps are built only once per connection; the flag is cleared on arrival and on
			// removal, so a new width or height takes effect only after a reconnect.
			if (!videoParamsAlreadyInitialized)
			{
				// instantiate video parameters
				//
				videoParams = new VideoParameters(); 

				videoParams.frameDelimiter = new byte[] { 0x01, 0xFE, 0x00, 0xFF };
				videoParams.width = (int)imageSizeWidth.Value;
				videoParams.height = (int)imageSizeHeight.Value;
				// Both bitmaps must match the frame size, because each tick copies a flat buffer
				// straight into them. With widths that are multiples of 100, each row (width * 3
				// bytes) is a multiple of 4, so bitmap rows carry no padding. For example, 1200 x
				// 1200 gives 3600-byte rows and a 4,320,000-byte frame. The pair made for an earlier
				// connection is let go first.
				pbImage.Image = null;
				// The pair made for an earlier connection is disposed only after pbImage stops
				// pointing at it.
				if (bmap1 != null) bmap1.Dispose();
				if (bmap2 != null) bmap2.Dispose();
				bmap1 = new Bitmap(videoParams.width, videoParams.height, PixelFormat.Format24bppRgb);
				bmap2 = new Bitmap(videoParams.width, videoParams.height, PixelFormat.Format24bppRgb);
				useBitmap1 = true; 

				ptTopLeft = new Point(0, 0);
				rectBmap = new Rectangle(ptTopLeft, bmap1.Size);

				videoParamsAlreadyInitialized = true; 
			}
		}

		private void btnGetDeviceList_Click(object sender, EventArgs e)
		{
			// `usb` is null whenever no matching device is attached.
			if (usb == null)
			{
				tbDeviceList.Text = "Can not get device list" + Environment.NewLine +
					"USB object is null.";
				return; 
			}

			List<string> list = usb.GetDeviceDescriptionList();
			tbDeviceList.Clear(); 
			for (int i = 0; i < list.Count; i++)
			{
				tbDeviceList.AppendText(list[i] + Environment.NewLine);
			}
		}

		private void btnStartStreamRead_Click(object sender, EventArgs e)
		{
			StartStreamRead(); 
		}

		private void StartStreamRead()
		{
			// Bitmaps are built before sensor setup and the transfer thread start, so the image
			// timer never ticks against a missing or old-sized bitmap.
			InitializeVideoParameters(); 

			InitializeImageSensor(); 

			// ManagedThreadId is already set on a thread that has not started, so it can be logged
			// before Start.
			Thread isoThread = new Thread(new ThreadStart(() => usb.ISOStreamStart()));

			// StartStreaming runs on the UI thread before the transfer loop begins on the new
			// thread.
			usb.StartStreaming();

			tbStreamRead.AppendText("ISOStreamStart called. " +
				"Thread ID = " + isoThread.ManagedThreadId.ToString() + Environment.NewLine);

			// Marking the thread as background lets the process exit even if ISOStreamStart never
			// returns.
			isoThread.IsBackground = true;
			isoThread.Priority = ThreadPriority.Highest;
			isoThread.Start();

			// The new stream counts from 0, so its first rate takes neither the old total nor the
			// time the stream was stopped.
			lastByteCount = 0;
			sw1 = null;

			tmrUpdateImage.Enabled = true;
			tmrUpdate.Enabled = true;
		}

		void InitializeImageSensor()
		{
			// At this point the exposure register receives the frame width; SetExposure writes the
			// same register again at the end of this method.
			ushort registerAddress = (ushort)SyroVik.ECam4ReadSensorRegisters.EXPOSURE_WIDTH;

			// write exposure register and log
			//
			if (!usb.ImageSensorRegisterWrite(registerAddress, (ushort)videoParams.width))
			{
				string dbgString = "Failed to write to the image sensor 'Shutter Width Lower' register!";
				Trace.WriteLine(dbgString);
			}
			else
			{
				string dbgString = string.Format("Set image sensor 'Shutter Width Lower' (exposure) register to {0}", ((ushort)videoParams.width));
				Trace.WriteLine(dbgString);
			}

			if (!usb.SetWindowSize(videoParams.width, videoParams.height))
			{
				string dbgString = "Failed to write to the image sensor 'Shutter Width Lower' register!";
				Trace.WriteLine(dbgString);
			}
			else
			{
				string dbgString = string.Format("Set image sensor window size to {0} x {1}.", videoParams.width, videoParams.height);
				Trace.WriteLine(dbgString);
			}

			// Set the Image Sensor pixel clock frequency
			usb.SetImageSensorPixelClockFrequency(pixelClockFrequencyIndex);
			// The pixel clock is changed and given 200 ms before InitializeGPIF runs; that call
			// has to follow the frequency change.
			Thread.Sleep(200); 

			// display pixel clock frequency
			pixelClockFrequency.Text = SyroVik.GetPixelClockDescription(pixelClockFrequencyIndex);

			// initialize gpif - must be called after changing frequency
			usb.InitializeGPIF(); 

			// set global gain 
			// 
			globalGain.Value = DEFAULT_GAIN; 
			// Setting Value raises globalGain_ValueChanged only when the value changes, so this
			// direct register write sends the gain even when the box already held 50.
			ushort gg = (ushort)globalGain.Value; 
			usb.ImageSensorRegisterWrite(
				(ushort)SyroVik.ECam4ReadSensorRegisters.ANALOG_GAIN,
				gg);

			// set pixel exposure time 
			//
			exposureUpDown.Value = SyroVik.MAX_IMAGE_SENSOR_EXPOSURE;
			// As with gain, assigning Value may already call SetExposure through
			// exposure_ValueChanged; the explicit call below writes the register in every case.
			ushort ex = (ushort)exposureUpDown.Value;
			SetExposure(ex); 

			Thread.Sleep(200);  // too much delay messes up capture!
		}

		private void tmrUpdateImage_Tick(object sender, EventArgs e)
		{
			// get buffer from SyroVik object
			if (usb.GetLatest24bppBuffer(out buffer))
			{
				// The frame is written into the bitmap that is not on screen, so the displayed
				// image is never changed while it is drawn. Only then does pbImage switch to it.
				if (useBitmap1)
				{
					// update newest bitmap first, before displaying
					BitmapData bitmapData1 = bmap1.LockBits(rectBmap, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
					// Copies buffer.Length bytes in one block from Scan0. This relies on the
					// buffer matching the bitmap's rows exactly; Format24bppRgb stores each
					// pixel's bytes in blue, green, red order.
					Marshal.Copy(buffer, 0, bitmapData1.Scan0, buffer.Length);
					bmap1.UnlockBits(bitmapData1);

					// display bitmap
					pbImage.Image = bmap1; 
					pbImage.Refresh();

					// cycle to other bitmap
					useBitmap1 = false; 
				}
				else
				{
					// update newest bitmap first, before displaying
					BitmapData bitmapData2 = bmap2.LockBits(rectBmap, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
					Marshal.Copy(buffer, 0, bitmapData2.Scan0, buffer.Length);
					bmap2.UnlockBits(bitmapData2);

					// display bitmap
					pbImage.Image = bmap2; 
					pbImage.Refresh();

					// cycle to other bitmap
					useBitmap1 = true; 
				}

				// One frame is counted only for each buffer the USB object returns, so the figure
				// reflects frames actually shown.
				bufferedFrameRateCalculator.RegisterArrivingFrame(); 
				float averageFrameRate = bufferedFrameRateCalculator.GetAverageFrameRate(); 
				framesPerSecond.Text = averageFrameRate.ToString(); 
			}
		}

		private void btnStopStreamRead_Click(object sender, EventArgs e)
		{
			StopStreamRead(); 
		}

		private void StopStreamRead()
		{
			// The timers stop first, even when `usb` is null, so neither tick handler runs after
			// the object is destroyed on removal.
			tmrUpdateImage.Enabled = false;
			tmrUpdate.Enabled = false;
			if (usb == null)
			{
				return;
			}
			usb.ISOStreamStop(); 

			usb.StopStreaming(); 
		}

		private void tmrUpdate_Tick(object sender, EventArgs e)
		{
			// show byte count and estimated rate periodically
			//
			ulong cnt = 0;

			// instantiate the stopwatch
			//
			if (sw1 == null)
			{
				// Started now, and the first rate comes a full span later.
				sw1 = Stopwatch.StartNew();
				// 25 is the tick span between rate updates. The timer interval is not set, so it
				// stays at the WinForms default of 100 ms, giving roughly one update every 2.5 s.
				tickSpan = 25;
			}

			if ((usb != null) && usb.GetNumBytesReceived(ref cnt))
			{
				tbNumBytesRead.Text = cnt.ToString();
				tbNumBytesRead.Refresh();

				tickSpan--;
				if (tickSpan <= 0)
				{
					sw1.Stop();
					TimeSpan ts = sw1.Elapsed;
					// Example: 50,000,000 new bytes in 2.5 s gives 50e6 / 2.5 / 1e6 = 20 MB/s.
					double rate = (((double)(cnt - lastByteCount)) / ts.TotalSeconds)/1.0e6;
					tbRate.Text = rate.ToString();
					tbRate.Refresh();

					lastByteCount = cnt;
					// The stopwatch restarts right after the span is reset, so each rate covers
					// exactly the time between two updates.
					tickSpan = 25;	// restart count
					sw1.Reset();
					sw1.Start();
				}
			}
		}

		private void LoadPixelClockFrequencySelectionComboBox()
		{
			int pixelClockDescriptionCount = SyroVik.GetPixelClockDescriptionCount();
			for (int i = 0; i < pixelClockDescriptionCount; i++)
			{
				// Items are added in index order, so a combo box index equals the index used by
				// GetPixelClockDescription and SetImageSensorPixelClockFrequency.
				pixelClockFrequencySelection.Items.Add(SyroVik.GetPixelClockDescription(i)); 
			}
		}

		private void mainForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// clean up hotK object
			mHotK.Dispose();

			// HotK is disposed before `usb`, so no hot-plug message arrives while the USB object
			// is being torn down.
			DestroyUsbObject();
		}

		private void DestroyUsbObject()
		{
			// clean up USB object
			if (usb != null)
			{
				// turn off leds - otherwise you'll stress them and 
				// burn them out.
				//
				usb.LedControllerWrite(0x43, 0x00);
				// These are the same four addresses the F1, F2, F3 and white brightness handlers
				// write; each is set to 0 before disposal.
				usb.LedControllerWrite(0x42, 0x00);
				usb.LedControllerWrite(0x41, 0x00);
				usb.LedControllerWrite(0x44, 0x00);

				usb.Dispose();
				usb = null;
			}
		}

		private void btnResetByteCount_Click(object sender, EventArgs e)
		{
			// This handler is reachable only while gbUsbCtrls is enabled, which requires `usb` to
			// exist.
			usb.ResetNumBytesReceived(); 
			// The count restarts from 0, so the first rate after the reset counts only the bytes
			// and the time since the reset.
			lastByteCount = 0;
			sw1 = null;
		}

		private void btnSaveImage_Click(object sender, EventArgs e)
		{
			// Nothing is shown before the first frame of a stream.
			if (pbImage.Image == null)
			{
				return;
			}
			// Saves whichever bitmap was shown last. The format follows the path's extension only
			// as the Image.Save overload decides; the text box default ends in .bmp.
			pbImage.Image.Save(imageSavePath.Text); 
		}

		// process hardware plug/unplug 
		//
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			// check for hotplug update message
			//
			if (m.Msg == WM_USER_HOT_BASE || m.Msg == WM_USER_HOT_ARRIVAL)
			{	
				// For these messages WParam carries the HotK handle and LParam the device
				// information handle.
				KHOT_HANDLE hotHandle = new KHOT_HANDLE(m.WParam);
				KLST_DEVINFO_HANDLE deviceInfo = new KLST_DEVINFO_HANDLE(m.LParam);
				// WM_USER_HOT_BASE is the same value as WM_USER_HOT_REMOVAL, so the base message
				// maps to REMOVED.
				KLST_SYNC_FLAG plugType = ((m.Msg == WM_USER_HOT_BASE) ? KLST_SYNC_FLAG.REMOVED : KLST_SYNC_FLAG.ADDED);

				if (m.Msg == WM_USER_HOT_BASE)
				{
					Trace.WriteLine("WM_USER_HOT_REMOVAL"); 
				}

				if (m.Msg == WM_USER_HOT_ARRIVAL)
				{
					Trace.WriteLine("WM_USER_HOT_ARRIVAL"); 
				}

				// check for proper plug type
				// 
				OnHotPlugInvoked(hotHandle, deviceInfo, plugType);

				// done
				return;
			}

			// execute default message pump
			base.WndProc(ref m);
		}

		private void OnHotPlugInvoked(KHOT_HANDLE hotHandle, KLST_DEVINFO_HANDLE deviceInfo, KLST_SYNC_FLAG plugType)
		{
			// Like DeviceAdded, only a Cypress device's arrival or removal concerns the USB object.
			if (deviceInfo.Common.Vid != SyroVik.VID_CYPRESS)
			{
				return;
			}

			switch(plugType)
			{
				case KLST_SYNC_FLAG.ADDED:
				{
					// While a device is attached, the frame size and clock are locked, because the
					// SyroVik object is built with the sizes read here.
					imageSizeWidth.ReadOnly = true;
					imageSizeHeight.ReadOnly = true;
					pixelClockFrequencySelection.Enabled = false; 

					// create USB object, if necessary
					if (usb == null)
					{
						// update video size
						//
						videoParams.width = (int)imageSizeWidth.Value;
						videoParams.height = (int)imageSizeHeight.Value;
						// The next stream start rebuilds the bitmaps at this size.
						videoParamsAlreadyInitialized = false;

						usb = new SyroVik(0x04BC, SyroVik.PID_LSCOPE, videoParams);
						Trace.WriteLine(string.Format("Instantiated 'SyroVik' with width = {0}, height = {1}.", videoParams.width, videoParams.height));
					}
					// add device
					usb.DeviceAdded(deviceInfo);

					// allow USB control user calls if the product ID is the FX2/FX3 'uvcext'
					if (usb.ProductID == SyroVik.PID_LSCOPE)
					{
						this.Text = usb.ProductName + " Connected"; 
						EnableControls(true); 
					}	
				}
				break;

				case KLST_SYNC_FLAG.REMOVED:
				{
					// Frame size and clock may be changed again while nothing is attached.
					imageSizeWidth.ReadOnly = false;
					imageSizeHeight.ReadOnly = false;
					pixelClockFrequencySelection.Enabled = true;
					EnableControls(false);
					// Streaming stops before DestroyUsbObject, so no timer tick uses the object
					// after it is disposed.
					StopStreamRead(); 
					DestroyUsbObject();

					videoParamsAlreadyInitialized = false; 

					this.Text = "USB Disconnected"; 
				}
				break;

				default:
				{
					// Only ADDED and REMOVED are produced by WndProc, so any other value is
					// rejected.
					throw new ArgumentOutOfRangeException("OnHotPlugInvoked(*,*,plugType=" + plugType.ToString() + ")\n" +
						"plugType value is out of range.");
				}
			}
		}

		private void F1LedBrightness_ValueChanged(object sender, EventArgs e)
		{
			// The NumericUpDown limits of 0–255 keep this cast in range; the same holds for the
			// other three LED handlers.
			byte ledValue = (byte)F1LedBrightness.Value;
			usb.LedControllerWrite(0x43, ledValue);
		}

		private void F2LedBrightness_ValueChanged(object sender, EventArgs e)
		{
			byte ledValue = (byte)F2LedBrightness.Value;
			usb.LedControllerWrite(0x42, ledValue);
		}

		private void F3LedBrightness_ValueChanged(object sender, EventArgs e)
		{
			byte ledValue = (byte)F3LedBrightness.Value;
			usb.LedControllerWrite(0x41, ledValue);
		}

		private void whiteLedBrightness_ValueChanged(object sender, EventArgs e)
		{
			byte ledValue = (byte)whiteLedBrightness.Value;
			usb.LedControllerWrite(0x44, ledValue);
		}

		private void globalGain_ValueChanged(object sender, EventArgs e)
		{
			ushort gainValue = (ushort)globalGain.Value;
			// Gain changes go through SetGlobalGain, while InitializeImageSensor writes the
			// ANALOG_GAIN register directly.
			usb.SetGlobalGain(gainValue); 
		}

		private void EnableControls(bool enable)
		{
			// globalGain and exposureUpDown are switched one by one because they sit in their own
			// group boxes, not in gbUsbCtrls.
			btnSaveImage.Enabled = enable;
			gbUsbCtrls.Enabled = enable;
			ledBrightnessGroupBox.Enabled = enable;
			globalGain.Enabled = enable;
			exposureUpDown.Enabled = enable; 
		}

		private void pixelClockFrequencySelection_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Only the stored index changes; the new clock reaches the sensor at the next
			// InitializeImageSensor.
			pixelClockFrequencyIndex = pixelClockFrequencySelection.SelectedIndex;

			Trace.WriteLine(string.Format("Selected {0}, index = {1}", 
				SyroVik.GetPixelClockDescription(pixelClockFrequencyIndex), pixelClockFrequencyIndex));
		}

		private void exposure_ValueChanged(object sender, EventArgs e)
		{
			ushort expo = (ushort)exposureUpDown.Value;
			SetExposure(expo); 
		}

		private void SetExposure(ushort exposure)
		{
			// Both the user's exposure changes and stream setup use this path. A failed write
			// raises a message box, logs the failure and returns.
			if (!usb.ImageSensorRegisterWrite((ushort)SyroVik.ECam4ReadSensorRegisters.EXPOSURE_WIDTH, exposure))
			{
				MessageBox.Show("Exposure failed to update.");
				string debugString = "Failed to write to the image sensor 'Shutter Width Lower' register!";
				Trace.WriteLine(debugString);
				return;
			}
			{
				string debugString = string.Format("Set image sensor 'Shutter Width Lower' (exposure) register to {0}", exposure);
				Trace.WriteLine(debugString);
			}
		}

		private void helpButton_Click(object sender, EventArgs e)
		{
			Control c = (Control)sender;
			// The button's Tag supplies the keyword passed to ShowHelp.
			string helpString = (string)c.Tag; 
			Help.ShowHelp(this, "ReadISO.chm", helpString); 
		}
		#endregion
	}
}
