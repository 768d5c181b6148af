/*
 * Opens the QuanotraPrinter driver when the form loads, draws a font sample page into the bitmap
 * the driver returns, and shows that bitmap in pictureBox1. The Print button sends the drawn
 * height of the bitmap to the printer, cuts the paper if the printer has a cutter, starts the job
 * and waits for it to finish. Closing the form closes the driver. PrnPage and PageHeight are set
 * in Load and read when Print is clicked, so printing depends on Load having opened the printer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QUANOTRA.Printer;

namespace PrinterDemo
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private void btEnd_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private Bitmap PrnPage = null;
        private int PageHeight = 0;

        /// <summary>
        /// Draws one 28-point line at the left edge at y, then moves y down 36 pixels. When the
        /// printer width is 576, the text gets a model prefix.
        /// </summary>
        private void DrawString(Graphics gr, string s, string fname, Brush br, ref int y)
        {
            Font f = new Font(fname, 28);

            if (QuanotraPrinter.Width == 576)
            {
                s = "TP33 Printer " + s;
            }

            gr.DrawString(s, f, br, 0, y);
            y += 36;
            f.Dispose();
        }

        /// <summary>
        /// Draws a 12-point caption at y with no prefix and moves y down 20 pixels. It is used for
        /// the labels above the symbol-font samples.
        /// </summary>
        private void DrawString12(Graphics gr, string s, string fname, Brush br, ref int y)
        {
            Font f = new Font(fname, 12);
            gr.DrawString(s, f, br, 0, y);
            y += 20;
            f.Dispose();
        }

        /// <summary>
        /// Returns the height in pixels that the drawing used. For example, ten 28-point lines give
        /// 10 × 36 = 360, and each of the four captioned symbol blocks adds 10 + 20 + 36 = 66. That
        /// makes y = 360 + 264 = 624, which fits within the 1000-pixel page.
        /// </summary>
        private int DrawPrinterPage()
        {
            int y = 0;

            // PrnPage must already hold the bitmap from SetPageSize, or there is nothing to draw
            // on.
            Graphics ng = Graphics.FromImage(PrnPage);
            ng.Clear(Color.White);
            Brush tBrush = new SolidBrush(Color.Black);

            //Arial
            DrawString(ng, "Arial Font 28", "Arial", tBrush, ref y);

            //Comic Sans MS
            DrawString(ng, "Comic Sans MS 28", "Comic Sans MS", tBrush, ref y);

            //Courier New
            DrawString(ng, "Courier New 28", "Courier New", tBrush, ref y);

            //Georgia
            DrawString(ng, "Georgia Font 28", "Georgia", tBrush, ref y);

            //Impact
            DrawString(ng, "Impact Font 28", "Impact", tBrush, ref y);

            //Times New Roman
            DrawString(ng, "Times New Roman 28", "Times New Roman", tBrush, ref y);

            //Trebuchet MS
            DrawString(ng, "Trebuchet MS 28", "Trebuchet MS", tBrush, ref y);

            //Kino MT
            DrawString(ng, "Kino MT Font 28", "Kino MT", tBrush, ref y);

            //Tahoma
            DrawString(ng, "Tahoma Font 28", "Tahoma", tBrush, ref y);

            //Verdana
            DrawString(ng, "Verdana Font 28", "Verdana", tBrush, ref y);

            //"Webdings"
            y += 10;
            DrawString12(ng, "Webdings Font", "Arial", tBrush, ref y);
            DrawString(ng, "0123456789", "Webdings", tBrush, ref y);

            //"Wingdings"
            y += 10;
            DrawString12(ng, "Wingdings Font", "Arial", tBrush, ref y);
            DrawString(ng, "0123456789", "Wingdings", tBrush, ref y);

            //"Symbol"
            y += 10;
            DrawString12(ng, "Symbol Font", "Arial", tBrush, ref y);
            DrawString(ng, "abcdefghijklmn 28", "Symbol", tBrush, ref y);

            //"Microsoft Logo"
            y += 10;
            DrawString12(ng, "Microsoft Logo", "Arial", tBrush, ref y);
            DrawString(ng, "M", "Microsoft Logo", tBrush, ref y);

            tBrush.Dispose();
            ng.Dispose();
            return y;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            //打开打印机
            if (QuanotraPrinter.Open() == false)
            {
                MessageBox.Show("Error! Open Printer Driver Error!");
                // Closing here still raises Closed, so QuanotraPrinter.Close also runs after a failed
                // open. The return skips drawing, because PrnPage was never set.
                this.Close();
                return;
            }

            //生成一张1000高度的图打印
            PrnPage = QuanotraPrinter.SetPageSize(1000);
            // Matches the preview width to the printer width in pixels, so the picture box shows
            // the page as wide as it prints.
            pictureBox1.Width = QuanotraPrinter.Width;

            //画打印
            PageHeight = DrawPrinterPage();

            pictureBox1.Image = PrnPage;
            pictureBox1.Invalidate();
        }

        private void Form1_Closed(object sender, EventArgs e)
        {
            //关打印机
            QuanotraPrinter.Close();
        }

        private void btPrint_Click(object sender, EventArgs e)
        {
            //打印指定位图
            QuanotraPrinter.BmpToPrinter(PageHeight);

            //走纸切纸
            if (QuanotraPrinter.HaveCutter == true)
            {
                // Feeds and cuts only on printers that report a cutter; on other printers the job
                // ends without a cut.
                QuanotraPrinter.FullCutWithFeed(20);
            }

            //启动打印
            QuanotraPrinter.Start();

            //等待打印完成
            while (QuanotraPrinter.GetStatus() != PrnStatus.Done)
            {
                // DoEvents keeps the form responsive, and the loop ends only once the print
                // worker reports Done.
                Application.DoEvents();
            }
        }
    }
}
