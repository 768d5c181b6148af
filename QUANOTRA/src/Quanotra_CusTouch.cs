/*
 * Reads touch samples from the "TCH2:" device on a background thread and turns them into down, up
 * and move events, with coordinates scaled to the customer display size. The constructor only
 * fixes the screen size. Open enables the panel, reads the touch properties to size the sample
 * buffers, and starts the worker. The worker fills m_tchpoint through GetSamples and then raises
 * events from it, so handlers run on that worker thread and not on the caller's. Close sets the
 * stop flag, disables and closes the device, and aborts the worker.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

namespace QUANOTRA
{
    /// <summary>
    /// The events are declared as plain EventHandler, so handlers must cast the EventArgs they
    /// receive to TouchEventArgs to read the pixel position and contact id.
    /// </summary>
    public class TouchEventArgs : EventArgs
    {
        public int X;
        public int Y;
        /// <summary>
        /// Holds the low byte of the sample's dwID, which is also the index into m_Press.
        /// </summary>
        public int ID;
    }

    /// <summary>
    /// Reads the customer-screen touch device "TCH2:" on a high-priority thread and raises down, up
    /// and move events in screen pixels.
    /// </summary>
    public class CusTouch
    {
        public static class IOCTL_TOUCH
        {
            /// <summary>
            /// Each code is built by CTL_CODE from the touch device type, a function number from 1
            /// to 8, the buffered method and any access. This class sends ENABLE_TOUCHPANEL,
            /// GET_TOUCH_PROPS, GET_SAMPLES and DISABLE_TOUCHPANEL.
            /// </summary>
            public static readonly uint GET_TOUCH_PROPS = 
                Device.CTL_CODE(FILE_DEVICE.TOUCH, 0x0001, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY); 
            public static readonly uint GET_SAMPLE_RATE = 
                Device.CTL_CODE(FILE_DEVICE.TOUCH, 0x0002, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY);
            public static readonly uint SET_SAMPLE_RATE = 
                Device.CTL_CODE(FILE_DEVICE.TOUCH, 0x0003, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY);
            public static readonly uint GET_CALIBRATION_POINTS =
                Device.CTL_CODE(FILE_DEVICE.TOUCH, 0x0004, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY);
            public static readonly uint SET_SAMPLE_TIMEOUT =
                Device.CTL_CODE(FILE_DEVICE.TOUCH, 0x0005, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY);
            public static readonly uint ENABLE_TOUCHPANEL =   
                Device.CTL_CODE(FILE_DEVICE.TOUCH, 0x0006, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY);
            public static readonly uint DISABLE_TOUCHPANEL =   
                Device.CTL_CODE(FILE_DEVICE.TOUCH, 0x0007, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY);
            public static readonly uint GET_SAMPLES = 
                Device.CTL_CODE(FILE_DEVICE.TOUCH, 0x0008, FILE_METHOD.BUFFERED, FILE_ACCESS.ANY);
        }

        /// <summary>
        /// TouchProc tests DOWN first, then UP, then MOVE, so a sample with several of these bits
        /// set raises only the first match.
        /// </summary>
        public const uint TOUCHEVENTF_MOVE        = 0x00000001;
        public const uint TOUCHEVENTF_DOWN        = 0x00000002;
        public const uint TOUCHEVENTF_UP          = 0x00000004;
        public const uint TOUCHEVENTF_PRIMARY     = 0x00000010;

        public event EventHandler OnMouseDown;
        public event EventHandler OnMouseUp;
        public event EventHandler OnMouseMove;

        private Device m_CusTouch;
        /// <summary>
        /// Holds maxSimultaneousSamples as 4 bytes and is sent as the input of every GET_SAMPLES
        /// call.
        /// </summary>
        private byte[]  m_inbuf=new byte[4];
        /// <summary>
        /// Receives the GET_TOUCH_PROPS output before it is marshalled into m_tchprops.
        /// </summary>
        private byte[]  m_touch_props_buf=new byte[52];
        private byte[]  m_buf;
        private TCH_PROPS   m_tchprops;
        private Thread      thd;
        /// <summary>
        /// Set by Close. The worker checks it once per pass of its loop.
        /// </summary>
        private bool        m_close;
        /// <summary>
        /// These defaults are replaced in the constructor by the display size.
        /// </summary>
        private int         m_Width = 1280;
        private int         m_Height = 800;
        private CETOUCHINPUT[] m_tchpoint;
        /// <summary>
        /// One flag per contact slot, true between a reported down and its matching up.
        /// </summary>
        private bool[] m_Press;

        /// <summary>
        /// CusTouch Class Constructor
        /// </summary>
        public CusTouch()
        {
            // The screen size is taken from the display registry setting so raw touch coordinates
            // can be scaled to pixels.
            Size s = TVout.GetCusDisplaySize();

            m_Width = s.Width;
            m_Height = s.Height;
        }

        /// <summary>
        /// TouchInfo
        /// </summary>
        public TCH_PROPS TouchInfo
        {
            get { return m_tchprops; }
        }

        /// <summary>
        /// Open
        /// </summary>
        public bool Open()
        {
            // Receives the number of bytes GET_TOUCH_PROPS writes, which sets how much is
            // marshalled below.
            int cnt = 0;

            //open device
            m_CusTouch = new Device("TCH2:", WINAPI.GENERIC_READ | WINAPI.GENERIC_WRITE);
            if (!m_CusTouch.Open())
            {
                // Clearing the field makes Close skip the disable and close calls for a device
                // that never opened.
                m_CusTouch = null;
                return false;
            }
            //ENABLE_TOUCHPANEL
            bool ok = m_CusTouch.IOControl((int)IOCTL_TOUCH.ENABLE_TOUCHPANEL, null, 0, null, 0, ref cnt);
            if (ok == false)
            {
                    m_CusTouch.Close();
                    return false;
            }
            //GET_TOUCH_PROPS
            ok = m_CusTouch.IOControl((int)IOCTL_TOUCH.GET_TOUCH_PROPS, null, 0, m_touch_props_buf, m_touch_props_buf.Length, ref cnt);
            if (ok == false)
            {
                    m_CusTouch.Close();
                    return false;
            }      
            // Only the cnt bytes the driver filled are copied into the structure.
            IntPtr p = Marshal.AllocHGlobal(cnt);
            Marshal.Copy(m_touch_props_buf, 0, p, cnt);
            m_tchprops = (TCH_PROPS)Marshal.PtrToStructure(p, typeof(TCH_PROPS));
            Marshal.FreeHGlobal(p);
            //touch point buffer
            CovTool.UIntToByte(m_tchprops.maxSimultaneousSamples, m_inbuf, 0);
            // Each touch sample record is 44 bytes.
            m_buf = new byte[m_tchprops.maxSimultaneousSamples * 44];
            // m_buf, m_tchpoint and m_Press all have one slot per possible simultaneous sample.
            m_tchpoint = new CETOUCHINPUT[m_tchprops.maxSimultaneousSamples];
            m_Press = new bool[m_tchprops.maxSimultaneousSamples];
            //run touch body
            thd = new Thread(TouchProc);
            // The worker runs at the highest priority and polls the driver without sleeping
            // between calls.
            thd.Priority = ThreadPriority.Highest;
            thd.Start();

            return true;
        }

        /// <summary>
        /// TouchBody
        /// </summary>
        private void TouchProc()
        {
            int n;

            // The loop ends when Close sets m_close, or earlier when Close aborts the thread.
            while (!m_close)
            {
                // get touch position sample
                n = GetSamples();
                // When no samples arrive, the loop polls again straight away.
                if (n <= 0)
                {
                    continue;
                }

                for (int i = 0; i < n; i++)
                {
                    // The id is cut to its low byte before it indexes m_Press and is reported in
                    // the event.
                    byte id = (byte)m_tchpoint[i].dwID;
                    uint f = m_tchpoint[i].dwFlags;
                    TouchEventArgs Ev = new TouchEventArgs();

                    // Raw coordinates span 0 to 10000. For example, x 5000 on a 1280-wide screen
                    // gives 640.
                    Ev.X = m_tchpoint[i].x * m_Width / 10000;
                    // Y is scaled the same way. For example, y 10000 on an 800-high screen gives
                    // 800. Integer division truncates toward zero.
                    Ev.Y = m_tchpoint[i].y * m_Height / 10000;                     
                    Ev.ID = id;

                    if ((f & TOUCHEVENTF_DOWN) != 0)
                    {
                        // m_Press keeps a repeated down from raising a second OnMouseDown before
                        // the matching up.
                        if (!m_Press[id])
                        {
                            m_Press[id] = true;
                            if (OnMouseDown != null)
                            {
                                OnMouseDown(this, Ev);
                            }
                        }
                    }
                    else if ((f & TOUCHEVENTF_UP) != 0)
                    {
                        // An up with no earlier down for the same id raises no event.
                        if (m_Press[id])
                        {
                            m_Press[id] = false;
                            if (OnMouseUp != null)
                            {
                                OnMouseUp(this, Ev);
                            }
                        }                        
                    }
                    else if ((f & TOUCHEVENTF_MOVE) != 0)
                    {
                        // Move events are raised whatever the pressed state of the id.
                        if (OnMouseMove != null)
                        {
                            OnMouseMove(this, Ev);
                        }                        
                    }
                }
            }
        }

        /// <summary>
        /// Get Touch Samples
        /// </summary>
        private int GetSamples()
        {
            int cnt=0;

            // The input tells the driver how many samples fit, and cnt comes back as the number of
            // records written into m_buf.
            if (m_CusTouch.IOControl((int)IOCTL_TOUCH.GET_SAMPLES, m_inbuf, m_inbuf.Length, m_buf, m_buf.Length, ref cnt) == true)
            {
                if (cnt > 0)
                {
                        // cnt counts sample records, not bytes.
                        int l = cnt * 44;
                        // The records are copied into unmanaged memory so that PtrToStructure can
                        // read each one at its own address.
                        IntPtr pss = Marshal.AllocHGlobal(l);
                        Marshal.Copy(m_buf, 0, pss, l);
                        IntPtr ptemp = pss;
                        for (int i = 0; i < cnt; i++)
                        {
                            this.m_tchpoint[i]=(CETOUCHINPUT)Marshal.PtrToStructure(ptemp, typeof(CETOUCHINPUT));
                            // Steps to the next 44-byte record. For example, the third record
                            // starts 88 bytes past pss.
                            ptemp = new IntPtr(ptemp.ToInt64() + 44);
                        }
                        Marshal.FreeHGlobal(pss);
                }
            }
            // cnt starts at 0, so TouchProc sees no samples unless the device reported some.
            return cnt;
        }

        /// <summary>
        /// Close
        /// </summary>
        public void Close()
        {
            int cnt = 0;

            // The flag lets the polling loop end. The thread is aborted as well in case it is
            // blocked in the driver.
            m_close = true;
            if (m_CusTouch != null)
            {
                // The panel is disabled before the handle is closed, while the handle is still
                // usable.
                m_CusTouch.IOControl((int)IOCTL_TOUCH.DISABLE_TOUCHPANEL, null, 0, null, 0, ref cnt);
                m_CusTouch.Close();
            }
            if (thd != null)
            {
                thd.Abort();
                // The pause gives the aborted worker time to stop before Close returns.
                Thread.Sleep(200);
            }
        }
    }
}
