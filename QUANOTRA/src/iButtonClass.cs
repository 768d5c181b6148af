/*
 * Watches for a key on the HDQ device by polling it every 50 ms on a background thread. Open
 * starts the thread, and Start and Stop gate it through Enable. Each pass fills buf with a
 * nine-byte read, checked against a CRC table built in the constructor. When Connect changes, the
 * class plays a tone through Buzzer and raises OniButtonRead or OniButtonDisconnect. SerialNumber
 * and FamilyCode decode the same buf, so they reflect the latest read.
 */
using System;
using System.Threading;

namespace QUANOTRA
{
    public class iButtonClass
    {
        private Device iButton;

        //crc calc table
        private byte[] crctbl = new byte[256];
        /// <summary>
        /// Byte 0 is set before each read; after a good read, byte 1 is the family code, bytes 2 to
        /// 7 are the serial number and byte 8 is the CRC.
        /// </summary>
        private byte[] buf = new byte[9];
        private Thread thd;

        /// <summary>
        /// Events fire only when this changes, not on each poll; Stop leaves it as it was.
        /// </summary>
        public bool Connect;
        public event EventHandler OniButtonRead;
        public event EventHandler OniButtonDisconnect;

        private ManualResetEvent Enable = new ManualResetEvent(false);

        /// <summary>
        /// Groups of four values in the order SoundCmd.Make reads them: times, frequency, on time,
        /// off time; SoundReady holds two such groups.
        /// </summary>
        public ushort[] SoundOK = new ushort[]{
                                   1, 3400, 100, 40        };

        public ushort[] SoundReady = new ushort[]{
                                    2, 1600,  60,  40,     
                                    1, 2400, 200,  40       };

        public iButtonClass()
        {
            iButton = new Device("HDQ1:", WINAPI.GENERIC_READ | WINAPI.GENERIC_WRITE);

            {
                int i;
                int k;
                // Builds the lookup table for the reflected 8-bit CRC with polynomial 0x8C, which
                // ReadSerialNo checks the key's bytes with.
                for (i = 0; i < 256; i++)
                {
                    int r;
                    int crc;

                    r = i;
                    crc = 0;
                    for (k = 0; k < 8; k++)
                    {
                        if (((r ^ crc) & 1) == 1)
                            crc = ((crc ^ 0x18) >> 1) | 0x80;
                        else
                            crc >>= 1;

                        r >>= 1;
                    }
                    crctbl[i] = (byte)crc;
                }
            }
        }
        public bool Open()
        {
            bool bRet = iButton.Open();
            if (bRet)
            {
                thd = new Thread(iButtonProc);
                thd.Start();
            }
            return bRet;
        }
        /// <summary>
        /// Aborts the polling thread and waits 200 ms before closing the device.
        /// </summary>
        public void Close()
        {
            if (thd != null)
            {
                thd.Abort();
                Thread.Sleep(200);
            }
            iButton.Close();
        }

        public void Start()
        {
            Enable.Set();
        }
        public void Stop()
        {
            Enable.Reset();
        }

       
		// SerialNumber 返回時已經ReverseOrder
		public string SerialNumber
        {
            get
            {
                long SerialNo = 0;
                // Bytes 7 down to 2 form one number with byte 7 most significant. Byte 7 = 0x01,
                // byte 2 = 0x02 and the rest 0 give 1099511627778, shown as "001099511627778"; six
                // bytes never exceed 15 digits.
                for (int i = 7; i > 1; i--)
                {
                    SerialNo = SerialNo * 256 + buf[i];
                }
                return SerialNo.ToString("D15");
            }
        }
        public byte FamilyCode
        {
            get
            {
                return buf[1];
            }
        }
        /// <summary>
        /// read crc + ser no
        /// </summary>
        /// <returns>true=Good read false read no</returns>
        private bool ReadSerialNo()
        {
            buf[0] = 0x33;
            int iRet = 0;
            // Up to five tries, stopping at the first full nine-byte read; if every try falls
            // short, the checks below run on whatever buf then holds.
            for (int i = 0; i < 5; i++)
            {
                iRet = iButton.Read(buf, 9);
                if (iRet == 9)
                    break;
            }
            byte crc = 0xff;
            // ANDs bytes 2–7; a read counts as good unless all six bytes are 0xFF, as when no key
            // is present, and only when the CRC over bytes 1–8 (family, serial, CRC) comes to 0.
            for (int i = 7; i > 1; i--)
                crc &= buf[i];
            byte chk = 0;
            for (int i = 1; i < 9; i++)
                chk = crctbl[chk ^ buf[i]];
            return (crc != 0xff) && chk == 0;
        }

        /// <summary>
        /// ibutton process
        /// </summary>
        private void iButtonProc()
        {
            bool read_ok;
            while (true)
            {
                Enable.WaitOne();
                read_ok = this.ReadSerialNo();
                if (this.Connect)
                {
                    //disconnect
                    if ( !read_ok)
                    {
                        this.Connect = false;
                        // Losing the key plays SoundReady and finding one plays SoundOK; both are
                        // silent unless Buzzer is open, and handlers get null arguments on this
                        // thread.
                        Buzzer.SoundOut(SoundReady);
                        if (OniButtonDisconnect != null)
                            OniButtonDisconnect(this, null);
                    }
                }
                else
                {
                    //connect
                    if (read_ok)
                    {
                        this.Connect = true;

                        {
                            Buzzer.SoundOut(SoundOK);
                            if (OniButtonRead != null)
                                OniButtonRead(this, null);
                        }
                    }
                }
                Thread.Sleep(50);
            }
        }
    }
}
