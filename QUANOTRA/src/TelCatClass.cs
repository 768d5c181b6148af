/*
 * Reads event packets from the telephone line device on a background thread and turns them into
 * events. open queries the packet length, sizes m_buf to it and starts mainproc. mainproc reads
 * one packet after another and raises OnRingDetect or OnCallIn with a TelCatEventArgs holding the
 * line and, for calls, the number. Handlers run on that reader thread.
 */
using System;
using System.Text;

namespace QUANOTRA
{
    public class TelCatClass
    {
        private Device telcat = null;
        private byte[] m_buf = null;
        private System.Threading.Thread m_thd = null;
        public event EventHandler OnRingDetect;
        public event EventHandler OnCallIn;
        /// <summary>
        /// Checked only after each read returns, so after Close the loop ends once its pending read
        /// comes back.
        /// </summary>
        private bool m_run = true;
        public TelCatClass()
        {
            telcat = new Device("CAT1:", WINAPI.GENERIC_READ | WINAPI.GENERIC_WRITE);
        }
        public bool open()
        {
            bool bRet = false;
            byte[] buf = new byte[4];
            int size = 0;

            bRet = telcat.Open();
            if (!bRet)
                return false;
            bRet = telcat.IOControl((int)TELCAT_IOCTL.GET_RCV_PACKET_LEN, null, 0, buf, buf.Length, ref size);
            if (!bRet)
            {
                telcat.Close();
                return false;
            }
            // The packet length comes back as four bytes, which CovTool.toInt turns into the
            // buffer size.
            m_buf = new byte[CovTool.toInt(buf, 0)];
            m_thd = new System.Threading.Thread(mainproc);
            m_thd.Start();

            return bRet;
        }
        public void Close()
        {
            m_run = false;
            telcat.Close();
        }
        /// <summary>
        /// Each byte becomes one char, stopping at the first 0x0d or after len bytes:
        /// '1','2','3',0x0d gives "123".
        /// </summary>
        private string toString(byte[] buf, int index, int len)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            for (int i = 0; i < len; i++)
            {
                byte b = buf[index + i];
                if ( b == 0x0d)
                    break;
                sb.Append((char)b);
            }
            return sb.ToString();
        }
        private void mainproc()
        {
            bool bRet = false;
            int size = 0;
            while (true)
            {
                bRet = telcat.IOControl((int)TELCAT_IOCTL.READ_DATA, null, 0, m_buf, m_buf.Length, ref size);
                if ( !m_run)
                    return;
                if (bRet)
                {
                    TelCatEventArgs te = new TelCatEventArgs();
                    // Byte 3 carries the line as an ASCII digit: '2' (0x32) minus '0' gives 2.
                    te.line = (byte)(m_buf[3] - '0');
                    // Five-byte packets can only raise a ring, when byte 1 is 0xa1 and byte 4 is
                    // 'R'. Packets of any other size with byte 1 equal to 0xa0 raise a call, with
                    // up to 20 number bytes read from offset 4.
                    if (size == 5)
                    {
                        if (m_buf[1] == 0xa1)
                        {
                            if (m_buf[4] == 'R')
                            {
                                if (OnRingDetect != null)
                                    OnRingDetect(this, te);
                            }
                        }
                    }
                    else if (m_buf[1] == 0xa0)
                    {
                        te.PhoneNumber = this.toString(m_buf, 4, 20);
                        if (OnCallIn != null)
                            OnCallIn(this, te);
                    }
                }
            }
        }
    }
}
