/*
 * Entry point: runs the TestForm frame-buffer bench on the Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace SeltaRel
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new TestForm());
        }
    }
}
