/*
 * Drives the printer device "PNT1:": Open reads its dot width, hands the device handle to native
 * code in tvout.dll and starts a worker thread. A print job draws into the bitmap from
 * SetPageSize, passes it on with BmpToPrinter, then calls Start and polls GetStatus until Done;
 * the worker sets Done once the device reports ready several times in a row. Byte commands, cuts,
 * feeds and contrast go straight to the device. All state is static, so one printer is handled at
 * a time.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using QUANOTRA;
using QUANOTRA.Printer;

namespace QUANOTRA.Printer
{
    public static class QuanotraPrinter
    {
        private const string DllName = "tvout.dll";

        public static int Width
        {
            get { return m_PrnWidth; }
        }

        public static bool HaveCutter
        {
            get
            {
                // The registry is read once; if the key or value is missing the exception is
                // swallowed, HaveCutter stays false and is not rechecked.
                if (!ChkCutter)
                {
                    try
                    {
                        Microsoft.Win32.RegistryKey r = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Drivers\BuiltIn\QuanotraPNT", false);
                        uint u = Convert.ToUInt32(r.GetValue("Cutter"));
                        r.Close();
                        Cutter = !(u == 0);
                    }
                    catch
                    {
                    }
                    ChkCutter = true;
                }
                return Cutter;
            }
        }

        public static bool Open()
        {
            byte[] buf = new byte[4];
            int cnt = 0;

            Printer = new Device("PNT1:", WINAPI.GENERIC_READ | WINAPI.GENERIC_WRITE);
            if (!Printer.Open())
            {
                return false;
            }
            // GETDOTWIDTH returns the print width in dots as a little-endian int. If the call
            // fails, 384 dots is assumed.
            if (Printer.IOControl((int)PRN_IOCTRL.GETDOTWIDTH, null, 0, buf, 4, ref cnt))
            {
                m_PrnWidth = CovTool.toInt(buf, 0);
            }
            else
            {
                m_PrnWidth = 384;
            }

            // On failure the device is closed and no worker thread is started.
            if (!InitPrinter((uint)Printer.Handle, m_PrnWidth))
            {
                Printer.Close();
                return false;
            }

            PrnThd = new Thread(PrnOrder);
            PrnThd.Start();
            return true;
        }

        public static Bitmap SetPageSize(int Height)
        {
            // A Bitmap returned by an earlier call is disposed here and must no longer be used.
            if (PrnBitMap != null) PrnBitMap.Dispose();

            // The width is the printer's dot width set by Open; only the height is the caller's.
            PrnBitMap = new Bitmap(m_PrnWidth, Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            return PrnBitMap;
        }

        public static void Close()
        {
            // The worker is aborted before the page bitmap, native state and device are released.
            // The short sleep gives the abort time to land.
            if (PrnThd != null) PrnThd.Abort();
            Thread.Sleep(100);
            if (PrnBitMap != null) PrnBitMap.Dispose();
            DeInit();
            if (Printer != null) Printer.Close();
        }

        public static bool GetPrnStatus()
        {
            int cnt = 0;
            byte[] buf = new byte[4];

            Printer.IOControl((int)PRN_IOCTRL.GETSTATUS, buf, 4, null, 0, ref cnt);

            // A zero first byte from GETSTATUS means the printer reports ready.
            return (buf[0] == 0);
        }

        public static bool GetPaperOutStatus()
        {
            int cnt = 0;
            byte[] buf = new byte[4];

            Printer.IOControl((int)PRN_IOCTRL.PAPER_STATUS, buf, 4, null, 0, ref cnt);

            // A non-zero first byte from PAPER_STATUS means the paper is out.
            return (buf[0] != 0);
        }

        /// <summary>
        /// Sends a signed dot count through FEED. The sign bit selects the feed
        /// direction.
        /// </summary>
        static private bool Feed(int feed)
        {
            int cnt = 0;
            byte[] buf = new byte[4];

            CovTool.IntToByte(feed, buf, 0);

            return Printer.IOControl((int)PRN_IOCTRL.FEED, buf, buf.Length, null, 0, ref cnt);
        }

        public static bool LineFeed(int feed)
        {
            // Clearing the sign bit marks a forward feed, so LineFeed(24) sends 24.
            feed = feed & int.MaxValue;

            return Feed(feed);
        }

        public static bool BackLineFeed(int feed)
        {
            // Negating already gives a positive count the sign bit, so BackLineFeed(10) sends F6
            // FF FF FF; the OR sets the bit even for 0.
            feed = -feed;
            feed = feed | int.MinValue;

            return Feed(feed);
        }

        public static bool Write(byte[] buf, int len)
        {
            return Printer.Write(buf, len);
        }

        public static bool PrintString(string s)
        {
            // Only the low byte of each character is sent. An empty string makes Str2Byte return
            // null, and nothing is sent.
            byte[] buf = CovTool.Str2Byte(s);
            return buf == null || Printer.Write(buf, buf.Length);
        }

        public static void BmpToPrinter(int Height)
        {
            IntPtr hbm;

            PrnHeight = Height;
            // GetHbitmap makes a GDI copy that the native call reads and that is deleted right
            // after; SetPageSize must have run first.
            hbm = PrnBitMap.GetHbitmap();
            PrintImage(hbm, m_PrnWidth, PrnHeight);
            WINAPI.DeleteObject(hbm);
        }

        public static void Start()
        {
            // Set before signalling, so a caller polling GetStatus does not see the previous job's
            // Done.
            PrnStep = PrnStatus.Start;
            eventWaitStart.Set();
        }

        public static PrnStatus GetStatus()
        {
            return PrnStep;
        }

        public static void FullCutWithFeed(int line)
        {
            byte[] buf = {0x1D,0x56,0x41,0x00};

            // Only the low 8 bits of line are sent.
            buf[3] = (byte)line;
            Write(buf, buf.Length);
        }

        public static void HalfCutWithFeed(int line)
        {
            byte[] buf = { 0x1D, 0x56, 0x42, 0x00 };

            buf[3] = (byte)line;
            Write(buf, buf.Length);
        }

        public static void FullCut()
        {
            byte[] buf = { 0x1D, 0x56, 0x30 };
            Write(buf, buf.Length);
        }

        public static void HalfCut()
        {
            byte[] buf = { 0x1D, 0x56, 0x31 };
            Write(buf, buf.Length);
        }

        public static void Shade(int ct)
        {
            int cnt = 0;
            byte[] buf = new byte[4];

            CovTool.IntToByte(ct, buf, 0);
            Printer.IOControl((int)PRN_IOCTRL.SETAREACONSTRAST, buf, buf.Length, null, 0, ref cnt);
        }

        [DllImport("tvout.dll", EntryPoint = "DeInit")]
        private static extern void DeInit();

        [DllImport("tvout.dll", EntryPoint = "InitPrinter")]
        private static extern bool InitPrinter(uint handle, int width);

        [DllImport("tvout.dll", EntryPoint = "PrintImage")]
        private static extern bool PrintImage(IntPtr hbm, int Width, int Height);

        private static PrnStatus PrnStep = PrnStatus.Stop;
        private static Bitmap PrnBitMap = null;
        private static int PrnHeight = 0;
        private static AutoResetEvent eventWaitStart = new AutoResetEvent(false);
        private static Thread PrnThd = null;
        private static int m_PrnWidth;
        private static bool Cutter = false;
        private static bool ChkCutter = false;
        private static Device Printer = null;

        private static void PrnOrder()
        {
            while (true)
            {
                // Auto-reset: each Start wakes one pass, and a Start given during a pass is kept
                // for the next one.
                eventWaitStart.WaitOne();
                // PrnHeight stays 0 until BmpToPrinter runs; with nothing sent the job is done at
                // once.
                if (PrnHeight != 0)
                {
                    PrnStep = PrnStatus.PrintNow;
                    // The device must report ready on 4 polls in a row, 50 ms apart, about 200 ms,
                    // before the job is done; any busy report restarts the count.
                    int wc = 4; // wait counter
                    while (PrnStep == PrnStatus.PrintNow)
                    {
                        if (GetPrnStatus())
                        {
                            wc--;
                            if (wc == 0)
                            {
                                PrnStep = PrnStatus.Done;
                                break;
                            }
                        }
                        else wc = 4;
                        Thread.Sleep(50);
                    }
                }
                else
                {
                    PrnStep = PrnStatus.Done;
                }
            }
        }
    }
}
