/*
 * Drives an RFID reader and a buzzer through device handles and polls for contactless cards on a
 * background thread. Start launches RFIDMain, which in WaitCard mode repeats ReadCardNoA until a
 * card answers, logs its number, type and size, then waits until the card stops answering. Every
 * reader exchange goes through Command, which fills the shared inBuf and reads the status from the
 * shared OutBuf; the helper methods then read their data from OutBuf. Buzzer.SoundOut turns groups
 * of four ushort values into a byte buffer through SoundCmd before writing it to the buzzer
 * device.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;


namespace Demo
{
    //-----------------------------------
    public class RFIDDriver
    {
        //-----------------------------------
        public enum IOCtrl : int
        {
            /// <summary>
            /// Control codes passed to Device.IOControl: ReadCard carries every command frame built
            /// by Command, and Turn_OFF is sent with no buffers by TurnOff.
            /// </summary>
            ReadCard = 0x01,
            Turn_OFF = 0x02,
        };

        public enum RetCode : int
        {
             /// <summary>
             /// Command casts the reply status byte OutBuf[1] to this type. Several names share a
             /// value, so any zero status compares equal to MI_OK.
             /// </summary>
             MI_OK					= 0,
	        MI_CHK_OK				= 0,
	        MI_CRC_ZERO				= 0,
	        MI_CRC_NOTZERO			= 1,
	        MI_NOTAGERR			    = 1,
	        MI_CHK_FAILED			= 1,
	        MI_CRCERR				= 2,
	        MI_CHK_COMPERR			= 2,
	        MI_EMPTY				= 3,
	        MI_AUTHERR				= 4,
	        MI_PARITYERR			= 5,
	        MI_CODEERR				= 6,
	        MI_SERNRERR			    = 8,
	        MI_KEYERR				= 9,
	        MI_NOTAUTHERR			= 10,
	        MI_BITCOUNTERR			= 11,
	        MI_BYTECOUNTERR		    = 12,
	        MI_IDLE				    = 13,
	        MI_TRANSERR			    = 14,
	        MI_WRITEERR			    = 15,
	        MI_INCRERR				= 16,
	        MI_DECRERR				= 17,
	        MI_READERR				= 18,
	        MI_OVFLERR				= 19,
	        MI_POLLING				= 20,
	        MI_FRAMINGERR			= 21,
	        MI_ACCESSERR			= 22,
            MI_UNKNOWN_COMMAND      = 23,
	        MI_COLLERR				= 24,
	        MI_RESETERR			    = 25,
	        MI_INITERR				= 25,
	        MI_INTERFACEERR		    = 26,
	        MI_ACCESSTIMEOUT		= 27,
	        MI_NOBITWISEANTICOLL	= 28,
	        MI_QUIT				    = 30,
	        MI_RECBUF_OVERFLOW		= 50,
	        MI_SENDBYTENR			= 51,
	        MI_SENDBUF_OVERFLOW	    = 53,
	        MI_BAUDRATE_NOT_SUPPORTED =	54,
	        MI_SAME_BAUDRATE_REQUIRED =	55,
	        MI_WRONG_PARAMETER_VALUE = 60,
	        MI_BREAK				= 99,
	        MI_NY_IMPLEMENTED		= 100,
	        MI_NO_MFRC				= 101,
	        MI_MFRC_NOTAUTH		    = 102,
	        MI_WRONG_DES_MODE		= 103,
            MI_HOST_AUTH_FAILED     = 104,
            MI_WRONG_LOAD_MODE      = 106,
            MI_WRONG_DESKEY         = 107,
            MI_MKLOAD_FAILED        = 108,
            MI_FIFOERR              = 109,
            MI_WRONG_ADDR           = 110,
            MI_DESKEYLOAD_FAILED    = 111,
            MI_WRONG_SEL_CNT        = 114,
            MI_WRONG_TEST_MODE      = 117,
            MI_TEST_FAILED          = 118,
	        MI_TOC_ERROR			= 119,
	        MI_COMM_ABORT			= 120,
	        MI_INVALID_BASE			= 121,
	        MI_MFRC_RESET			= 122,
	        MI_WRONG_VALUE			= 123,
	        MI_VALERR				= 124,
	        MI_SAKERR				= 70
        };
        //------------
        public enum CommandCode : int
        {
            /// <summary>
            /// The code is written into inBuf[1]. The trailing comments give the ASCII character of
            /// each value. This class only sends Request, Anticoll2, Select, GetInfo and Config.
            /// </summary>
            Request = 0x41, //A
            Anticoll = 0x42, //B
            Anticoll2 = 0x71,
            CascAnticoll = 0x74 , //t
            Select = 0x43,  //C
            CascSelect = 0x75, //u
            Authentication = 0x44, //D
            Authentication2 = 0x72,
            AuthKey = 0x73, //s
            Halt = 0x45, //E
            Read = 0x46, //F
            Write = 0x47, //G
            ULWrite = 0x76,
            Increment = 0x48, //H
            Decrement = 0x49, //I
            Resore = 0x4a, //J
            Transfer = 0x4b, //K
            Value = 0x70,
            ValueDebit = 0x77,
            LoadKey = 0x4c, //L
            Reset = 0x4e, //N
            GetInfo = 0x4f, //O
            SetControlBit = 0x50, //P
            ClrControlBit = 0x51, //Q
            Config = 0x52, // R
            WriteReg1 = 0x3D, // =
            ReadReg1 = 0x3E, // >
            Close = 0x3F, // ?
            CheckWrite= 0x53,

            Buzzer = 0x60, //`
            ReadE2 = 0x61, //a
            WriteE2 = 0x62, //b
        };
        //----------------
        public enum WorkMode : int
        {
            /// <summary>
            /// RFIDMain acts only on End and WaitCard; any other value, Idle and DetectCard
            /// included, goes to its default branch, which logs the value and ends the thread.
            /// </summary>
            End = 0,  
            WaitCard = 1,
            DetectCard = 2,
            Idle = 3,
        };

        public enum WorkType : int
        {
            GetCardNo = 0,
        }

        //---------------
        private const int DataLen = 26;
        /// <summary>
        /// The form that receives every log line through printf and Abort, so it must not be null
        /// once logging happens.
        /// </summary>
        private Form1   pForm = null;
        private Device  RfidCard = new Device(@"RID1:", 0u);
        private Thread  thdRFID = null;
        private WorkMode WorkStatus = WorkMode.Idle;
        private WorkType DoStatus = WorkType.GetCardNo;

        private string   CardNo = null;
        private string   CardType = null;
        private byte     CardSize = 0;
        private byte[]   TagType = null;
        private byte[]   SNR = null;

        /// <summary>
        /// Request frame: byte 0 is zero, byte 1 the command code, byte 2 the payload length, and
        /// the payload starts at byte 3. The same buffer is reused by every call.
        /// </summary>
        private byte[]  inBuf = new byte[DataLen];
        /// <summary>
        /// Reply frame: byte 1 is the status and byte 2 the data length, with data from byte 3.
        /// Helpers read it right after Command returns, before the next command overwrites it.
        /// </summary>
        private byte[]  OutBuf = new byte[DataLen];
        private int     rsize = 0;

        /// <summary>
        /// Each group of four values becomes one eight-byte entry in SoundCmd.Make. RFIDSound has
        /// one group, and RFIDReady has two groups, which makes a 16-byte play buffer.
        /// </summary>
        private ushort[] RFIDSound = { 
                                        1,2600,100,40,
                                     };
        private ushort[] RFIDReady = {
                                        2,2000,60,40,
                                        1,3000,200,40,
                                     };



        //-------------------------
        // 函数定义
        //-------------------------
        public RFIDDriver( Form1 pf )
        {
            pForm = pf;
        }
        //----------------
        public bool Open()
        {
            return RfidCard.Open();
        }

        //-------------------
        public void Start(WorkMode mode, WorkType type)
        {
            // Stops a running poll first, so the new mode starts from a fresh thread.
            if (WorkStatus != WorkMode.Idle)
                Abort(); 

            if(thdRFID == null)
                thdRFID = new Thread( RFIDMain );

            // WorkStatus is set before the thread starts, because RFIDMain chooses its branch from
            // this field as soon as it begins.
            WorkStatus = mode;
            type = WorkType.GetCardNo;
            thdRFID.Start();
        }

        private void Abort()
        {
            if (thdRFID != null)
            {
                // Kills the polling thread, waits 100 ms, then resets state and turns the reader
                // off, so the Turn_OFF request is sent after the thread stops issuing commands.
                thdRFID.Abort();
                Thread.Sleep(100);
                WorkStatus = WorkMode.Idle;
                thdRFID = null;
                TurnOff();
                pForm.ShowLog("RFID.Abort()\r\n");
            }
        }
        //----------------
        public void Close()
        {
            // Stops any polling before the device handle is closed, so the thread does not call
            // IOControl on a closed device.
            Abort();
            RfidCard.Close();
        }

        //------------------------
        private void RFIDMain()
        {
            bool bExit = false;

            while (!bExit)
            {
                switch (WorkStatus)
                {
                    case WorkMode.End:
                        bExit = true;
                        break;
                    case WorkMode.WaitCard:
                        Buzzer.SoundOut(RFIDReady);
                        // Busy-polls with no delay until one full select sequence succeeds.
                        do{}
                        while( ReadCardNoA() != RetCode.MI_OK );
                        printf(CardType+" Card , Card No :" + CardNo + " Size : 0x"+CardSize.ToString("X2")+"\r\n");
                        Buzzer.SoundOut(RFIDSound);
                        // Departure check: each successful read sets i to -1, so the count starts
                        // again at 0. The loop ends only after five failed reads in a row. The
                        // outer loop then runs again and waits for the next card.
                        for (int i = 0; i < 5; i++)
                        {
                            if (ReadCardNoA() == RetCode.MI_OK)
                                i = -1;
                        }
                        printf("RFID Card Leave!\r\n");
                        break;
                    default:
                        printf("Unknow Work Status : " + (int)WorkStatus + "\r\n");
                        bExit = true;
                        break;
                }
            }
            // Runs after End or an unknown mode and leaves the driver ready for another Start.
            WorkStatus = WorkMode.Idle;
            thdRFID = null;
        }


        public RetCode Command(CommandCode code, byte len, byte[] buf)
        {
            inBuf[0] = 0x00;
            inBuf[1] = (byte)code;
            inBuf[2] = len;
            RetCode ret = RetCode.MI_UNKNOWN_COMMAND;

            // The payload limit is 22 bytes. Longer requests return MI_BYTECOUNTERR before
            // anything is sent.
            if (len > (DataLen - 4))
                return RetCode.MI_BYTECOUNTERR;

            for (int i = 0; i < len; i++)
                inBuf[i + 3] = buf[i];

            rsize = 0;
            // If the IOControl call fails, ret keeps MI_UNKNOWN_COMMAND. Otherwise the reader's
            // own status byte decides the result.
            if( RfidCard.IOControl( (int)IOCtrl.ReadCard, inBuf, DataLen, OutBuf, DataLen, ref rsize ) )
                ret = (RetCode)OutBuf[1];

            return ret;
        }

        public void TurnOff()
        {
            rsize = 0;
            RfidCard.IOControl((int)IOCtrl.Turn_OFF, null, 0, null, 0, ref rsize);
        }

        public bool GetInfo(ref int SerialNo, ref string ProductClassCode, ref string DriverVersion)
        {
            // The reader is configured before every query, in the same way ReadCardNoA begins each
            // attempt.
            bool bFlag = (mifs_set_config() == RetCode.MI_OK);
            if (bFlag)
            {
                bFlag = Command(CommandCode.GetInfo, 0, null) == RetCode.MI_OK;
                if (bFlag)
                {
                    ProductClassCode = CovTool.HexString(OutBuf, 3, 5);
                    SerialNo = CovTool.toInt(OutBuf, 8);
                    // The version byte holds two fields in its two 4-bit halves. For example, 0x21
                    // gives "Ver:2.1".
                    DriverVersion = "Ver:" + (OutBuf[12] >> 4) + "." + (OutBuf[12] & 0x0f);
                }
            }
            return bFlag;
        }
        //-------------
        private void printf(string msg)
        {
            pForm.ShowLog(msg);
        }
        //------------------------
        private RetCode mifs_set_config()
        {
            return Command(CommandCode.Config, 0, null);
        }

        private RetCode mifs_Anticoll2(byte Bcnt)
        {
            RetCode ret;
            byte[] bBuf = new byte[1];
            bBuf[0] = Bcnt;
            ret = Command(CommandCode.Anticoll2, 1, bBuf);
            if (ret == RetCode.MI_OK)
            {
                // Short replies are padded to four bytes, because ReadCardNoA and mifs_select
                // always use the first four bytes of SNR. The extra bytes are whatever OutBuf
                // still holds at those offsets.
                int len = OutBuf[2];
                if (len < 4)
                    len = 4;
                SNR = new byte[len];
                for( int i = 0; i< len; i++ )
                    SNR[i] = OutBuf[3 + i];
            }

            return ret;
        }

        private RetCode mifs_request(byte mode)
        {
            RetCode ret;
            byte[] bBuf = new byte[1];

            bBuf[0] = mode;
            ret = Command(CommandCode.Request, 1, bBuf);
            if (ret != RetCode.MI_OK)
                return ret;
            else
            {
                // TagType takes exactly the length the reader reports. ReadCardNoA later reads its
                // first two bytes.
                int len = OutBuf[2];
                TagType = new byte[len];
                for (int i = 0; i < len; i++)
                    TagType[i] = OutBuf[3 + i];
            }
            return ret;
        }

        private RetCode ReadCardNoA()
        {

            // Each attempt runs config, request, anticollision and select in that order. It stops
            // at the first failure and returns that step's status, which RFIDMain uses to decide
            // whether a card is present.
            RetCode ret = mifs_set_config();
            if (ret != RetCode.MI_OK)
            {
                return ret;
            }

            ret = mifs_request(0x01);
            if (ret != RetCode.MI_OK)
            {
                return ret;
            }

            ret = mifs_Anticoll2(0x00);
            if (ret != RetCode.MI_OK)
            {
                return ret;
            }

            CardNo = "";
            // The card number is the first four SNR bytes as two-digit upper-case hex. For
            // example, 12 34 AB CD gives "1234ABCD".
            for (int i = 0; i < 4; i++)
                CardNo += (SNR[i].ToString("X2"));

            CardType = "unknow";
            // A tag type of 04 00 gives "S50", 02 00 gives "S70", and anything else stays
            // "unknow".
            if (TagType[1] == 0x00)
            {
                if (TagType[0] == 0x04)
                {
                    CardType = "S50";
                }
                if (TagType[0] == 0x02)
                {
                    CardType = "S70";
                }
            }

            ret = mifs_select();
            return ret;
        }

        private RetCode mifs_select()
        {

            // Sends the four-byte serial from anticollision. The reader's first data byte is
            // stored as CardSize, which RFIDMain prints in hex.
            RetCode ret = Command(CommandCode.Select, 4, SNR);
            if (ret == RetCode.MI_OK)
            {
                CardSize = OutBuf[3];
            }
            return ret;
        }

    }

    public static class Buzzer
    {
        /// <summary>
        /// The device is opened with write access. SoundOut and Close do nothing unless Open
        /// succeeded.
        /// </summary>
        private static Device BuzDrv = new Device("BUZ1:", WINAPI.GENERIC_WRITE);
        private static bool IsOpen = false;
        public static bool Open()
        {
            IsOpen = BuzDrv.Open();
            return IsOpen;
        }
        public static void Close()
        {
            if (IsOpen)
                BuzDrv.Close();
        }

        public static void SoundOut(ushort[] buf)
        {
            if (IsOpen)
            {
                SoundCmd.Make( buf );
                BuzDrv.Write(SoundCmd.playbuf, SoundCmd.playbuf.Length);
            }
        }
    }

    public static class SoundCmd
    {
        /// <summary>
        /// Shared static output of Make. Each call replaces it, and Buzzer.SoundOut writes it right
        /// after building it.
        /// </summary>
        public static byte[] playbuf = null;
        private static ushort times;
        private static ushort freq;
        private static ushort onTime;
        private static ushort offTime;

        private static void Put(ushort[] buf, int idx)
        {
            // Copies one group of four input values into the static fields that Get then encodes.
            times = buf[idx];
            freq = buf[idx + 1];
            onTime = buf[idx + 2];
            offTime = buf[idx + 3];
        }

        private static void Get(byte[] buf, int idx)
        {
            // Writes the four values as consecutive 16-bit fields at byte offsets 0, 2, 4 and 6 of
            // the entry.
            CovTool.UInt16ToByte(times, buf, idx);
            CovTool.UInt16ToByte(freq, buf, idx + 2);
            CovTool.UInt16ToByte(onTime, buf, idx + 4);
            CovTool.UInt16ToByte(offTime, buf, idx + 6);
        }
        public static void Make(ushort[] sound)
        {
            // Trailing values that do not fill a full group of four are ignored. With fewer than
            // four values, playbuf is left unchanged.
            int len = ( sound.Length / 4);
            if (len > 0)
            {
                playbuf = new byte[len * 8];
                for (int i = 0; i < len; i++)
                {
                    // Group i starts at index i*4 in the input and at byte i*8 in playbuf. For
                    // example, the second RFIDReady group starts at input index 4 and byte 8.
                    Put(sound, i * 4);
                    Get(playbuf, i * 8);
                }
            }
        }
    }

}//end namespace
