/*
 * Gives the tests a single STA thread with its own message loop, on which every form is made and
 * touched. Tests reach controls and private fields by reflection and wait by polling a condition
 * on that thread. The device list is a per-process temp file whose path goes into the variable
 * that the libusbK stub reads for the plugged devices. ReadIsoWindow plugs the given devices first
 * and only then opens mainForm on the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using libusbK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeltaRel.Tests
{
    /// <summary>One UI thread for all forms, as Application.Run gives the program.</summary>
    static class Ui
    {
        private static Control s_invoker;

        static Ui()
        {
            // the thread must not touch this class's statics before this constructor ends
            ManualResetEvent ready = new ManualResetEvent(false);
            Control invoker = null;
            Thread thread = new Thread(() =>
            {
                invoker = new Control();
                // Reading Handle creates the window on this thread, which Invoke needs in order to
                // marshal calls here.
                IntPtr handle = invoker.Handle;
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Blocks until the control exists, so Run never meets a null invoker.
            ready.WaitOne();
            s_invoker = invoker;
        }

        public static T Run<T>(Func<T> function)
        {
            // Invoke blocks until the delegate has run on the UI thread and rethrows any exception
            // from it on the calling thread.
            return (T)s_invoker.Invoke(function);
        }

        public static void Run(Action action)
        {
            s_invoker.Invoke(action);
        }

        public static void WaitFor(Func<bool> condition, int timeoutMS = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition runs on the UI thread every 50 ms, and the timeout throws only after a
            // failed check, so a condition that turns true on its last check still passes.
            while (!Run(condition))
            {
                if (watch.ElapsedMilliseconds > timeoutMS)
                    throw new TimeoutException("Condition not met in " + timeoutMS + " ms.");
                Thread.Sleep(50);
            }
        }

        public static T Field<T>(object owner, string name)
        {
            // A name that matches no field gives a null FieldInfo, so the call throws
            // NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);
        }
    }

    /// <summary>The stand-in's device list file.</summary>
    static class Usb
    {
        public const string Camera = "04B4 1004";
        public const string Board = "04B4 8613";
        private static readonly string s_file = Path.Combine(Path.GetTempPath(), "seltarel-usb-" + Process.GetCurrentProcess().Id + ".txt");

        static Usb()
        {
            // Runs on the first use of Usb, and ReadIsoWindow calls Plug before it creates
            // mainForm, so the variable is set before the form exists.
            Environment.SetEnvironmentVariable(StubDevices.ListVariable, s_file);
        }

        /// <summary>Written whole, then renamed, so HotK's poll never reads a half-written list.</summary>
        public static void Plug(params string[] devices)
        {
            string next = s_file + ".new";
            // With no arguments the file is emptied, which the tests use to unplug everything.
            File.WriteAllLines(next, devices);
            if (File.Exists(s_file))
                File.Replace(next, s_file, null);
            else
                File.Move(next, s_file);
        }

        /// <summary>
        /// Finds the camera by the product id 0x1004, the second half of Usb.Camera.
        /// </summary>
        public static StubCamera PluggedCamera { get { return StubDevices.Find<StubCamera>(0x1004); } }
    }

    /// <summary>mainForm as Main starts it, on the UI thread.</summary>
    class ReadIsoWindow : IDisposable
    {
        public readonly mainForm Form;

        public ReadIsoWindow(params string[] devices)
        {
            Usb.Plug(devices);
            Form = Ui.Run(() => { mainForm form = new mainForm(); form.Show(); return form; });
        }

        /// <summary>Opens with nothing plugged, sets the frame size, then plugs the camera.</summary>
        public static ReadIsoWindow Connected(int size = 800)
        {
            ReadIsoWindow window = new ReadIsoWindow();
            // The size is set before the camera is plugged, because once connected the size boxes
            // are read-only.
            window.Set<NumericUpDown>("imageSizeWidth", c => c.Value = size);
            window.Set<NumericUpDown>("imageSizeHeight", c => c.Value = size);
            Usb.Plug(Usb.Camera);
            window.WaitFor(f => f.Text.EndsWith(" Connected"));
            return window;
        }

        public T Control<T>(string name) where T : Control
        {
            return Ui.Field<T>(Form, name);
        }

        public string Text(string name)
        {
            return Ui.Run(() => Control<Control>(name).Text);
        }

        public void Set<T>(string name, Action<T> change) where T : Control
        {
            Ui.Run(() => change(Control<T>(name)));
        }

        public void Click(string name)
        {
            Ui.Run(() => Control<Button>(name).PerformClick());
        }

        public void WaitFor(Func<mainForm, bool> condition, int timeoutMS = 15000)
        {
            Ui.WaitFor(() => condition(Form), timeoutMS);
        }

        public void StartStream()
        {
            Click("btnStartStreamRead");
            WaitFor(f => Ui.Field<PictureBox>(f, "pbImage").Image != null);
        }

        public void Dispose()
        {
            // A test may already have closed the form itself.
            Ui.Run(() => { if (!Form.IsDisposed) Form.Close(); });
        }
    }
}
