/*
 * Drives mainForm end to end against the libusbK stub. Each test plugs devices through the list
 * file and sets or clicks controls on the UI thread. It then checks the form's texts and what the
 * stub camera recorded: register and LED values, open handles, the streaming state. The assembly
 * attribute turns off parallel tests, so the tests run one at a time; they share one list file and
 * one UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using libusbK;
using Xunit;

namespace SeltaRel.Tests
{
    public class ReadIsoTests
    {
        [Fact]
        public void StartShowsVersionsClocksAndDisabledControls()
        {
            using (ReadIsoWindow window = new ReadIsoWindow())
            {
                // The application version line is built from the running process's main module,
                // here the test host, so its description and version are read from that module.
                FileVersionInfo host = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.ModuleName);
                Assert.Equal(host.FileDescription + ".EXE, version: " + host.FileVersion, window.Text("applicationVersion"));
                Assert.Equal("SyroVik.DLL, version: 1.0.0.0", window.Text("syroVikVersion"));
                ComboBox clocks = window.Control<ComboBox>("pixelClockFrequencySelection");
                Assert.Equal(24, Ui.Run(() => clocks.Items.Count));
                Assert.Equal(7, Ui.Run(() => clocks.SelectedIndex));
                Assert.Equal("23,142,873", Ui.Run(() => clocks.Text));
                // Everything that needs a device stays disabled until one connects.
                foreach (string name in new[] { "gbUsbCtrls", "ledBrightnessGroupBox", "globalGain", "exposureUpDown", "btnSaveImage" })
                    Assert.False(Ui.Run(() => window.Control<Control>(name).Enabled), name);
            }
        }

        [Fact]
        public void ArrivalConnectsAndLocksFrameSize()
        {
            // a device of another vendor connects nothing
            using (ReadIsoWindow window = new ReadIsoWindow("0403 6001"))
            {
                Assert.Equal("Read ISO", Ui.Run(() => window.Form.Text));
                // The usb field stays null while no camera has connected.
                Assert.Null(Ui.Field<SyroVik>(window.Form, "usb"));
            }
            using (ReadIsoWindow window = new ReadIsoWindow(Usb.Camera))
            {
                // The title changes only when the arrival message is handled on the UI thread, so
                // it is polled rather than read at once.
                window.WaitFor(f => f.Text == "USB Camera Connected");
                foreach (string name in new[] { "gbUsbCtrls", "ledBrightnessGroupBox", "globalGain", "exposureUpDown", "btnSaveImage" })
                    Assert.True(Ui.Run(() => window.Control<Control>(name).Enabled), name);
                // Once connected, the frame size and the pixel clock can no longer be changed.
                Assert.True(Ui.Run(() => window.Control<NumericUpDown>("imageSizeWidth").ReadOnly));
                Assert.True(Ui.Run(() => window.Control<NumericUpDown>("imageSizeHeight").ReadOnly));
                Assert.False(Ui.Run(() => window.Control<ComboBox>("pixelClockFrequencySelection").Enabled));
            }
        }

        [Fact]
        public void MouseEnterMessageIsNoArrival()
        {
            using (ReadIsoWindow window = new ReadIsoWindow())
            {
                // Mono's WM_MOUSE_ENTER, sent each time the pointer enters the window
                Ui.Run(() => { Message m = Message.Create(window.Form.Handle, 0x0401, IntPtr.Zero, IntPtr.Zero); window.Form.WindowTarget.OnMessage(ref m); });
                Assert.Equal("Read ISO", Ui.Run(() => window.Form.Text));
                Assert.Null(Ui.Field<SyroVik>(window.Form, "usb"));
            }
        }

        [Fact]
        public void RemovalDisconnectsStopsStreamAndTurnsLedsOff()
        {
            using (ReadIsoWindow window = ReadIsoWindow.Connected())
            {
                // The camera object is taken before the unplug, so its recorded state can still be
                // checked afterwards.
                StubCamera camera = Usb.PluggedCamera;
                window.Set<NumericUpDown>("whiteLedBrightness", c => c.Value = 200);
                window.StartStream();
                // An empty list unplugs the camera, and HotK's next 200 ms poll posts the removal.
                Usb.Plug();
                window.WaitFor(f => f.Text == "USB Disconnected");
                Assert.False(Ui.Run(() => window.Control<Control>("gbUsbCtrls").Enabled));
                Assert.False(camera.Streaming);
                // Index 0x44 is the white LED, as LedValuesReachTheLedDriver shows.
                Assert.Equal(0, camera.Leds[0x44]);
                Assert.Null(Ui.Field<SyroVik>(window.Form, "usb"));
            }
        }

        [Fact]
        public void GetDeviceListListsPluggedDevices()
        {
            using (ReadIsoWindow window = new ReadIsoWindow(Usb.Camera))
            {
                window.WaitFor(f => f.Text == "USB Camera Connected");
                // The list changes after connecting, so the button must read the devices again
                // instead of reporting those seen at arrival; the second device shows as USB
                // Device.
                Usb.Plug(Usb.Camera, "0403 6001");
                window.Click("btnGetDeviceList");
                Assert.Equal("USB Camera" + Environment.NewLine + "USB Device" + Environment.NewLine, window.Text("tbDeviceList"));
            }
        }

        [Fact]
        public void LedValuesReachTheLedDriver()
        {
            using (ReadIsoWindow window = new ReadIsoWindow(Usb.Camera))
            {
                window.WaitFor(f => f.Text == "USB Camera Connected");
                window.Set<NumericUpDown>("F1LedBrightness", c => c.Value = 11);
                window.Set<NumericUpDown>("F2LedBrightness", c => c.Value = 22);
                window.Set<NumericUpDown>("F3LedBrightness", c => c.Value = 33);
                window.Set<NumericUpDown>("whiteLedBrightness", c => c.Value = 255);
                StubCamera camera = Usb.PluggedCamera;
                // The values are read right after Set returns, so the form must send each one
                // during the value change itself. The mapping is reversed against the names: F1's
                // 11 goes to 0x43 and F3's 33 goes to 0x41.
                Assert.Equal(new byte[] { 33, 22, 11, 255 }, new[] { camera.Leds[0x41], camera.Leds[0x42], camera.Leds[0x43], camera.Leds[0x44] });
            }
        }

        [Fact]
        public void FrameSizeChosenBeforeArrivalSizesStreamAndBitmaps()
        {
            using (ReadIsoWindow window = ReadIsoWindow.Connected(800))
            {
                window.StartStream();
                StubCamera camera = Usb.PluggedCamera;
                // Registers 0x04 and 0x03 hold the size minus one, so 800 gives 799.
                Assert.Equal(799, camera.Registers[0x04]);
                Assert.Equal(799, camera.Registers[0x03]);
                Bitmap shown = (Bitmap)Ui.Run(() => window.Control<PictureBox>("pbImage").Image);
                Assert.Equal(new Size(800, 800), shown.Size);
                // rows line up: the left and right halves of the middle row keep the scene's gradient
                Color left = Ui.Run(() => shown.GetPixel(100, 400)), right = Ui.Run(() => shown.GetPixel(700, 400));
                Assert.True(left.R < right.R, left + " " + right);
            }
        }

        [Fact]
        public void StartStreamShowsFramesAndFrameRate()
        {
            using (ReadIsoWindow window = ReadIsoWindow.Connected())
            {
                window.StartStream();
                float rate = 0;
                // The text is polled because the rate appears only after some frames, and it must
                // exceed 5 frames per second.
                window.WaitFor(f => float.TryParse(window.Text("framesPerSecond"), out rate) && rate > 5);
                // The default clock, index 7, shows as 23,142,873 once streaming.
                Assert.Equal("23,142,873", window.Text("pixelClockFrequency"));
            }
        }

        [Fact]
        public void ByteCountRateAndReset()
        {
            using (ReadIsoWindow window = ReadIsoWindow.Connected())
            {
                window.StartStream();
                ulong count = 0;
                // More than 20,000,000 bytes are read first, so the drop below 10,000,000 after
                // the reset is plain.
                window.WaitFor(f => ulong.TryParse(window.Text("tbNumBytesRead"), out count) && count > 20000000);
                string rateBefore = window.Text("tbRate");
                window.Click("btnResetByteCount");
                window.WaitFor(f => ulong.Parse(window.Text("tbNumBytesRead")) < 10000000);
                // the first rate after the reset counts only the bytes since the reset
                double rate = 0;
                window.WaitFor(f => window.Text("tbRate") != rateBefore && double.TryParse(window.Text("tbRate"), out rate));
                // A rate that still counted the bytes from before the reset would fall far above
                // this range.
                Assert.InRange(rate, 1, 30);
                // the first rate after a new start counts only that stream's bytes and time, though
                // the last rate before the stop counted more bytes than that stream has by then
                window.WaitFor(f => ulong.Parse(window.Text("tbNumBytesRead")) > 100000000);
                rateBefore = window.Text("tbRate");
                // Waiting for a fresh rate places the stop just after a rate was shown, with the
                // count already past 100,000,000.
                window.WaitFor(f => window.Text("tbRate") != rateBefore);
                window.Click("btnStopStreamRead");
                // Read after the stop, so the wait below needs a rate from the new stream.
                rateBefore = window.Text("tbRate");
                window.StartStream();
                window.WaitFor(f => window.Text("tbRate") != rateBefore && double.TryParse(window.Text("tbRate"), out rate));
                Assert.InRange(rate, 1, 30);
                // a reset late in the rate's span: the next rate counts only the time since the reset
                rateBefore = window.Text("tbRate");
                double kept = 0;
                window.WaitFor(f => window.Text("tbRate") != rateBefore && double.TryParse(window.Text("tbRate"), out kept));
                // Two seconds pass after a rate appears, so the reset falls late in the next
                // rate's span.
                Thread.Sleep(2000);
                rateBefore = window.Text("tbRate");
                window.Click("btnResetByteCount");
                window.WaitFor(f => window.Text("tbRate") != rateBefore && double.TryParse(window.Text("tbRate"), out rate));
                // The rate must stay at least half the previous one; dividing the bytes since the
                // reset by the whole span would give a much smaller value.
                Assert.InRange(rate, kept / 2, 30);
            }
        }

        [Fact]
        public void StopStreamStopsTheData()
        {
            using (ReadIsoWindow window = ReadIsoWindow.Connected())
            {
                window.StartStream();
                window.Click("btnStopStreamRead");
                StubCamera camera = Usb.PluggedCamera;
                // Checked with no wait, so the stop click must already have told the camera to
                // stop.
                Assert.False(camera.Streaming);
                // The reader thread comes from SyroVik's private field and must end within 5
                // seconds of the stop.
                Thread reader = Ui.Field<Thread>(Ui.Field<SyroVik>(window.Form, "usb"), "readISOStreamThread");
                Assert.True(reader.Join(5000));
            }
        }

        [Fact]
        public void SaveImageWritesTheShownFrame()
        {
            string path = Path.Combine(Path.GetTempPath(), "seltarel-saved-" + Process.GetCurrentProcess().Id + ".bmp");
            File.Delete(path);
            using (ReadIsoWindow window = ReadIsoWindow.Connected())
            {
                window.Set<TextBox>("imageSavePath", c => c.Text = path);
                // no frame shown yet: nothing to save, and no crash
                window.Click("btnSaveImage");
                Assert.False(File.Exists(path));
                window.StartStream();
                // Saved after the first frame; the check after the window closes expects 800 by
                // 800, the default size that Connected sets.
                window.Click("btnSaveImage");
            }
            using (Image saved = Image.FromFile(path))
                Assert.Equal(new Size(800, 800), saved.Size);
        }

        [Fact]
        public void GainAndExposureReachTheSensor()
        {
            using (ReadIsoWindow window = ReadIsoWindow.Connected())
            {
                window.StartStream();
                window.Set<NumericUpDown>("globalGain", c => c.Value = 80);
                window.Set<NumericUpDown>("exposureUpDown", c => c.Value = 1000);
                StubCamera camera = Usb.PluggedCamera;
                // Gain 80 becomes 0x0070 in register 0x35, while exposure 1000 reaches register
                // 0x09 unchanged.
                Assert.Equal(0x0070, camera.Registers[0x35]);
                Assert.Equal(1000, camera.Registers[0x09]);
            }
        }

        [Fact]
        public void ClockChosenBeforeStartSetsPllAndRate()
        {
            using (ReadIsoWindow window = ReadIsoWindow.Connected())
            {
                window.Set<ComboBox>("pixelClockFrequencySelection", c => c.SelectedIndex = 23);
                window.StartStream();
                Assert.Equal("11,076,938", window.Text("pixelClockFrequency"));
                StubCamera camera = Usb.PluggedCamera;
                // Index 23, the last of the 24 clocks, shows 11,076,938 and sets register 0x11 to
                // (24 << 8) + 1 = 6145 and register 0x12 to 25.
                Assert.Equal((24 << 8) + 1, camera.Registers[0x11]);
                Assert.Equal(25, camera.Registers[0x12]);
                double rate = 0;
                // Readings of 0, or of 1000 and above, are waited past; the first reading in
                // between must lie from 5 to 12.
                window.WaitFor(f => double.TryParse(window.Text("tbRate"), out rate) && rate > 0 && rate < 1000, 10000);
                Assert.InRange(rate, 5, 12);
            }
        }

        [Fact]
        public void HelpOpensReadIsoChm()
        {
            string record = Path.Combine(Path.GetTempPath(), "seltarel-help-" + Process.GetCurrentProcess().Id);
            string viewer = record + ".sh";
            // MONO_HELP_VIEWER is pointed at a shell script that writes its arguments to the
            // record file, so the test can see which file help opened.
            File.WriteAllText(viewer, "#!/bin/sh\necho \"$@\" > " + record + "\n");
            // chmod makes the script executable, which needs a Unix host.
            Process.Start("chmod", "+x " + viewer).WaitForExit();
            // Deleted first, so the wait below sees only this run's record.
            File.Delete(record);
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
            using (ReadIsoWindow window = new ReadIsoWindow())
            {
                window.Click("helpButton");
                Ui.WaitFor(() => File.Exists(record) && File.ReadAllText(record).Length > 0);
            }
            Assert.Contains("ReadISO.chm", File.ReadAllText(record));
            string chm = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes("ReadISO.chm"));
            // The help file beside the tests must be a real CHM, beginning with the ITSF header
            // and naming /ReadISO.html.
            Assert.StartsWith("ITSF", chm);
            Assert.Contains("/ReadISO.html", chm);
        }

        [Fact]
        public void CloseTurnsLedsOffAndReleasesTheDevice()
        {
            // Not in a using block, because Dispose is called by hand and the checks follow the
            // close.
            ReadIsoWindow window = ReadIsoWindow.Connected();
            StubCamera camera = Usb.PluggedCamera;
            window.Set<NumericUpDown>("F2LedBrightness", c => c.Value = 90);
            // HotK is taken before the close so its thread can be checked afterwards.
            HotK hot = Ui.Field<HotK>(window.Form, "mHotK");
            window.Dispose();
            Assert.Equal(0, camera.Leds[0x42]);
            // Zero open handles means every UsbK the form opened was freed.
            Assert.Equal(0, camera.OpenHandles);
            // Closing the form must dispose HotK, whose Dispose joins the poll thread, so the
            // thread has ended by now.
            Assert.False(hot.IsRunning);
        }
    }
}
