/*
 * Drives the secondary display device, which is opened for writing. After Open, GetLCDInfo must
 * run: it reads the dot size, picks Model, and for graphic models builds the bitmap, its Graphics
 * and the packed output buffer. Callers draw through gr and then call Show, which turns the bitmap
 * into CLCDBuffer through the native CLCDImage and writes it. In text mode, raw bytes go through
 * Show(buf, len) instead. Backlight, contrast and mode changes go to the device as IOControl
 * codes.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace QUANOTRA
{
    public class CDisplayClass
    {
        //使用 bitmap
        #region P/Invoke部门
        const string DllName = "tvout.dll";
        [DllImport(DllName)]
        static extern bool CLCDImage(IntPtr hbm, int Width, int Height, byte[] buf);
        #endregion

        Device SubLCD = null;

        private bool _GraphicsMode;
        private int _Width;
        private int _Height;
        public Brush brush = new SolidBrush(Color.Black);
        /// <summary>
        /// Kept as is when GetLCDInfo reads a size that matches none of its cases, so an unknown
        /// panel reports the default or the model matched last.
        /// </summary>
        public CDisplayModel Model = CDisplayModel.LCD32x144;

        public CDisplayClass()
        {
            SubLCD = new Device("SLD1:", WINAPI.GENERIC_WRITE);
        }

        /// <summary>
        /// Byte length of CLCDBuffer, set together with it in GetLCDInfo; Show writes all of it.
        /// </summary>
        int bSize;
        byte[] CLCDBuffer;
        Bitmap bmp;
        public Graphics gr;

        public bool GraphicsMode
        {
            get
            {
                return _GraphicsMode;
            }
        }
        public int Width
        {
            get
            {
                return _Width;
            }
        }
        public int Height
        {
            get
            {
                return _Height;
            }
        }

        public bool Open()
        {
            return SubLCD.Open();
        }
        /// <summary>
        /// Frees the drawing objects after closing the device; only GetLCDInfo creates them, hence
        /// the null checks.
        /// </summary>
        public void Close()
        {
            SubLCD.Close();
            if (gr != null)
                gr.Dispose();
            if (bmp != null)
                bmp.Dispose();
        }

        //LCD info
        public void GetLCDInfo(ref int col, ref int row)
        {
            #region getinfo
            byte[] buf = new byte[2];
            int size = 0;
            // GETDOTCOL returns the column count and GETDOTROW the row count, each as a 16-bit
            // little-endian value.
            SubLCD.IOControl((int)SLD_IOCTRL.GETDOTCOL, null, 0, buf, 2, ref size);
            col = buf[0] | (buf[1] << 8);
            SubLCD.IOControl((int)SLD_IOCTRL.GETDOTROW, null, 0, buf, 2, ref size);
            row = buf[0] | (buf[1] << 8);

            _Width = col;
            _Height = row;

            // Each listed size except 9 by 1 turns graphics mode on; no case turns it off, so the
            // flag keeps any earlier true value.
            if (col == 240 && row == 32)
            {
                Model = CDisplayModel.LCD32x240;
                _GraphicsMode = true;
            }
            else if (col == 9 && row == 1)
            { Model = CDisplayModel.VFD1x9; }
            else if (col == 128 && row == 24)
            {
                Model = CDisplayModel.VFD24x128;
                _GraphicsMode = true;
            }
            else if (col == 132 && row == 65)
            {
                Model = CDisplayModel.LCD65x132;
                _GraphicsMode = true;
            }
            else if (col == 144 && row == 32)
            {
                Model = CDisplayModel.LCD32x144;
                _GraphicsMode = true;
            }
            else if (col == 264 && row == 65)
            {
                Model = CDisplayModel.LCD65x264;
                _GraphicsMode = true;
            }
            else if (col == 384 && row == 64)
            {
                Model = CDisplayModel.COG64x384;
                _GraphicsMode = true;
            }

            if (_GraphicsMode)
            {
                // On a repeat call the old bitmap and its Graphics are freed first; both are
                // always created together, so gr is set whenever bmp is.
                if (bmp != null)
                {
                    bmp.Dispose();
                    gr.Dispose();
                }
                bmp = new Bitmap(this.Width, this.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                gr = Graphics.FromImage(bmp);
                Clear();
                // One bit per dot, with each row padded to whole bytes, plus 16 extra bytes: 240
                // by 32 gives (247 / 8 = 30) * 32 + 16 = 976 bytes, and 132 by 65 gives 17 * 65 +
                // 16 = 1121.
                bSize = (((col + 7) / 8) * row) + 16;
                CLCDBuffer = new byte[bSize];
                // Pushes the freshly cleared white image so the panel starts blank.
                Show();
            }
            // These two models end up in text mode: the bitmap and buffer stay allocated, but
            // Clear and Show do nothing until SetGraphMode(true) is called.
            if (Model == CDisplayModel.LCD32x144 || Model == CDisplayModel.LCD65x132)
            {
                SetGraphMode(false);
            }
            #endregion
        }
        public void Clear()
        {
            if (_GraphicsMode)
            {
                gr.Clear(Color.White);
            }
        }
        public void Show()
        {
            if (_GraphicsMode)
            {
                // GetHbitmap makes a new GDI bitmap on each call, so it is deleted right after
                // CLCDImage fills CLCDBuffer; without that, every frame would leave a handle
                // behind.
                IntPtr hbm = bmp.GetHbitmap();
                CLCDImage(hbm, this.Width, this.Height, CLCDBuffer);
                WINAPI.DeleteObject(hbm);
                SubLCD.Write(CLCDBuffer, bSize);
            }
        }
        public void BackLightOff()
        {
            int size = 0;
            // LIGHT_OP sets the backlight: 0 turns it off, 1 turns it on.
            SubLCD.IOControl((int)SLD_IOCTRL.LIGHT_OP, new byte[1] { 0 }, 1, null, 0, ref size);
        }
        public void BackLightOn()
        {
            int size = 0;
            SubLCD.IOControl((int)SLD_IOCTRL.LIGHT_OP, new byte[1] { 1 }, 1, null, 0, ref size);
        }
        public void SetLCDContrast(int vref, int ratio)
        {
            byte[] buf = new byte[2];

            buf[0] = (byte)vref;
            buf[1] = (byte)ratio;
            int size = 0;
            // SET_CONTRAST takes either two bytes (vref, ratio) or one byte (gradient); values are
            // cut to their low byte.
            SubLCD.IOControl((int)SLD_IOCTRL.SET_CONTRAST, buf, 2, null, 0, ref size);
        }
        public void SetLCDContrast(int grad)
        {
            byte[] buf = new byte[1];
            buf[0] = (byte)grad;
            int size = 0;
            SubLCD.IOControl((int)SLD_IOCTRL.SET_CONTRAST, buf, 1, null, 0, ref size);
        }
        /// <summary>
        /// grad is written only when the control call succeeds, as a value from 0 to 255; on
        /// failure it keeps the caller's value.
        /// </summary>
        public bool GetLCDContrast(ref int grad)
        {
            byte[] buf = new byte[1];
            int size = 0;
            if (SubLCD.IOControl((int)SLD_IOCTRL.GET_CONTRAST, null, 0, buf, 1, ref size))
            {
                grad = buf[0];
                return true;
            }
            return false;
        }
        public bool GetLCDContrastRange(ref int gradrange)
        {
            byte[] buf = new byte[1];
            int size = 0;
            if (SubLCD.IOControl((int)SLD_IOCTRL.GET_CONTRAST_RANGE, null, 0, buf, 1, ref size))
            {
                gradrange = buf[0];
                return true;
            }
            return false;
        }
        /// <summary>
        /// In text mode the device is cleared by a two-byte control sequence written directly; in
        /// graphics mode the bitmap is painted white and pushed with Show.
        /// </summary>
        public void ClrSubLCD()
        {
            if (!_GraphicsMode)
            {
                byte[] buf = new byte[2] { 0x1b, 0x40 };
                SubLCD.Write(buf, 2);
            }
            else
            {
                Clear();
                Show();
            }
        }
        //直接控制函数 
        public void Show(byte[] buf, int len)
        {
            SubLCD.Write(buf, len);
        }
        public void SetGraphMode(bool mode)
        {
            byte[] buf = new byte[4];
            int size = 0;

            int i = mode ? 1 : 0;
            CovTool.IntToByte(i, buf, 0);
            // SET_GRAPHMODE takes a four-byte flag, 1 for graphics and 0 for text, and the local
            // mode is updated even if the call fails.
            SubLCD.IOControl((int)SLD_IOCTRL.SET_GRAPHMODE, buf, 4, null, 0, ref size);
            _GraphicsMode = mode;
        }
    }
}
