/*
 * Calls the QUANOTRA library directly: printer, TV-out drawing, ad slideshow, marquee, pay window,
 * media player and the CPU affinity calls, each against simulated devices reset by Devices.Fresh.
 * Results come back from the device log, the last TV-out PNG snapshot, the printer's output bytes
 * and status files, and, for CPU pinning, the thread's allowed CPU list in /proc. Background work
 * such as the slideshow, marquee and media loop is awaited through the log with Devices.WaitFor or
 * fixed sleeps. The CPU test puts every thread back on all CPUs so later tests are not pinned.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using QUANOTRA;
using QUANOTRA.Printer;
using Xunit;

namespace Tests
{
    /// <summary>The library's printer, TV-out, pay window, media player and CPU calls.</summary>
    public class TvOutTests
    {
        [Fact]
        public void PrinterWritesFeedsCutsAndReportsStatus()
        {
            Devices.Fresh();
            // PNT1.in sets the printer width before Open.
            File.WriteAllText(Devices.PathOf("PNT1.in"), "576");
            Assert.True(QuanotraPrinter.Open());
            Assert.Equal(576, QuanotraPrinter.Width);

            Assert.True(QuanotraPrinter.PrintString("Total 1.00\n"));
            // An empty string succeeds yet adds no bytes, since the expected output holds only the
            // first text and the cut commands.
            Assert.True(QuanotraPrinter.PrintString(""));
            QuanotraPrinter.FullCutWithFeed(300);
            QuanotraPrinter.HalfCutWithFeed(5);
            QuanotraPrinter.FullCut();
            QuanotraPrinter.HalfCut();
            // The first feed byte, 44, is 300 modulo 256; FullCut and HalfCut send three bytes
            // each, the feed variants four.
            byte[] cuts = { 0x1D, 0x56, 0x41, 44, 0x1D, 0x56, 0x42, 5, 0x1D, 0x56, 0x30, 0x1D, 0x56, 0x31 };
            Assert.Equal(System.Text.Encoding.ASCII.GetBytes("Total 1.00\n").Concat(cuts), Devices.Out("PNT1"));

            Assert.True(QuanotraPrinter.LineFeed(24));
            Assert.True(QuanotraPrinter.BackLineFeed(10));
            QuanotraPrinter.Shade(3);
            // A back feed is logged as a negative FEED.
            Assert.Equal(new[] { "PNT1 FEED 24", "PNT1 FEED -10", "PNT1 SETAREACONSTRAST 3" }, Devices.Log().Where(l => l.StartsWith("PNT1")));

            Assert.True(QuanotraPrinter.GetPrnStatus());
            // SetPageSize returns the page bitmap to draw on; BmpToPrinter then sends it, and
            // status stays false until printing finishes.
            using (Graphics g = Graphics.FromImage(QuanotraPrinter.SetPageSize(100)))
                g.Clear(Color.White);
            QuanotraPrinter.BmpToPrinter(80);
            Assert.False(QuanotraPrinter.GetPrnStatus());       // busy printing
            Devices.WaitFor(() => QuanotraPrinter.GetPrnStatus());

            Assert.False(QuanotraPrinter.GetPaperOutStatus());
            // An empty PNT1.paperout file is enough to report paper out.
            File.WriteAllText(Devices.PathOf("PNT1.paperout"), "");
            Assert.True(QuanotraPrinter.GetPaperOutStatus());

            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Drivers\BuiltIn\QuanotraPNT"))
                k.SetValue("Cutter", 1);
            Assert.True(QuanotraPrinter.HaveCutter);
            QuanotraPrinter.Close();
        }

        [Fact]
        public void PrinterOpenFailsWithoutDevices()
        {
            Devices.None();
            Assert.False(QuanotraPrinter.Open());
        }

        [Fact]
        public void TvDrawImageDrawsInBothForms()
        {
            Devices.Fresh();
            Assert.True(TVout.Open());
            using (var b = new Bitmap(20, 10))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Lime);
                TVout.TvDrawImage(b, 1, 2, 20, 10);
                // The overload without a mode logs 0xCC, the one with TvRopMODE_D5 logs 0xD5.
                TVout.TvDrawImage(b, 3, 4, 20, 10, TvOutDrawMode.TvRopMODE_D5);
            }
            Assert.Equal(Color.Lime.ToArgb(), Devices.Png("TVOUT.png").GetPixel(5, 5).ToArgb());
            // SetSize logs a full-area draw at 0xCC and leaves the snapshot black at (5, 5).
            TVout.SetSize(640, 480);
            TVout.Close();
            Assert.Equal(new[] { "InitTvOut", "DrawImage 1 2 20 10 0xCC", "DrawImage 3 4 20 10 0xD5", "DrawImage 0 0 640 480 0xCC", "DeInit" }, Devices.Log());
            Assert.Equal(Color.Black.ToArgb(), Devices.Png("TVOUT.png").GetPixel(5, 5).ToArgb());
        }

        [Fact]
        public void AdSlideshowShowsEachImageOfTheFolderUntilStopped()
        {
            Devices.Fresh();
            string ads = Path.Combine(Devices.Dir, "ads");
            Directory.CreateDirectory(ads);
            foreach (var c in new[] { Color.Red, Color.Blue })
                using (var b = new Bitmap(50, 50))
                {
                    using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
                    b.Save(Path.Combine(ads, c.Name + ".png"));
                }
            File.WriteAllText(Path.Combine(ads, "notes.txt"), "no image");       // passed over
            TVout.Open();
            TVout.SetupADPlay(10, 20, 240, 130, Color.Yellow, 0);
            TVout.InitAD(ads);
            // The pause gives any early drawing time to show up before the check that none
            // happened.
            Thread.Sleep(300);
            Assert.DoesNotContain(Devices.Log(), l => l.StartsWith("DrawImage"));   // not yet running
            TVout.RunADPlay();
            var shown = new System.Collections.Generic.List<int>();
            for (int n = 1; n <= 2; n++)
            {
                // Each frame lands in the area set by SetupADPlay; the snapshot is 480 by 260,
                // twice 240 by 130, with the yellow background at (100, 100) and the image's
                // colour at (20, 20).
                Devices.WaitFor(() => Devices.Log().Count(l => l == "DrawImage 10 20 240 130 0xCC") == n, 5000);
                using (Bitmap b = Devices.Png("TVOUT.png"))
                {
                    Assert.Equal(new Size(480, 260), b.Size);
                    Assert.Equal(Color.Yellow.ToArgb(), b.GetPixel(100, 100).ToArgb());
                    shown.Add(b.GetPixel(20, 20).ToArgb());
                }
            }
            TVout.StopADPlay();
            // Ordering by "is red" puts blue first whatever order the folder gave, so the check
            // only needs each image shown once.
            Assert.Equal(new[] { Color.Blue.ToArgb(), Color.Red.ToArgb() }, shown.OrderBy(c => c == Color.Red.ToArgb()));
            Thread.Sleep(1500);
            // After StopADPlay and 1.5 s more, no further frame is drawn.
            Assert.Equal(2, Devices.Log().Count(l => l.StartsWith("DrawImage 10 20")));
            Assert.Contains("SetThreadCPU 3", Devices.Log());
            TVout.Close();

            Directory.CreateDirectory(Path.Combine(ads, "empty"));              // nothing to show: the slideshow ends
            TVout.InitAD(Path.Combine(ads, "empty"));
            // Read by reflection from the private static field ADthd to watch the thread end.
            var show = (Thread)typeof(TVout).GetField("ADthd", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            Devices.WaitFor(() => !show.IsAlive);
        }

        [Fact]
        public void MarqueeScrollsWithItsSettings()
        {
            Devices.Fresh();
            TVout.Open();
            TVout.InitMarquee(0, 700, 300, 40, 18, new[] { "Welcome", "Sale" }, "DejaVu Sans", Color.Navy, Color.White);
            // More than five draws at the marquee's rectangle show it keeps redrawing; the frame
            // is 300 by 40 with the navy background in its top-left pixel.
            Devices.WaitFor(() => Devices.Log().Count(l => l == "DrawImage 0 700 300 40 0xCC") > 5);
            using (Bitmap shown = Devices.Png("TVOUT.png"))
            {
                Assert.Equal(new Size(300, 40), shown.Size);
                Assert.Equal(Color.Navy.ToArgb(), shown.GetPixel(0, 0).ToArgb());
            }
            TVout.Close();
        }

        [Fact]
        public void CustomerDisplaySizeComesFromThePanelType()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Drivers\Display\DDIPU\DI1"))
                k.SetValue("PanelType", 3);
            Assert.Equal(new Size(800, 600), TVout.GetCusDisplaySize());
            Registry.LocalMachine.DeleteSubKeyTree(@"Drivers\Display\DDIPU\DI1", false);
            Assert.Equal(new Size(1280, 800), TVout.GetCusDisplaySize());
        }

        static int WhiteRows(Bitmap b, int y0, int y1)
        {
            // Counts rows in y0 to y1 − 1 holding at least one white pixel; the break stops at the
            // first so each row counts once.
            int n = 0;
            for (int y = y0; y < y1; y++)
                for (int x = 0; x < b.Width; x++)
                    if (b.GetPixel(x, y).ToArgb() == Color.White.ToArgb()) { n++; break; }
            return n;
        }

        [Fact]
        public void PayWindowShowsWelcomeThenOneOrTwoPayLines()
        {
            Devices.Fresh();
            TVout.Open();
            var pw = new PayWindow();
            pw.Start();
            Assert.Equal("DrawImage 0 0 480 60 0xCC", Devices.Log().Last());
            using (Bitmap b = Devices.Png("TVOUT.png"))
                Assert.True(WhiteRows(b, 8, 52) > 30);       // "Welcome" over the time

            pw.Text[0] = "Total 12.00";
            pw.Text[1] = "";
            pw.ShowPay();
            int one;
            using (Bitmap b = Devices.Png("TVOUT.png"))
                one = WhiteRows(b, 8, 18);
            pw.Text[1] = "Cash 20.00";
            pw.ShowPay();
            using (Bitmap b = Devices.Png("TVOUT.png"))
                Assert.True(WhiteRows(b, 8, 18) > one);     // two lines start higher
            TVout.Close();
        }

        [Fact]
        public void MediaPlayLoopsItsClipsAndStopsWhenTheListEmpties()
        {
            Devices.Fresh();
            File.WriteAllText(Devices.PathOf("a.mp4"), "");
            File.WriteAllText(Devices.PathOf("b.mp4"), "");
            TVout.Open();
            MediaPlay.MediaPath = Devices.Dir;
            MediaPlay.AddMedia("a.mp4");
            MediaPlay.AddMedia("b.mp4");
            MediaPlay.Open();
            // The two clips play in turn and the list repeats, so the third play is a again.
            Devices.WaitFor(() => Devices.Log().Count(l => l.StartsWith("PlayVideo")) >= 3);
            string[] log = Devices.Log();
            string[] plays = log.Where(l => l.StartsWith("PlayVideo")).Take(3).ToArray();
            Assert.Equal(new[] { "PlayVideo " + Devices.Dir + "/a.mp4", "PlayVideo " + Devices.Dir + "/b.mp4", "PlayVideo " + Devices.Dir + "/a.mp4" }, plays);
            int i = Array.IndexOf(log, plays[0]);
            // After each PlayVideo the log shows the big window, then the small one at half of
            // 1024 by 668, then a draw over the big area, then a message with 40004.
            Assert.Matches(@"^SetVideoWindow \d+ big 0 60 1024 668$", log[i + 1]);
            Assert.Matches(@"^SetVideoWindow \d+ small 0 60 512 334$", log[i + 2]);
            Assert.Equal("DrawImage 0 60 1024 668 0xCC", log[i + 3]);
            Assert.Matches(@"^SendMessage \d+ 0x111 40004 1$", log[i + 4]);

            MediaPlay.RemoveMedia("a.mp4");
            MediaPlay.RemoveMedia("b.mp4");
            // After both removals the current clip is left to finish; the play count then must not
            // grow in the next 0.7 s.
            Thread.Sleep(400);                   // the clip playing ends
            int n = Devices.Log().Count(l => l.StartsWith("PlayVideo"));
            Thread.Sleep(700);
            Assert.Equal(n, Devices.Log().Count(l => l.StartsWith("PlayVideo")));

            MediaPlay.SetMediaSize(false);
            // SetMediaSize(false) draws the small area and then sends 40006; the last two log
            // lines show both.
            Assert.Equal("DrawImage 0 60 512 334 0xCC", Devices.Log().Reverse().Skip(1).First());
            Assert.EndsWith(" 0x111 40006 0", Devices.Log().Last());
            MediaPlay.BigMedia();
            Assert.EndsWith(" 0x111 40005 0", Devices.Log().Last());
            MediaPlay.SmallMedia();
            Assert.EndsWith(" 0x111 40006 0", Devices.Log().Last());
            MediaPlay.PauseMedia();
            Assert.EndsWith(" 0x111 40002 0", Devices.Log().Last());
            MediaPlay.StopMedia();
            Assert.EndsWith(" 0x111 40003 0", Devices.Log().Last());
            MediaPlay.BigMedia();

            MediaPlay.AddMedia("b.mp4");
            // Adding a clip to the empty list starts playback again; ClearAllMedia then stops it
            // as the removals did.
            Devices.WaitFor(() => Devices.Log().Count(l => l.StartsWith("PlayVideo")) > n);
            MediaPlay.ClearAllMedia();
            Thread.Sleep(400);
            n = Devices.Log().Count(l => l.StartsWith("PlayVideo"));
            Thread.Sleep(700);
            Assert.Equal(n, Devices.Log().Count(l => l.StartsWith("PlayVideo")));
            MediaPlay.Close();
            TVout.Close();
        }

        /// <summary>
        /// Used below to restore affinity; the size 8 is the byte length of the one ulong mask
        /// word.
        /// </summary>
        [DllImport("libc")]
        static extern int sched_setaffinity(int pid, IntPtr size, ulong[] mask);

        static string CpusAllowed()
        {
            // thread-self makes this report the calling thread, which is why it runs inside t for
            // the thread check.
            return File.ReadAllLines("/proc/thread-self/status").First(l => l.StartsWith("Cpus_allowed_list:")).Split('\t').Last();
        }

        [Fact]
        public void CpuCallsPinAndReportTheCpu()
        {
            Devices.Fresh();
            Assert.Equal(Environment.ProcessorCount, WINAPI.GetCPUs());
            string pinned = null;
            int got = 0;
            var t = new Thread(() => { WINAPI.SetThreadCPU(2); got = WINAPI.GetThreadCPU(); pinned = CpusAllowed(); });
            t.Start();
            t.Join();
            Assert.Equal(2, got);
            // The library numbers CPUs from 1 and the kernel list from 0, so CPU 2 shows as 1; the
            // modulo makes the expectation 0 on a one-CPU machine.
            Assert.Equal((1 % Environment.ProcessorCount).ToString(), pinned);

            WINAPI.SetProcessCPU(1);
            Assert.Equal(1, WINAPI.GetProcessCPU());
            Assert.Equal("0", CpusAllowed());
            foreach (string task in Directory.GetDirectories("/proc/self/task"))     // every CPU again for the other tests
                sched_setaffinity(int.Parse(Path.GetFileName(task)), (IntPtr)8, new[] { ulong.MaxValue });

            WINAPI.DebugMsg("hello");
            // Only the three setter calls log; GetCPUs and the getters add nothing.
            Assert.Equal(new[] { "SetThreadCPU 2", "SetProcessCPU 1", "DebugMsg hello" }, Devices.Log());
        }
    }
}
