/*
 * Plays a list of video files one after another on a background thread and lets other threads
 * steer the player window. AddMedia signals PlayEvent, which releases PlayerProc. Each round,
 * PlayerProc picks the file at PlayIndex, starts it through TVout, stores the returned window
 * handle, paints the video area and waits for playback to end before moving on. The public
 * controls send WM_COMMAND messages to that stored handle, so they do nothing until the first file
 * has started.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Drawing;

namespace QUANOTRA
{
    public static class MediaPlay
    {
        #region Window Message Declare
        [DllImport("coredll", EntryPoint = "SendMessage")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, Int32 wParam, uint lParam);

        const int WM_COMMAND = 0x111;

        const int WA_INIT = 40000;
        const int WA_PLAY = 40001;
        const int WA_PAUSE = 40002;
        const int WA_STOP = 40003;
        const int WA_START = 40004;
        const int WA_BIG = 40005;
        const int WA_SMALL = 40006;

        /// <summary>
        /// Returns zero without sending while no player window exists; any exception from the call
        /// is swallowed and also gives zero.
        /// </summary>
        static IntPtr SendMsg(uint Msg, Int32 wParam, uint lParam)
        {
            IntPtr retPtr = IntPtr.Zero;
            try
            {
                if (hWnd != IntPtr.Zero)
                {
                    retPtr = SendMessage(hWnd, Msg, wParam, lParam);
                }
            }
            catch
            {
            }
            return retPtr;
        }
        #endregion

        #region 播放器指针
        static Thread thdPlay = null;
        /// <summary>
        /// Written by the player thread for each new file and read by the control methods on other
        /// threads.
        /// </summary>
        static IntPtr hWnd = IntPtr.Zero;
        /// <summary>
        /// Manual-reset, so it stays signalled while the list has items, and the loop keeps playing
        /// file after file without new signals.
        /// </summary>
        static ManualResetEvent PlayEvent = new ManualResetEvent(false);
        static MediaList m_list = new MediaList();
        /// <summary>
        /// Used only on the player thread; it wraps to 0 once it reaches the list's count, so with
        /// three files the order is 0, 1, 2, 0.
        /// </summary>
        static int PlayIndex = 0;
        #endregion

        #region 对外接口
        /// <summary>
        /// Joined to each file name with a backslash: MediaPath "Storage" and name "a.avi" give
        /// "Storage\a.avi", and the empty default gives "\a.avi".
        /// </summary>
        public static string MediaPath = "";
        public static void Open()
        {
            thdPlay = new Thread(PlayerProc);
            thdPlay.Start();
        }
        /// <summary>
        /// Aborts the player thread and gives it 100 ms before sending a stop to the last window
        /// handle it stored.
        /// </summary>
        public static void Close()
        {
            if (thdPlay != null)
            {
                thdPlay.Abort();
                Thread.Sleep(100);
            }
            StopMedia();
        }
        static bool m_BigSize = true;
        static Rectangle BigWindow = new Rectangle(0, 60, 1024, 668);
        static Rectangle SmallWindow = new Rectangle(0, 60, 512, 334);
        /// <summary>
        /// Used at once for painting, but the player window receives new rectangles only when the
        /// next file starts.
        /// </summary>
        public static void SetBigWindow(int x, int y, int w, int h)
        {
            BigWindow = new Rectangle(x, y, w, h);
        }
        public static void SetSmallWindow(int x, int y, int w, int h)
        {
            SmallWindow = new Rectangle(x, y, w, h);
        }
        public static void AddMedia(string fn)
        {
            m_list.Add(fn);
            PlayEvent.Set();
        }
        /// <summary>
        /// Removing the last item resets the event, so the loop blocks once its current file ends;
        /// the file now playing is not stopped here.
        /// </summary>
        public static void RemoveMedia(string fn)
        {
            m_list.Remove(fn);
            if (m_list.Count == 0)
                PlayEvent.Reset();
        }
        public static void ClearAllMedia()
        {
            m_list.Clear();
            PlayEvent.Reset();
        }
        public static void PauseMedia()
        {
            SendMsg(WM_COMMAND, WA_PAUSE, 0);
        }
        public static void PlayMedia()
        {
            EnableVideoArea();
            SendMsg(WM_COMMAND, WA_PLAY, 0);
        }
        public static void StopMedia()
        {
            SendMsg(WM_COMMAND, WA_STOP, 0);
        }
        public static bool BigSize
        {
            get { return m_BigSize; }
        }
        public static void SetMediaSize(bool big)
        {
            m_BigSize = big;
            EnableVideoArea();
            SendMsg(WM_COMMAND, big ? WA_BIG : WA_SMALL, 0);
        }
        public static void BigMedia()
        {
            SetMediaSize(true);
        }
        public static void SmallMedia()
        {
            SetMediaSize(false);
        }
        public static void StartMedia()
        {
            EnableVideoArea();
            // lParam is 1 for the big window and 0 for the small one.
            SendMsg(WM_COMMAND, WA_START, (uint)(m_BigSize ? 1 : 0));
        }
        #endregion

        #region 播放器实现代码
        //---------------------------------------------------------
        delegate void ClearTextBoxCallBack();
        delegate void TextBoxCallBack(string msg);
        /// <summary>
        /// Fills the rectangle on the TV output with one colour in 24-bit RGB so the video has a plain
        /// background to appear over.
        /// </summary>
        public static void VideoArea(int x, int y, int width, int height, Color col)
        {
            using (Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                using (Graphics gr = Graphics.FromImage(bmp))
                {
                    gr.Clear(col);
                }
                TVout.TvDrawImage(bmp, x, y, width, height);
            }
        }
        public static void EnableVideoArea()
        {
            int x, y, w, h;
            // Paints the rectangle for the current size with the colour 0,0,1; this runs before
            // every play, start and size change.
            if ( m_BigSize)
            {
                x = BigWindow.X; y = BigWindow.Y;
                w = BigWindow.Width;
                h = BigWindow.Height;
            }
            else
            {
                x = SmallWindow.X; y = SmallWindow.Y;
                w = SmallWindow.Width;
                h = SmallWindow.Height;
            }
            VideoArea(x, y, w, h, Color.FromArgb(0, 0, 1));
        }
        //--------------------------------------------------------
        private static void PlayerProc()
        {
            WINAPI.SetThreadCPU(2);
            hWnd = IntPtr.Zero;

            while (true)
            {
                PlayEvent.WaitOne();

                // An empty list here means items were removed after the signal, so the event is
                // reset and the loop waits again.
                int count = m_list.Count;
                if (count == 0)
                {
                    PlayEvent.Reset();
                    continue;
                }
                if (PlayIndex >= count)
                    PlayIndex = 0;
                string fn = m_list.GetList(PlayIndex);
                // The list may have shrunk since Count was read; the next round reads it again.
                if (fn == null)
                    continue;
                hWnd = TVout.PlayVideo(MediaPath + "\\" + fn);
                // Both rectangles are sent to each new window before it starts, using the values
                // current at that moment.
                TVout.SetVideoWindow(hWnd, true, BigWindow.X, BigWindow.Y, BigWindow.Width, BigWindow.Height);
                TVout.SetVideoWindow(hWnd, false, SmallWindow.X, SmallWindow.Y, SmallWindow.Width, SmallWindow.Height);

                StartMedia();
                TVout.WaitForPlay();
                WINAPI.DebugMsg("Play Done!!!!");
                // The index advances only after WaitForPlay returns, so each file finishes before
                // the next one is chosen.
                PlayIndex++;
            }
        }
        #endregion
    }
    /// <summary>
    /// Every member takes m_Lock, so the UI and player threads can call it at once. Each call is
    /// atomic, but a Count followed by GetList is not, which GetList's null result covers.
    /// </summary>
    public class MediaList
    {
        List<string> m_list = new List<string>();
        object m_Lock = new object();
        public string GetList(int idx)
        {
            string d;
            lock (m_Lock)
            {
                // Null if idx is out of range: the player thread checks Count first but the list
                // may shrink in between.
                d = idx < m_list.Count ? m_list[idx] : null;
            }
            return d;
        }
        public void Add(string s)
        {
            lock (m_Lock)
            {
                m_list.Add(s);
            }
        }
        /// <summary>
        /// Add does not check for duplicates, and List.Remove takes out only the first equal entry;
        /// a name not in the list is ignored.
        /// </summary>
        public void Remove( string item)
        {
            lock (m_Lock)
            {
                m_list.Remove(item);
            }
        }
        public int Count
        {
            get
            {
                int count;
                lock (m_Lock)
                {
                    count = m_list.Count;
                }
                return count;
            }
        }
        public void Clear()
        {
            lock (m_Lock)
            {
                m_list.Clear();
            }
        }
    }
}
