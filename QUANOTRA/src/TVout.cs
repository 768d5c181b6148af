/*
 * Wraps the native TvOut.dll video output and runs two optional background displays on it. Images
 * reach the screen through TvDrawImage, which makes a GDI handle from a Bitmap for each call.
 * InitAD starts a slideshow thread over the files in a folder, gated by RunADPlay and StopADPlay;
 * InitMarquee with position arguments starts a thread that scrolls messages sideways through a
 * strip. Close aborts both threads, fills the m_size area with black and releases the native side.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading;

namespace QUANOTRA
{
    /// <summary>
    /// Raster operation of DrawImage; each value is the operation's index.
    /// </summary>
    public enum TvOutDrawMode
    {
        SRCCOPY = 0xCC,
        TvRopMODE_D5 = 0xD5,
        TvRopMODE_E6 = 0xE6,
    }

    public static class TVout
    {
        private const string DllName = "TvOut.dll";

        public enum DisplayType
        {
            LCD1280x800 = 1,
            LCD1024x768 = 2,
            LCD800x600 = 3,
            LCD1366x768 = 4,
        }

        public static Size GetCusDisplaySize()
        {
            // This size is also returned when the key is missing, as OpenSubKey then gives null
            // and the exception is caught, or when PanelType holds an unlisted number such as 0.
            Size size=new Size(1280,800);

            try
            {
                Microsoft.Win32.RegistryKey r = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Drivers\Display\DDIPU\DI1", false);
 
                DisplayType type = (DisplayType)Convert.ToUInt32(r.GetValue("PanelType", 0));

                switch (type)
                {
                    case DisplayType.LCD800x600:
                        size = new Size(800, 600);
                        break;
                    case DisplayType.LCD1024x768:
                        size = new Size(1024, 768);
                        break;
                    case DisplayType.LCD1280x800:
                        size = new Size(1280, 800);
                        break;
                    case DisplayType.LCD1366x768:
                        size = new Size(1366, 768);
                        break;
                    default:
                        break;
                }
            }
            catch
            {
            }
            return size;
        }

        [DllImport("TvOut.dll", EntryPoint = "InitTvOut")]
        private static extern uint InitTvOut();

        [DllImport("TvOut.dll", EntryPoint = "DrawImage")]
        private static extern bool DrawImage(IntPtr hbm, int x, int y, int Width, int Height, int sx, int sy, TvOutDrawMode mode);
 
        [DllImport("TvOut.dll", EntryPoint = "SetVideoWindow")]
        public static extern void SetVideoWindow(IntPtr hWnd, bool big, int x, int y, int Width, int Height);

        [DllImport("TvOut.dll", EntryPoint = "DeInit")]
        private static extern void DeInit();

        [DllImport("TvOut.dll", EntryPoint = "PlayVideo")]
        public static extern IntPtr PlayVideo(string fn);

        [DllImport("TvOut.dll", EntryPoint = "WaitForPlay")]
        public static extern void WaitForPlay();

        public static void TvDrawImage(Bitmap bmp, int x, int y, int width, int height)
        {
            // Drawing starts from the bitmap's top-left corner (source 0,0); the GDI handle made
            // here is deleted after each call.
            IntPtr hbm = bmp.GetHbitmap();

            DrawImage(hbm, x, y, width, height, 0, 0, TvOutDrawMode.SRCCOPY);
            WINAPI.DeleteObject(hbm);
        }

        public static void TvDrawImage(Bitmap bmp, int x, int y, int width, int height, TvOutDrawMode mode)
        {
            IntPtr hbm = bmp.GetHbitmap();

            DrawImage(hbm, x, y, width, height, 0, 0, mode);
            WINAPI.DeleteObject(hbm);
        }

        private static Size m_size = new Size(1024, 768);

        public static void SetSize(int width, int height)
        {
                // Close uses this size for the black fill.
                m_size = new Size(width, height);
        }

        public static bool Open()
        {
            // The native init returns 0 on success.
            return InitTvOut()==0;
        }

        public static void Close()
        {
            if (marqueethd != null) marqueethd.Abort();
            if(ADthd!=null) ADthd.Abort();
            MediaPlay.VideoArea(0, 0, m_size.Width, m_size.Height, Color.Black);
            DeInit();
        }

        /// <summary>
        /// A.D. Message
        /// </summary>
        private static int m_adx = 0;
        private static int m_ady = 0;
        private static int m_adw = 480;
        private static int m_adh = 260;
        private static int m_add=3;
        private static Color m_adc = Color.YellowGreen;

        public static void InitAD(string path)
        {
            ADPath = path;
            ADthd = new Thread(ADPlay);
            ADthd.Start();
        }

        public static void RunADPlay()
        {
            // ADPlayEvent is manual-reset: once set the slideshow keeps advancing until StopADPlay
            // resets it, then pauses before the next image.
            ADPlayEvent.Set();
        }

        public static void StopADPlay()
        {
            ADPlayEvent.Reset();
        }

        public static void SetupADPlay(int x,int y,int w,int h,Color col,int sec)
        {
            m_adx = x; m_ady = y; m_adw = w; m_adh = h;
            m_adc = col;
            // A zero delay becomes one second; it is reread before each sleep, as are position and
            // size.
            m_add = (sec==0 ? 1 : sec)  ;
         }
        private static string ADPath;

        private static void ADPlay()
        {
            WINAPI.SetThreadCPU(3);

            Bitmap bmp = new Bitmap(480, 260, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            Graphics gr=Graphics.FromImage(bmp);
            // The brush is made once at thread start, so a colour set by SetupADPlay after InitAD
            // has no effect.
            Brush brs = new SolidBrush(m_adc);
            System.IO.DirectoryInfo folder = new System.IO.DirectoryInfo(ADPath);
            // The file list is read once; files added later are not shown.
            System.IO.FileInfo[] fi = folder.GetFiles();
            Bitmap[] bp = new Bitmap[fi.Length];

            while(true)
            {
                bool shown = false;
                for (int i = 0; i < fi.Length;i++ )
                {
                    ADPlayEvent.WaitOne();
                    // Each file is loaded on first display and then kept for later loops; a file
                    // that is no image is passed over.
                    try { if(bp[i]==null) bp[i]=new Bitmap(fi[i].FullName); }
                    catch (ArgumentException) { continue; }
                    // The canvas is fixed at 480x260 whatever m_adw and m_adh hold; the image sits
                    // at 5,5 inside a margin of the background colour, and anything larger is
                    // clipped.
                    gr.FillRectangle(brs, 0, 0, 480, 260);

                    gr.DrawImage(bp[i], 5, 5);
                    TVout.TvDrawImage(bmp, m_adx, m_ady, m_adw, m_adh);
                    shown = true;
                    Thread.Sleep(m_add*1000);
                }
                // A folder without an image has nothing to show, ever: the slideshow ends.
                if (!shown) return;
            }
        }

        /// <summary>
        /// Top Marquee Message
        /// </summary>

        private static int m_mqx=0;      /// ads column
        private static int m_mqy=300;    /// ads row 
        private static int m_mqw=480;     /// ads width
        private static int m_mqh=32;      /// ads height
        private static int m_mqfsz = 20;  /// text font size

        static Bitmap[] Msgbmp = null;
        static Graphics marqueegr = null;
        static Bitmap marqueebmp = null;
        static int MsgCount;
        private static Thread marqueethd = null;
        private static Thread ADthd = null;

        private static ManualResetEvent ADPlayEvent = new ManualResetEvent(false);
        private static string[] m_TestMsg;
        private static string m_FontName;
        private static Color m_BackColor;
        private static Color m_ForeColor;

        public static void InitMarquee(string[] TestMsg, string FontName, Color BackColor, Color ForeColor)
        {
            MsgCount = TestMsg.Length;
            Msgbmp = new Bitmap[MsgCount];

            Font f = new Font(FontName, m_mqfsz);
            Brush bb = new SolidBrush(BackColor);
            Brush bt = new SolidBrush(ForeColor);

            marqueebmp = new Bitmap(m_mqw, m_mqh, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            marqueegr = Graphics.FromImage(marqueebmp);
            marqueegr.Clear(BackColor);
            TVout.TvDrawImage(marqueebmp, m_mqx, m_mqy, m_mqw, m_mqh);

            //init draw message
            for (int i = 0; i < TestMsg.Length; i++)
            {
                // Text is drawn at x = m_mqw, leaving a strip-wide blank on both sides, so it
                // scrolls in from the right edge and fully out at the left; with a 480 strip and
                // text 300 pixels wide the bitmap is 1260 wide.
                int w = (int)marqueegr.MeasureString(TestMsg[i], f).Width + m_mqw * 2;
                int h = m_mqh;
                Msgbmp[i] = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(Msgbmp[i]))
                {
                    g.FillRectangle(bb, 0, 0, w, h);
                    g.DrawString(TestMsg[i], f, bt, m_mqw, 2);
                }
            }
            // The message bitmaps keep the rendered text, so font and brushes are no longer
            // needed.
            f.Dispose(); bb.Dispose(); bt.Dispose();
        }

        public static void InitMarquee(int x, int y, int width, int height, int fontsize, string[] TestMsg, string FontName, Color BackColor, Color ForeColor)
        {
            // Stored in statics for the thread, which builds its bitmaps itself through the other
            // overload and runs until Close.
            m_mqx = x;m_mqy = y;m_mqw = width;m_mqh = height;m_mqfsz = fontsize;
            m_TestMsg = TestMsg;m_FontName = FontName;m_ForeColor = ForeColor;m_BackColor = BackColor;
            marqueethd = new Thread(marquee);
            marqueethd.Start();
        }

        static private void marquee()
        {
            int start_x = 0, msg =0;

            WINAPI.SetThreadCPU(3);

            InitMarquee(m_TestMsg, m_FontName, m_BackColor,m_ForeColor);

            while (true)
            {
                start_x = 0;
                while (true)
                {
                    // Copies a strip-wide window starting at start_x, moving one pixel per frame
                    // about every 20 ms.
                    marqueegr.DrawImage(Msgbmp[msg], new Rectangle(0, 0, m_mqw, Msgbmp[msg].Height), new Rectangle(start_x, 0, m_mqw, Msgbmp[msg].Height), GraphicsUnit.Pixel);
                    TvDrawImage(marqueebmp, m_mqx, m_mqy, m_mqw, m_mqh);
                    start_x++;
                    // In the 1260 example, start_x runs 0 to 780, 781 frames, before the next
                    // message; after the last message it wraps to the first.
                    if (start_x + m_mqw > Msgbmp[msg].Width)
                    {
                        if (++msg >= MsgCount) msg = 0;
                        break;
                    }
                    Thread.Sleep(20);
                }
            }
        }       
    }
}
