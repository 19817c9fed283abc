using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace SeltaRel.Tests
{
    // Run in a process of its own: all bitmap frame buffers of a process share one geometry.
    [Trait("Part", "Bench")]
    public class BenchTests
    {
        [Fact]
        public void SenderFillsTheBufferAndReceiverShowsTheNewestFrame()
        {
            TestForm bench = Ui.Run(() => { TestForm form = new TestForm(); form.Show(); return form; });
            Form sender = Ui.Field<Form>(bench, "sender"), receiver = Ui.Field<Form>(bench, "receiver");
            // a stop while the frames are still being built ends the sending, and it can start again
            Ui.Run(() => Ui.Field<Button>(sender, "btnStartSending").PerformClick());
            Ui.Run(() => Ui.Field<Button>(sender, "btnStopSending").PerformClick());
            Ui.WaitFor(() => !Ui.Field<bool>(sender, "loopActive"), 60000);
            Ui.Run(() => Ui.Field<Button>(sender, "btnStartSending").PerformClick());
            double measured = 0;
            Ui.WaitFor(() => double.TryParse(Ui.Field<TextBox>(sender, "tbMeasured").Text, out measured) && measured > 0, 60000);
            Ui.Run(() => Ui.Field<Button>(receiver, "btnStartReceive").PerformClick());
            PictureBox shown = Ui.Field<PictureBox>(receiver, "pbReceivedImage");
            // the newest frame: a white band from the top over a black rest
            Ui.WaitFor(() => shown.Image != null && ((Bitmap)shown.Image).GetPixel(0, 0).R == 255, 30000);
            Assert.Equal(0, Ui.Run(() => ((Bitmap)shown.Image).GetPixel(1000, 1999).R));
            // closing the sender's window ends its sending
            Ui.Run(() => sender.Close());
            Ui.Run(() => Ui.Field<Button>(receiver, "btnStopReceive").PerformClick());
            Ui.WaitFor(() => !Ui.Field<bool>(sender, "loopActive") && !Ui.Field<bool>(receiver, "loopActive"));
            Ui.Run(() => bench.Close());
        }
    }
}
