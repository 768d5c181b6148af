/*
 * Drives three demo applications through their WinForms forms against simulated devices, checking
 * logged TV-out draws, printer output and the process's CPU time. Each test resets the devices
 * with Devices.Fresh or removes them with Devices.None, then builds and shows a form, feeds input
 * files or clicks named buttons, and reads back log lines, PNG snapshots and device output.
 * Registry values under HKLM set the printer cutter and the panel type before a form reads them.
 * The exit buttons must dispose the form and leave "DeInit" as the last log line.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>CusTouchTest, PrinterDemo and SMPDemo, driven through their forms.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Writes Cutter under the printer driver key, creating the key if absent; the printing
        /// test sets 1 before its form starts.
        /// </summary>
        static void SetCutter(int on)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Drivers\BuiltIn\QuanotraPNT"))
                k.SetValue("Cutter", on);
        }

        static void NoPanelType()
        {
            // The false argument makes a missing key no error, so this works whether or not an
            // earlier test left a PanelType behind.
            Registry.LocalMachine.DeleteSubKeyTree(@"Drivers\Display\DDIPU\DI1", false);
        }

        [Fact]
        public void CusTouchTestDrawsEachFingerAndClearsItOnLift()
        {
            Devices.Fresh();
            NoPanelType();                       // TV size 1280x800
            var f = new CusTouchTest.Form1();
            f.Show();
            Devices.Put("TCH2.in", "0 5000 5000 DOWN|PRIMARY\n");
            // 590 and 350 are half of 1280 and 800 less 50, half of the 100-pixel square, so the
            // square is centred on the touch; the pixel check reads the square's colour.
            Assert.Equal("DrawImage 590 350 100 100 0xE6", Devices.LogLine("DrawImage 590"));
            Assert.Equal(Color.Red.ToArgb(), Devices.Png("TVOUT.png").GetPixel(50, 50).ToArgb());

            Devices.Put("TCH2.in", "1 1000 2000 DOWN\n");
            // For 1000, 2000 the same arithmetic gives 128 − 50 = 78 and 160 − 50 = 110, a tenth
            // across and a fifth down.
            Assert.Equal("DrawImage 78 110 100 100 0xE6", Devices.LogLine("DrawImage 78"));
            Assert.Equal(Color.Blue.ToArgb(), Devices.Png("TVOUT.png").GetPixel(50, 50).ToArgb());

            // Three events in one write: finger 0 moves and lifts, then finger 1 lifts; each lift
            // redraws its square's place with 0xD5 and the snapshot turns black.
            Devices.Put("TCH2.in", "0 5000 5000 MOVE|PRIMARY\n0 5200 5000 UP|PRIMARY\n1 1000 2000 UP\n");
            Assert.Equal("DrawImage 590 350 100 100 0xD5", Devices.LogLine("DrawImage 590 350 100 100 0xD5"));
            Assert.Equal("DrawImage 78 110 100 100 0xD5", Devices.LogLine("DrawImage 78 110 100 100 0xD5"));
            Assert.Equal(Color.Black.ToArgb(), Devices.Png("TVOUT.png").GetPixel(50, 50).ToArgb());

            Devices.Click(f, "btExit");
            Assert.True(f.IsDisposed);
            Assert.Equal("DeInit", Devices.Log().Last());
        }

        [Fact]
        public void CusTouchTestWithoutDevicesSaysTvOutInitError()
        {
            Devices.None();
            var f = new CusTouchTest.Form1();
            Assert.Contains("TV out Init Error!", Devices.MessageBoxes(() => f.Show()));
            Assert.True(f.IsDisposed);
        }

        static PrinterDemo.Form1 StartPrinterDemo(string width)
        {
            Devices.Fresh();
            // A null width leaves PNT1.in unwritten, which the first printer test shows gives a
            // 384-dot picture box.
            if (width != null)
                File.WriteAllText(Devices.PathOf("PNT1.in"), width);
            var f = new PrinterDemo.Form1();
            f.Show();
            return f;
        }

        [Fact]
        public void PrinterDemoPrintsTheUsedHeightCutsAndWaitsForDone()
        {
            SetCutter(1);
            var f = StartPrinterDemo(null);
            var pb = Devices.Field<System.Windows.Forms.PictureBox>(f, "pictureBox1");
            Assert.Equal(384, pb.Width);
            // Lets the form paint before the top 36 rows are captured from the screen; the
            // bottom-right pixel must be white and some ink must reach past x = 100.
            Devices.Pump(300);
            using (var screen = new Bitmap(384, 36))
            {
                using (Graphics g = Graphics.FromImage(screen))
                    g.CopyFromScreen(pb.PointToScreen(Point.Empty), Point.Empty, screen.Size);
                Assert.Equal(Color.White.ToArgb(), screen.GetPixel(383, 35).ToArgb());
                Assert.True(InkRight(screen, 0, 36) > 100);      // the font page's first line is on screen
            }

            Devices.Click(f, "btPrint");
            Assert.Equal(QUANOTRA.Printer.PrnStatus.Done, QUANOTRA.Printer.QuanotraPrinter.GetStatus());
            using (Bitmap page = Devices.Png("PNT1.png"))
                Assert.Equal(new Size(384, 624), page.Size);
            Assert.Equal(new byte[] { 0x1D, 0x56, 0x41, 20 }, Devices.Out("PNT1"));
            Assert.True(QUANOTRA.Printer.QuanotraPrinter.GetPrnStatus());   // the printer is ready again

            Devices.Click(f, "btEnd");
            Assert.True(f.IsDisposed);
            Assert.Equal("DeInit", Devices.Log().Last());
        }

        static int InkRight(Bitmap b, int y0, int y1)
        {
            // Returns the largest x of any pixel whose red is below 128 in rows y0 to y1 − 1, or
            // -1 when those rows hold none, as a measure of how far ink reaches.
            int right = -1;
            for (int y = y0; y < y1; y++)
                for (int x = 0; x < b.Width; x++)
                    if (b.GetPixel(x, y).R < 128 && x > right) right = x;
            return right;
        }

        [Fact]
        public void PrinterDemoPrefixesEachLineOnA576DotPrinter()
        {
            var f = StartPrinterDemo(null);
            int plain = InkRight((Bitmap)Devices.Field<System.Windows.Forms.PictureBox>(f, "pictureBox1").Image, 0, 36);
            Devices.Click(f, "btEnd");

            f = StartPrinterDemo("576");
            var pb = Devices.Field<System.Windows.Forms.PictureBox>(f, "pictureBox1");
            Assert.Equal(576, pb.Width);
            // The 576-dot run must reach over 100 dots further right than the 384-dot run in the
            // same rows.
            Assert.True(InkRight((Bitmap)pb.Image, 0, 36) > plain + 100);
            Devices.Click(f, "btEnd");
        }

        [Fact]
        public void PrinterDemoWithoutDevicesShowsItsOpenError()
        {
            Devices.None();
            var f = new PrinterDemo.Form1();
            Assert.Contains("Error! Open Printer Driver Error!", Devices.MessageBoxes(() => f.Show()));
            Assert.True(f.IsDisposed);
        }

        static TimeSpan Busy(int ms)
        {
            // Counts processor time the whole process used while this thread slept, so nearly all
            // of it comes from other threads, here the demo's load threads.
            TimeSpan t0 = Process.GetCurrentProcess().TotalProcessorTime;
            System.Threading.Thread.Sleep(ms);
            return Process.GetCurrentProcess().TotalProcessorTime - t0;
        }

        [Fact]
        public void SmpDemoLoadsTheCpuWhileOnAndStopsOnOff()
        {
            Devices.Fresh();
            var f = new SMPDemo.Form1();
            f.Show();
            for (int n = 1; n <= 4; n++)
                Devices.LogLine("SetThreadCPU " + n);

            Devices.Click(f, "btCpuOn2");
            TimeSpan on = Busy(1000);
            // At least 10 ms of CPU in one second of sleep while load is on; after the off button
            // and a 50 ms pump the next second must use less.
            Assert.True(on.TotalMilliseconds >= 10);
            Devices.Click(f, "btCpuOff2");
            Devices.Pump(50);
            Assert.True(Busy(1000) < on);

            Devices.Click(f, "btExit");
            Assert.True(f.IsDisposed);
        }
    }
}
