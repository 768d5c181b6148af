/*
 * Draws a 60-pixel-high banner into a bitmap and sends it to the TV output at the top-left corner,
 * showing either a welcome line with the current date and time or up to two lines of payment text.
 * A one-second timer keeps the clock current in welcome mode; ShowPay stops it and a later Welcome
 * call restarts it. WelcomeWaitCnt delays the return to the welcome screen by that many ticks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QUANOTRA
{
    public class PayWindow
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PayWindow()
        {
            // Field initializers have already run, so this keeps the default width of 480.
            Init();
        }

        public PayWindow(int width)
        {
            m_width = width;
            Init();
        }

        public void Start()
        {
            tmr.Interval = 1000;
            Welcome();
            ShowWelcome();
        }

        public void Clear()
        {
            // Fills only inside the border drawn by Init, so the border survives every redraw.
            gr.FillRectangle(bb, new Rectangle(6, 4, m_width - 9, 52));
        }

        private Brush bb = new SolidBrush(Color.DarkSlateBlue);
        private Pen pen = new Pen(Color.Blue);
        public String[] Text = new String[2];

        private const string UseFontName = "Arial";
        private Font payfn3 = new Font(UseFontName, 26, FontStyle.Bold);
        private Font payfn1 = new Font(UseFontName, 20, FontStyle.Bold);
        private Font payfn2 = new Font(UseFontName, 16, FontStyle.Bold);
        private Brush paybr = new SolidBrush(Color.White);
        private Bitmap bmp;
        private Graphics gr;
        private int m_width = 480;
        private Timer tmr = new Timer();
        private int Minute;
        public int WelcomeWaitCnt;

        private void Init()
        {
            bmp = new Bitmap(m_width, 60, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            gr = Graphics.FromImage(bmp);

            gr.FillRectangle(bb, new Rectangle(0, 0, m_width, 60));
            gr.DrawRectangle(pen, 5, 3, m_width - 7, 54);

            tmr.Tick += new EventHandler(tmr_Tick);
        }

        private void tmr_Tick(object sender, EventArgs e)
        {
            DateTime dt = DateTime.Now;

            if (WelcomeWaitCnt > 0)
            {
                if (--WelcomeWaitCnt == 0)
                {
                    // Minute is synced here so the next tick does not redraw a second time.
                    Minute = dt.Minute;
                    ShowWelcome();
                }
            }
            else if(dt.Minute != Minute)
            {
                Minute = dt.Minute;
                ShowWelcome();
            }
        }

        public void Welcome()
        {
            tmr.Enabled = true;
            // No minute equals 0xff, so the first tick after this always redraws.
            Minute = 0xff;
        }

        public void ShowWelcome()
        {
            Clear();
            String s1 = "Now" + System.DateTime.Now.ToString(" yyyy-MM-dd HH:mm");

            gr.DrawString("Welcome", payfn1, paybr, 10, 6);
            gr.DrawString(s1, payfn2, paybr, 10, 34);
            TVout.TvDrawImage(bmp, 0, 0, m_width, 60);
        }

        public void ShowPay()
        {
            tmr.Enabled = false;

            Clear();
            // Both Text entries must be assigned first; a null one would throw. With one line
            // only, Text[0] gets the largest font, placed lower.
            if (Text[0].Length > 0)
            {
                if (Text[1].Length > 0)
                {
                    gr.DrawString(Text[0], payfn1, paybr, 10, 6);
                }
                else
                {
                    gr.DrawString(Text[0], payfn3, paybr, 10, 14);
                }
            }
            if (Text[1].Length > 0) gr.DrawString(Text[1], payfn2, paybr, 10, 34);
            TVout.TvDrawImage(bmp, 0, 0, m_width, 60);
        }
    }
}
