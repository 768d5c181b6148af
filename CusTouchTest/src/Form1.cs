/*
 * Opens the TV output and then the touch driver, closing the form if either fails. It then
 * subscribes to touch down, up and move events and draws six 100×100 colored circles on black
 * bitmaps. A touch down stores a corner for its touch ID and draws that ID's circle there. A touch
 * up draws the black circle at the stored corner. Closing the form closes both devices.
 */
using System;
using System.Windows.Forms;
using System.Drawing;


namespace CusTouchTest
{
    public partial class Form1 : Form
    {
        QUANOTRA.CusTouch m_touch = new QUANOTRA.CusTouch();

        /// <summary>
        /// Bitmap i is a circle in m_tchcolor[i]; index 5 (black) is the one drawn on touch up.
        /// </summary>
        Bitmap[] bmp = new Bitmap[6];
        Color[] m_tchcolor = { Color.Red, Color.Blue, Color.Green, Color.Yellow, Color.Pink, Color.Black };
        /// <summary>
        /// Holds the top-left corner of the last touch-down drawing for each touch ID.
        /// </summary>
        Point[] m_tch_point = new Point[5];

        public Form1()
        {
            InitializeComponent();
        }

       

        private void Form1_Load(object sender, EventArgs e)
        {
            bool retcode;

            //打开TV OUT
            retcode = QUANOTRA.TVout.Open();
            if (retcode == false)
            {
                MessageBox.Show("TV out Init Error!");
                Close();
                // Return keeps the rest of Load from running after the failure.
                return;
            }

            //打开Custom Touch 驱动程序
            retcode = m_touch.Open();
            if (retcode == false)
            {
                MessageBox.Show("Open Custom Touch Driver Error!");
                Close();
                return;
            }

            m_touch.OnMouseDown += new EventHandler(m_touch_OnMouseDown);
            m_touch.OnMouseUp += new EventHandler(m_touch_OnMouseUp);
            m_touch.OnMouseMove += new EventHandler(m_touch_OnMouseMove);
            

            for (int i = 0; i < 6; ++i)
            {
                bmp[i] = new Bitmap(100, 100);
                using (Graphics g = Graphics.FromImage(bmp[i]))
                {
                    //填充背景
                    g.Clear(Color.Black);

                    //画一个圆形
                    g.FillEllipse(new SolidBrush(m_tchcolor[i]), new Rectangle(0, 0, 100, 100));
                }
            }
            
        }

        void m_touch_OnMouseMove(object sender, EventArgs e)
        {
            QUANOTRA.TouchEventArgs mEvt = (QUANOTRA.TouchEventArgs)e;

            Point pt = m_tch_point[mEvt.ID];
        }

        void m_touch_OnMouseUp(object sender, EventArgs e)
        {
            QUANOTRA.TouchEventArgs mEvt = (QUANOTRA.TouchEventArgs)e;

            Point pt = m_tch_point[mEvt.ID];

            // Draws at the corner stored at touch down, not at the release position, so it lands
            // on that ID's earlier circle.
            QUANOTRA.TVout.TvDrawImage(bmp[5], pt.X, pt.Y, 100, 100, QUANOTRA.TvOutDrawMode.TvRopMODE_D5);
        }

        void m_touch_OnMouseDown(object sender, EventArgs e)
        {
            QUANOTRA.TouchEventArgs mEvt = (QUANOTRA.TouchEventArgs)e;


            // Subtracting 50 centers the 100×100 bitmap on the touch: a touch at (120, 80) stores
            // and draws at (70, 30).
            m_tch_point[mEvt.ID] = new Point(mEvt.X - 50, mEvt.Y - 50);
            QUANOTRA.TVout.TvDrawImage(bmp[mEvt.ID], mEvt.X - 50, mEvt.Y - 50, 100, 100, QUANOTRA.TvOutDrawMode.TvRopMODE_E6);
        }

        private void Form1_Closed(object sender, EventArgs e)
        {
            m_touch.Close();
            // Closes in reverse of the opening order in Form1_Load.
            QUANOTRA.TVout.Close();
        }

        private void btExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btTest_Click(object sender, EventArgs e)
        {
        }


    }
}
