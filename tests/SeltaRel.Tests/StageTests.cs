/*
 * Runs a Python TMCL board script as a child process on a temp folder for this process, and checks
 * StageController against it over the serial link. TmclBoard is an xUnit class fixture, so one
 * board process and one folder serve every test in StageTests, and motor positions and speed
 * settings carry over from test to test. Each test opens its own controller, which finds the port
 * through the SERIAL_PORTS_DIR variable. Tests poll the motion flags under time limits and read
 * the script's standard output through Log to check which commands reached it. The last test
 * checks reply parsing alone, with no board.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GalbeTor;
using Xunit;

namespace SeltaRel.Tests
{
    /// <summary>The TMCL board stand-in on a pseudo-terminal, linked into a serial-ports folder.</summary>
    public sealed class TmclBoard : IDisposable
    {
        /// <summary>
        /// Adding the process id gives each test process its own folder.
        /// </summary>
        public readonly string PortsFolder = Path.Combine(Path.GetTempPath(), "seltarel-ports-" + Process.GetCurrentProcess().Id);
        private readonly Process m_process;
        private readonly List<string> m_log = new List<string>();

        public TmclBoard()
        {
            Directory.CreateDirectory(PortsFolder);
            Environment.SetEnvironmentVariable("SERIAL_PORTS_DIR", PortsFolder);
            // The search starts from the working directory, and the loop climbs one parent at a
            // time until the script exists. If no ancestor has it, GetDirectoryName returns null
            // at the root and Path.Combine throws.
            string script = Path.GetFullPath("stubs/tmcl_board.py");
            for (string folder = Environment.CurrentDirectory; !File.Exists(script); folder = Path.GetDirectoryName(folder))
                script = Path.Combine(folder, "stubs", "tmcl_board.py");
            // The script gets the ports folder and the port name COM5 as its arguments.
            ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + script + "\" \"" + PortsFolder + "\" COM5");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            m_process = Process.Start(start);
            // Output lines arrive on another thread, so every access to m_log takes its lock. A
            // null line marks the end of output and is skipped.
            m_process.OutputDataReceived += (s, e) => { lock (m_log) { if (e.Data != null) m_log.Add(e.Data); } };
            m_process.BeginOutputReadLine();
            // Waits up to 10 seconds for the script to put any entry in the folder; a timeout is
            // not reported here.
            Stopwatch watch = Stopwatch.StartNew();
            while (Directory.GetFileSystemEntries(PortsFolder).Length == 0 && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(50);
        }

        /// <summary>
        /// Returns a copy, so callers can filter it while the reader thread keeps appending.
        /// </summary>
        public List<string> Log()
        {
            lock (m_log)
                return new List<string>(m_log);
        }

        public void Dispose()
        {
            // The script is killed and waited for before the folder is deleted recursively, with
            // whatever it placed there.
            m_process.Kill();
            m_process.WaitForExit();
            Directory.Delete(PortsFolder, true);
        }
    }

    public class StageTests : IClassFixture<TmclBoard>
    {
        private readonly TmclBoard m_board;

        public StageTests(TmclBoard board)
        {
            m_board = board;
            // Runs before every test and points the variable back at the board's folder after
            // OpenFailsWithoutBoard has set it to an empty one.
            Environment.SetEnvironmentVariable("SERIAL_PORTS_DIR", board.PortsFolder);
        }

        private static StageController Open()
        {
            StageController stage = new StageController();
            string message;
            // The failure text from OpenCommLink becomes the assertion message.
            Assert.True(stage.OpenCommLink(out message), message);
            return stage;
        }

        private static void WaitWhileMoving(StageController stage)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls all three axes every 20 ms and fails the test if any axis is still moving
            // after 20 seconds.
            while (stage.IsXStageMoving() || stage.IsYStageMoving() || stage.IsZStageMoving())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "still moving");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void OpenAndCloseTheCommLink()
        {
            StageController stage = Open();
            Assert.True(stage.IsCommLinkOpen());
            stage.CloseCommLink();
            Assert.False(stage.IsCommLinkOpen());
        }

        [Fact]
        public void OpenFailsWithoutBoard()
        {
            // No port exists in this folder, so the open must fail. The class constructor restores
            // the variable for later tests.
            string empty = Path.Combine(Path.GetTempPath(), "seltarel-noports-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(empty);
            Environment.SetEnvironmentVariable("SERIAL_PORTS_DIR", empty);
            StageController stage = new StageController();
            string message;
            Assert.False(stage.OpenCommLink(out message));
            Assert.Equal("Failed to open port successfully!", message);
            Assert.False(stage.IsCommLinkOpen());
        }

        [Fact]
        public void OneStepInitializationHomesZThenYThenX()
        {
            StageController stage = Open();
            // Moving X off zero first lets the test see homing bring it back to 0.
            Assert.True(stage.MoveXStageToAbsolutePositionMicroSteps(6400));
            WaitWhileMoving(stage);
            string message;
            Assert.True(stage.OneStepInitialization(out message));
            Stopwatch watch = Stopwatch.StartNew();
            // Polls for completion every 50 ms, for up to 20 seconds.
            while (!stage.OneStepInitializationComplete())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "not READY");
                Thread.Sleep(50);
            }
            // The log spans every test, so only the last three lines starting "cmd 13 type 0 "
            // count. The seven characters right after that 14-character prefix name the motor, and
            // they must come in the order motor 2, 1, 0.
            List<string> starts = m_board.Log().Where(line => line.StartsWith("cmd 13 type 0 ")).ToList();
            Assert.Equal(new[] { "motor 2", "motor 1", "motor 0" }, starts.Skip(starts.Count - 3).Select(line => line.Substring(14, 7)));
            int x = -1;
            Assert.True(stage.GetAbsoluteXPositionMicroSteps(ref x));
            Assert.Equal(0, x);
            // Waits for the homing thread held in m_initThread to end before OneStepInitialization
            // is called again.
            Assert.True(Ui.Field<Thread>(stage, "m_initThread").Join(5000));
            // A second call on a ready stage still returns true, but with a message instead of a
            // new homing run.
            Assert.True(stage.OneStepInitialization(out message));
            Assert.Equal("The stage is already initialized; already READY state!", message);
            stage.CloseCommLink();
            // a status query that cannot be sent reads as still searching, and throws nothing
            Assert.True(stage.xAxisReferenceSearchMoving());
        }

        [Fact]
        public void AbortBeforeReadyEndsTheHoming()
        {
            StageController stage = Open();
            string message;
            stage.OneStepInitialization(out message);
            // The abort comes right after homing starts. The homing thread must then end within 5
            // seconds, and initialization must not report complete.
            stage.abortStageMovement();
            Thread thread = Ui.Field<Thread>(stage, "m_initThread");
            Assert.True(thread.Join(5000));
            Assert.False(stage.OneStepInitializationComplete());
            stage.CloseCommLink();
        }

        [Fact]
        public void MovesAreReadBack()
        {
            StageController stage = Open();
            float x = 0, y = 0, z = 0;
            int microSteps = 0;

            // Absolute moves in mixed units: Y gets -3200 microsteps and reads back as -1.0 mm,
            // and Z at 0.5 mm reads back as 18214 microsteps.
            Assert.True(stage.MoveXStageToAbsolutePositionMillimeters(2.0f));
            Assert.True(stage.MoveYStageToAbsolutePositionMicroSteps(-3200));
            Assert.True(stage.MoveZStageToAbsolutePositionMillimeters(0.5f));
            // This is checked right after the commands, before any waiting, so X must already
            // report moving.
            Assert.True(stage.IsXStageMoving());
            WaitWhileMoving(stage);
            Assert.True(stage.GetAbsoluteXPositionMillimeters(ref x));
            Assert.True(stage.GetAbsoluteYPositionMillimeters(ref y));
            Assert.True(stage.GetAbsoluteZPositionMillimeters(ref z));
            Assert.Equal(new[] { 2.0f, -1.0f, 0.5f }, new[] { x, y, z });
            Assert.True(stage.GetAbsoluteZPositionMicroSteps(ref microSteps));
            Assert.Equal(18214, microSteps);

            // These are relative moves from 2.0, -1.0 and 0.5 mm. X ends at 1.5 mm. Y adds 1600
            // microsteps, half a millimetre on the scale above, and ends at -0.5. Z's extra 1.0 mm
            // adds 36428, twice the 18214 for 0.5 mm.
            Assert.True(stage.MoveXStageToRelativePositionMilliMeters(-0.5f));
            Assert.True(stage.MoveYStageToRelativePositionMicroSteps(1600));
            Assert.True(stage.MoveZStageToRelativePositionMilliMeters(1.0f));
            WaitWhileMoving(stage);
            stage.GetAbsoluteXPositionMillimeters(ref x);
            stage.GetAbsoluteYPositionMillimeters(ref y);
            stage.GetAbsoluteZPositionMicroSteps(ref microSteps);
            // a relative Z move counts in the same sign as the absolute move and the read
            Assert.Equal(new[] { 1.5f, -0.5f }, new[] { x, y });
            Assert.Equal(18214 + 36428, microSteps);

            // The expected X count for a 1.0 mm move relative to the microplate home is written as
            // 3200 plus 19200 microsteps.
            Assert.True(stage.MoveXStageRelativeToMicroplateHomeMillimeters(1.0f));
            WaitWhileMoving(stage);
            stage.GetAbsoluteXPositionMicroSteps(ref microSteps);
            Assert.Equal(3200 + 19200, microSteps);
            stage.CloseCommLink();
        }

        [Fact]
        public void StopAndSpeedSettings()
        {
            StageController stage = Open();
            // Slows X down so a 100000-microstep move is still under way after 500 ms.
            Assert.True(stage.SetXAxisMaximumSpeed(10));
            Assert.True(stage.SetXAxisMaximumAcceleration(1));
            int start = 0, stopped = 0, later = 0;
            stage.GetAbsoluteXPositionMicroSteps(ref start);
            Assert.True(stage.MoveXStageToRelativePositionMicroSteps(100000));
            Thread.Sleep(500);
            // at speed 10 the board covers about 2000 microsteps a second
            Assert.True(stage.IsXStageMoving());
            // After StopXMotor, X must report stopped at once, must have moved between 1 and 2000
            // microsteps, and must read the same position 200 ms later.
            Assert.True(stage.StopXMotor());
            Assert.False(stage.IsXStageMoving());
            stage.GetAbsoluteXPositionMicroSteps(ref stopped);
            Assert.InRange(stopped - start, 1, 2000);
            Thread.Sleep(200);
            stage.GetAbsoluteXPositionMicroSteps(ref later);
            Assert.Equal(stopped, later);
            // Sets speed 450 and acceleration 50 back on X, since the shared board keeps these
            // settings for later tests.
            Assert.True(stage.SetXAxisMaximumSpeed(450));
            Assert.True(stage.SetXAxisMaximumAcceleration(50));
            stage.CloseCommLink();
        }

        [Fact]
        public void ReplyChecksumAndValueDecoding()
        {
            // The last byte 0x68 is the low byte of 1128, the sum of the first eight bytes. FF FF
            // FF FE, read as a signed big-endian 32-bit number, gives -2.
            TmclReplyMessage good = new TmclReplyMessage(new byte[] { 2, 1, 100, 6, 0xFF, 0xFF, 0xFF, 0xFE, 0x68 });
            Assert.True(good.ChecksumResult);
            Assert.Equal(-2, good.Value);
            // Here the first eight bytes sum to 110, but the last byte is 0, so the check fails.
            TmclReplyMessage bad = new TmclReplyMessage(new byte[] { 2, 1, 100, 6, 0, 0, 0, 1, 0 });
            Assert.False(bad.ChecksumResult);
            // Eight bytes instead of nine are rejected by the constructor.
            Assert.Throws<ArgumentException>(() => new TmclReplyMessage(new byte[8]));
        }
    }
}
