/*
 * Checks SyroVik and FrameBuffer: firmware loading onto a board when it arrives, camera register
 * writes and reads through public calls, gain encoding, behaviour when no camera is present, and
 * frame splitting. The USB tests plug devices through Usb.Plug and inspect their state through
 * StubDevices and Usb.PluggedCamera. The FrameBuffer test feeds bytes straight into the buffer.
 */
using System;
using System.IO;
using libusbK;
using Xunit;

namespace SeltaRel.Tests
{
    public class SyroVikTests
    {
        [Fact]
        public void BlankBoardGetsTheFirmwareOnArrival()
        {
            // Only HexPath is used from this instance. The hex file has to exist before the board
            // is handed to ReadIsoWindow below.
            string hexPath = new SyroVik(0, 0, 100, 100).HexPath;
            // two data records with a gap, an extended address record (no code), then end of file
            File.WriteAllLines(hexPath, new[] { ":0400000002000603F1", ":02000600AA55F9", ":020000040000FA", ":00000001FF" });
            try
            {
                using (ReadIsoWindow window = new ReadIsoWindow(Usb.Board))
                {
                    StubFx2Board board = StubDevices.Find<StubFx2Board>(0x8613);
                    // Waits until Cpucs reads 0 and at least one byte was written while the board
                    // was held in reset.
                    window.WaitFor(f => board.Cpucs == 0 && board.BytesWrittenInReset > 0);
                    // Bytes 4 and 5 fall in the gap between the two data records and are written
                    // as 0xFF. That makes eight bytes written in reset and none after release.
                    Assert.Equal(new byte[] { 0x02, 0x00, 0x06, 0x03, 0xFF, 0xFF, 0xAA, 0x55 }, new ArraySegment<byte>(board.Memory, 0, 8));
                    Assert.Equal(8, board.BytesWrittenInReset);
                    Assert.Equal(0, board.BytesWrittenRunning);
                }
            }
            finally
            {
                // The hex file is deleted whether or not the assertions pass.
                File.Delete(hexPath);
            }
        }

        [Fact]
        public void PublicCallsReachTheCamera()
        {
            Usb.Plug(Usb.Camera);
            using (SyroVik usb = new SyroVik(SyroVik.VID_CYPRESS, SyroVik.PID_LSCOPE, 640, 480))
            {
                StubCamera camera = Usb.PluggedCamera;
                // A size of 1024 is written as 1023 into both 0x03 and 0x04, and reading 0x04 back
                // through the public call gives the same 1023.
                Assert.True(usb.SetWindowSize(1024));
                Assert.Equal(1023, camera.Registers[0x04]);
                Assert.Equal(1023, camera.Registers[0x03]);

                ushort value = 0;
                Assert.True(usb.ImageSensorRegisterRead(0x04, ref value));
                Assert.Equal(1023, value);

                usb.InitImageSensor();
                // The segment starts at index 1, so this covers registers 1 to 4 after
                // InitImageSensor.
                Assert.Equal(new ushort[] { 0x0200, 0x031E, 0x03FF, 0x03FF }, new ArraySegment<ushort>(camera.Registers, 1, 4));
                Assert.Equal(0x0053, camera.Registers[0x10]);   // the second write to 0x10 came last
                Assert.Equal(0x1B01, camera.Registers[0x11]);
                Assert.Equal(0x6000, camera.Registers[0x62]);

                short version;
                Assert.True(usb.GetFx2FirmwareVersion(out version));
                Assert.Equal(0x0102, version);
            }
        }

        [Fact]
        public void GlobalGainIsEncodedOnEachStretchOfTheCurve()
        {
            Usb.Plug(Usb.Camera);
            using (SyroVik usb = new SyroVik(SyroVik.VID_CYPRESS, SyroVik.PID_LSCOPE, 640, 480))
            {
                StubCamera camera = Usb.PluggedCamera;
                // Each pair is a gain and the raw value expected in register 0x35. 50 is written
                // unchanged as 0x0032, while 80, 100 and 300 give 0x0070, 0x057F and 0x7F7F.
                foreach (int[] pair in new[] { new[] { 50, 0x0032 }, new[] { 80, 0x0070 }, new[] { 100, 0x057F }, new[] { 300, 0x7F7F } })
                {
                    Assert.True(usb.SetGlobalGain((ushort)pair[0]));
                    Assert.Equal(pair[1], camera.Registers[0x35]);
                }
            }
        }

        [Fact]
        public void NoMatchingDeviceLeavesNoStream()
        {
            // Only the board is plugged in, so no device matches the camera ids given to the
            // constructor.
            Usb.Plug(Usb.Board);
            using (SyroVik usb = new SyroVik(SyroVik.VID_CYPRESS, SyroVik.PID_LSCOPE, 640, 480))
            {
                byte[] buffer;
                Assert.False(usb.GetLatest24bppBuffer(out buffer));
                // On failure the out buffer holds a single byte rather than being null.
                Assert.Single(buffer);
            }
        }

        [Fact]
        public void FrameBufferFindsDelimitersSplitAcrossChunks()
        {
            // Sets up three frame slots of four bytes each, every frame following the four-byte
            // delimiter.
            FrameBuffer.FrameBufferParams parameters = new FrameBuffer.FrameBufferParams();
            parameters.frameBufferCount = 3;
            parameters.delimiter = new byte[] { 0x01, 0xFE, 0x00, 0xFF };
            parameters.frameLength = 4;
            FrameBuffer buffer = new FrameBuffer(parameters);
            byte[] frame;

            // The leading 9 comes before any delimiter, and only half of the delimiter has arrived
            // so far.
            buffer.Append(new byte[] { 9, 0x01, 0xFE }, 0, 3);
            Assert.False(buffer.GetLastFrameBuffer(out frame));
            // the delimiter ends here, then a frame and the start of the next delimiter
            buffer.Append(new byte[] { 0x00, 0xFF, 5, 6, 7, 8, 0x01 }, 0, 7);
            Assert.True(buffer.GetLastFrameBuffer(out frame));
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, frame);
            // A frame is handed out only once, so a second read finds nothing new.
            Assert.False(buffer.GetLastFrameBuffer(out frame));
            // a broken delimiter is no delimiter
            buffer.Append(new byte[] { 0xFE, 0x01, 0xFF, 1, 2, 3, 4 }, 0, 7);
            Assert.False(buffer.GetLastFrameBuffer(out frame));

            // bitmap frames take the size of their own buffer, as after a new frame size
            parameters.storeAs24bppRgbBitmap = true;
            foreach (int side in new[] { 10, 6 })
            {
                parameters.imageWidth = parameters.imageHeight = side;
                buffer = new FrameBuffer(parameters);
                buffer.Append24bppRgbBitmap(parameters.delimiter, 0, 4);
                buffer.Append24bppRgbBitmap(new byte[side * side], 0, side * side);
                Assert.True(buffer.GetLatest24bppRgbBitmapFrameBuffer(out frame));
                // Side 10 gives 10 × 32 = 320, with 30-byte rows padded to 32. Side 6 gives 6 × 20
                // = 120. The formula assumes two padding bytes per row, which holds for both sides
                // used.
                Assert.Equal(side * (side * 3 + 2), frame.Length);   // rows padded to 4 bytes
            }
        }
    }
}
