/*
 * Drives a smart card reader slot, opened as "SAM<n>:", using the T=0 protocol. Open starts
 * MainLoop, which polls the reader status bits. When a card arrives it runs ReadSmartCard: cold
 * reset, ATR check and parse, optional PTS speed negotiation, reader parameter setup, then GET
 * CHALLENGE and SELECT 3F00 APDUs, followed by a buzzer pattern for success, failure or removal.
 * Reader control goes through IOControl, with the Command ordinal as the code, while APDU bytes
 * move through raw Read/Write under the T=0 procedure-byte exchange in sc_T0_SendCommand. The
 * shared buffers ATRbuf, ibyte, para and Resp carry state between these steps, so they assume one
 * card session at a time.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace QUANOTRA
{
    /// <summary>
    /// One optional ATR interface byte; present tells whether the card actually sent it.
    /// </summary>
    public class SC_ATR
    {
        public bool present;
        public byte data;
    }

    /// <summary>
    /// Reader timing and protocol settings sent as a single 24-byte SETPARAMETER block; sc_ParseATR
    /// fills the fields.
    /// </summary>
    public class SC_PARA
    {
        public uint n;
        public uint t;
        public uint cwt;
        public uint bwt;
        public uint fi;
        public uint di;

        /// <summary>
        /// Packs the six values at offsets 0, 4, 8, 12, 16 and 20 in the order n, t, cwt, bwt, fi,
        /// di. It reuses and returns the same internal array on every call.
        /// </summary>
        public byte[] toByte()
        {
            CovTool.UIntToByte(n, buf, 0);
            CovTool.UIntToByte(t, buf, 4);
            CovTool.UIntToByte(cwt, buf, 8);
            CovTool.UIntToByte(bwt, buf, 12);
            CovTool.UIntToByte(fi, buf, 16);
            CovTool.UIntToByte(di, buf, 20);
            return buf;
        }

        public int Length
        {
            get
            {
                return buf.Length;
            }
        }
        private byte[] buf = new byte[24];

    }

    public class SmartCard
    {
        const int MAX_CMD_LEN = 512;

        enum ATRIB
        {
            TAI = 0,       //FI/DI
            TBI,           // BGT
            TCI,           // CWT
            TDI            // EXTEND
        }

        /// <summary>
        /// Each member's ordinal is used directly as the IOControl code by the Cmd overloads, so
        /// the order here must match the driver.
        /// </summary>
        public enum Command
        {
            POWERON,
            POWEROFF,
            POWERUP,       
            POWERDOWN,    
            ACTIVATE,      
            DEACTIVATE,   
            C4C8READ,     
            C4C8WRITE,  
            SETPARAMETER, 
            CLEARFIFO,    
            GETSTATUS,    
            SELECTCARD,   
            GETATR ,      
            GETERRORNO,   
            MATCHREADER,  
            SETPARITY,
            SETCLOCK,     
        }

        public enum PowerClass
        {
            OPERATIONCLASS_A_5V = 1,			   //5v 0.65A
            OPERATIONCLASS_B_3V3                   //3.3V,1.8v 0.35A
        }

        /// <summary>
        /// Values 129 and up are this class's own failure codes; OK is the only success value.
        /// </summary>
        public enum RetCode
        {
            OK          = 0,
            CARDREMOVED = 129,
            CMD = 130,
            LIB_KEY = 131,
            UNSUPPORTEDCARD = 132,
            DEVICEBUSY      = 133,
            READ = 134,
            WRITE = 135,
            CARDCHANGED = 136,
            BAD = 255
        }

        private delegate void TextCallBack(string msg);
 
        /// <summary>
        /// Holds the ATR read by sc_ActivateCard; ATRlen records how many of its 33 bytes are
        /// valid.
        /// </summary>
        private byte[] ATRbuf=new byte[33];
        private SC_PARA para = new SC_PARA();
        private int Slot;
        private byte[] Resp=new byte[MAX_CMD_LEN];
        private Device SCard;
        private int ATRlen;
        /// <summary>
        /// Clock-rate conversion factors indexed by the high nibble of TA1, per ISO 7816-3; -1
        /// marks reserved indexes.
        /// </summary>
        private int[] Ftab = new int[16] {372,372,558,744,1116,
					                 1488,1860,-1,-1,512,
					                 768,1024,1536,2048,-1,-1 };

	    /// <summary>
	    /// Baud-rate adjustment factors indexed by the low nibble of TA1; -1 marks reserved
	    /// indexes.
	    /// </summary>
	    private int[] Dtab=new int[16] { -1, 1, 2, 4, 8,
					                16, 32, -1, 12, 20,
					                 -1, -1, -1, -1, -1, -1 };

        /// <summary>
        /// ATR interface bytes by group (row i+1) and kind (TA, TB, TC, TD column); ClearATR
        /// refills it with fresh entries before each parse.
        /// </summary>
        private SC_ATR[,] ibyte=new SC_ATR[4,4];
        private TextBox tbDebug;
        public bool bInitSuccess;
        /// <summary>
        /// Set to 1 when the first ATR byte is 0x03, otherwise 0.
        /// </summary>
        public int conv;

        public SmartCard(int no)
        {
            Slot = no;
            SCard = new Device("SAM" + Slot + ":", WINAPI.GENERIC_READ | WINAPI.GENERIC_WRITE);
        }

        // 插入、拔除智能卡时的蜂鸣声，前1个参数指示鸣叫次数，后1个参数指示每次
        // 鸣叫的音阶，音阶越高，频率越低
        // 智能卡(CPU卡)成功读取时发出「嘀---嘀---嘀」的声响
        private ushort[] SoundOK={1,3400,100,40};
        // 智能卡(CPU卡)读取失败时发出「嘀嘀嘀」的声响
        private ushort[] SoundBad={3,3000,80,40};
        // 智能卡(CPU卡)被拔走时发出「嘀嘟」的声响
        private ushort[] SoundReady={2,1500,60,40,1,2500,200,40};

        /// <summary>
        /// open Smart Card special device
        /// if open success .. start a sub thread to monitor whether a card is remove or inserted
        /// </summary>
        public bool Open()
        {
            bool rs = SCard.Open();
            if (rs)
            {
                thrd = new Thread(new ThreadStart(MainLoop));
                thrd.Start();
            }
            return rs;
        }

        /// <summary>
        /// if there is a running thread, stop it
        /// and close the smart card device
        /// </summary>
        public void Close()
        {
            if (thrd != null) thrd.Abort();
            SCard.Close();
        }

        /// <summary>
        /// Bare command with no input or output data; returns the IOControl result.
        /// </summary>
        public bool Cmd(Command cmd)
        {
            int wlen = 0;
            return SCard.IOControl((int)cmd, null, 0, null, 0, ref wlen);
        }

        // FOR GETSTATUS, GETERRORNO
        public bool Cmd(Command cmd, ref uint RetCode)
        {
            int wlen = 0;
            bool rs;
            byte[] Ret = new byte[4];
            rs = SCard.IOControl((int)cmd, null, 0, Ret, 4, ref wlen);
            RetCode = (uint)CovTool.toInt(Ret, 0);
            return rs;
        }

        public bool Cmd(Command cmd, uint val)
        {
            int wlen = 0;
            byte[] inbuf = new byte[4];
            CovTool.UIntToByte(val, inbuf, 0);
            return SCard.IOControl((int)cmd, inbuf, 4, null, 0, ref wlen);
        }

        // FOR GETATR
        public bool Cmd(Command cmd, ref int size, byte[] buf)
        {
            // size is both the buffer capacity passed in and, on return, the byte count the driver
            // reported.
            int wlen = 0;
            bool rs;
            rs = SCard.IOControl((int)cmd, null, 0, buf, size, ref wlen);
            size = wlen;
            return rs;
        }

        public bool Cmd(Command cmd, int size, byte[] buf)
        {
            int wlen = 0;
            return SCard.IOControl((int)cmd, buf, size, null, 0, ref wlen);
        }

        public void SetDebugTextBox(TextBox tb)
        {
            tbDebug = tb;
        }

        /// <summary>
        /// MainLoop calls this from its worker thread, so the write is marshalled onto the
        /// TextBox's UI thread with Invoke before the text is appended and scrolled to the end.
        /// </summary>
        private void ShowLog(String msg)
        {
            if (tbDebug.InvokeRequired)
            {
                TextCallBack cb = new TextCallBack(ShowLog);
                tbDebug.Invoke(cb, new object[] { msg });
            }
            else
            {
                tbDebug.Text += msg;
                tbDebug.Select(tbDebug.TextLength, 0);
                tbDebug.ScrollToCaret();
            }
        }

        /// <summary>
        /// Logging is a no-op until SetDebugTextBox has supplied a TextBox.
        /// </summary>
        private void PDEBUG(String msg)
        {
            if (tbDebug != null)
                ShowLog(msg);
        }

        /// <summary>
        /// Runs one T=0 APDU. The 5-byte header goes out first, then procedure bytes from the card
        /// decide each step: 0x60 waits, INS or INS^1 moves all remaining data, INS^0xFF or
        /// INS^0xFE moves one byte, and a 6x or 9x byte is SW1, which is stored with SW2 at the end
        /// of recv. count ends as the response data length plus 2.
        /// </summary>
        private RetCode sc_T0_SendCommand(byte[] buf, Int32 len, byte[] recv, ref int count)
        {
            int wi, inlen, outlen;
            byte c2;
            byte[] Status = new byte[1];
            RetCode rs = RetCode.CMD;
            byte ins = buf[1];

            if (len < 5 || len > MAX_CMD_LEN)
                return rs;

            // Only three shapes pass: header alone (len 5), header plus Lc data (len Lc+5), or
            // header, data and trailing Le (len Lc+6).
            if (len != 5 && len != buf[4]+5 && len != buf[4]+6)
                return RetCode.CMD;

            inlen = 0;
            outlen = 0;
            wi = 5;
            if (len == 5)
            {
                // Header alone: P3 is taken as the expected response length, and P3 = 0 expects no
                // data.
                if (buf[4] != 0)
                    outlen = buf[4];
            }
            else if (len == buf[4] + 5)
            {
                inlen = buf[4];
            }
            else
            {
                // In case 4 only the Lc data bytes go to the card, as T=0 sends no Le; dropping Le
                // from len keeps len - inlen at the next body byte. An Le of 0 means 256.
                inlen = buf[4];
                outlen = buf[len - 1];
                if (outlen == 0) outlen = 256;
                len--;
            }

            count = 0;

            // Flush receiver FIFO
            sc_ClearFIFO();

            // Write the 5 byte CLA INS P1 P2 & LEN to the card.
            if (RetCode.OK != (rs = sc_RawWrite(buf, wi)))
            {
                PDEBUG("raw write failed " + rs.ToString() + "\r\n");
                return RetCode.WRITE;
            }

            // Each pass reads one procedure byte. The loop leaves only through a return, either on
            // a status word or on an I/O or protocol error.
            do
            {
                if (RetCode.OK != (rs = sc_RawRead(Status, 1)))
                {
                    PDEBUG("raw read failed " + rs.ToString() + "\r\n");
                    return RetCode.READ;
                }
                c2 = Status[0];
                if (c2 == 0x60)
                {
                    continue;
                }
                else if ((c2 == (ins ^ 0x01)) || (c2 == ins))
                {
                    // An ACK moves everything still pending, either outgoing data or the expected
                    // response.
                    if (inlen != 0)
                        wi = inlen;
                    else
                        wi = outlen;
                }
                else if (((ins ^ 0xFE) == c2) || ((ins ^ 0xff) == c2))
                {
                    wi = 1;
                }
                else
                {
                    if ((c2 & 0xF0) == 0x60 || (c2 & 0xF0) == 0x90)
                    {
                        recv[count++] = c2;

                        if (RetCode.OK != (rs = sc_RawRead(Status, 1)))
                        {
                            return rs;
                        }

                        c2 = Status[0];
                        recv[count++] = c2;
                        Thread.Sleep(1);
                        return RetCode.OK;
                    }
                    PDEBUG("Unknown procedure byte : " + c2.ToString("X2") + "\r\n");
                    return RetCode.READ;
                }

                if (inlen != 0)
                {
                    Thread.Sleep(1);
                    // The offset len - inlen points at the next unsent data byte. For SELECT with
                    // Lc = 2 (len 7) the first write starts at 5; after one single-byte step it
                    // starts at 6.
                    if (RetCode.OK != (rs = sc_RawWrite(buf, len - inlen, wi)))
                    {
                        PDEBUG("Write Error : " + rs.ToString() + "\r\n");
                        return RetCode.WRITE;
                    }
                    inlen -= wi;
                }
                else
                {
                    if (RetCode.OK != (rs = sc_RawRead(recv, count, wi)))
                    {
                        PDEBUG("Read Error : " + rs.ToString() + "\r\n");
                        return RetCode.READ;
                    }
                    outlen -= wi;
                    count = count + wi;
                }
            }
            while (inlen >= 0 && outlen >= 0);
            
            return RetCode.READ;
        }

        /// <summary>
        /// Refuses to talk to the card unless the status poll reports it present, returning
        /// CARDREMOVED otherwise.
        /// </summary>
        private RetCode sc_SendCommand(byte[] send, int len, byte[] recv, ref int count)
        {
            RetCode rs;
            rs = sc_TestCardReady();
            if (RetCode.OK != rs)
            {
                PDEBUG("dbg card is no ready \r\n");
                return rs;
            }
            return sc_T0_SendCommand(send, len, recv, ref count);
        }

        /// <summary>
        /// send smart card a apdu command
        /// </summary>
        public int sc_ApduCommand(byte cla, byte ins, int p1, int p2, int lc, byte[] data, int le, byte[] resp)
        {
            byte[] buf = new byte[MAX_CMD_LEN];
            int i = 0;
            int outlen = 0;
            buf[i++] = cla;
            buf[i++] = ins;
            if (p1 >= 0 && p1 <= 255)
                buf[i++] = (byte)p1;
            if (p2 >= 0 && p2 <= 255)
                buf[i++] = (byte)p2;
            if (lc >= 0 && lc <= 255)
            {
                buf[i++] = (byte)lc;
                for (int j = 0; j < lc; j++)
                    buf[i++] = data[j];
            }
            if (le >= 0 && le <= 255)
                buf[i++] = (byte)le;

            if (RetCode.OK != sc_SendCommand(buf, i, resp, ref outlen))
                outlen = 0;

            return outlen;
        }


        /// <summary>
        /// read smart card
        /// when inserted a smart card, it will call the sc_ColdReset
        /// if reset success will call sc_GetChallenge8, sc_SelectFile
        /// makes response data..
        /// </summary>
        public RetCode ReadSmartCard()
        {
            #region reset card
            // A failure at any step is collapsed into BAD; the detailed codes appear only in the
            // debug log.
            if(RetCode.OK != sc_TestCardReady())
                return RetCode.BAD;
            if (RetCode.OK != sc_ColdReset())
                return RetCode.BAD;
            #endregion

            #region Get Challenge
            // The challenge lands in the shared Resp buffer, which the SELECT below then
            // overwrites.
            int idx = sc_GetChallenge8();
            if (idx == 0)
                return RetCode.BAD;
            PDEBUG(CovTool.RespString("Challenge : ", Resp, idx));
            #endregion

            #region Select File
            byte[] file_id = new byte[] { 0x3f,0x00 };
            idx = sc_SelectFile(file_id, Resp);
            if (idx == 0)
                return RetCode.BAD;
            PDEBUG(CovTool.RespString("Select File (3F00) : ", Resp, idx));
            #endregion

            return RetCode.OK;
        }

        public int sc_SelectFile(byte[] file_id, byte[] resp)
        {
            return sc_ApduCommand(0x00, 0xa4, 0, 0, 2, file_id, -1, resp);
        }

        public int sc_ReadBinary_SFI(byte SFI, byte pos, byte len, byte[] resp)
        {
            // Sets bit 7 of P1 to mark a short file identifier read; SFI 5 gives P1 = 0x85, with
            // P2 as the offset and le as the byte count.
            return sc_ApduCommand(0x00, 0xb0, (SFI & 0x1f) | 0x80, pos, -1, null, len, resp);
        }

        public int sc_GetChallenge8()
        {
	        return sc_ApduCommand(0x00, 0x84, 0, 0, -1, null, 8, Resp);
        }

        private void sc_DeactivateCard()
        {
            Cmd(Command.DEACTIVATE);
        }

        private void sc_PowerOff()
        {
            Cmd(Command.POWEROFF);
        }

        /// <summary>
        /// Class A is sent as value 1 and class B as 0, packed in four bytes; any other enum value
        /// sends nothing and returns false.
        /// </summary>
        private bool sc_PowerOnMode(PowerClass pl)
        {
            uint SetValue;
            byte[] inbuf = new byte[4];

            switch (pl)
            {
                case PowerClass.OPERATIONCLASS_A_5V:
                    SetValue = 1;
                    break;
                case PowerClass.OPERATIONCLASS_B_3V3:
                    SetValue = 0;
                    break;
                default:
                    return false;
            }
            CovTool.UIntToByte(SetValue, inbuf, 0);
            return Cmd(Command.POWERON, 4, inbuf);
        }


        private void sc_Delay(Int32 dly)
        {
            Thread.Sleep(dly);
        }

        /// <summary>
        /// Activates the card and fetches its answer-to-reset. ATRlen is clamped to the 33-byte
        /// buffer in case the driver reports more.
        /// </summary>
        private void sc_ActivateCard()
        {
            int i = 0;

            Cmd(Command.ACTIVATE);
            i = ATRbuf.Length;
            Cmd(Command.GETATR, ref i, ATRbuf);
            ATRlen = (i > ATRbuf.Length) ? ATRbuf.Length : i;
        }


        /// <summary>
        /// pass Fi/Di to the reader
        /// </summary>
        private bool sc_MatchReader(uint fi, uint di)
        {
            uint clockRate;

            clockRate = (fi & 0xFFFF) << 16;
            clockRate |= (di & 0xFFFF);

            return Cmd(Command.MATCHREADER ,clockRate);
        }


        private bool sc_SetReaderPara()
        {
            return Cmd(Command.SETPARAMETER, para.Length, para.toByte());
        }

        private RetCode sc_RawWrite(Byte[] buf, Int32 count)
        {
            if (!SCard.Write(buf, count))
                return RetCode.WRITE;
            else
                return RetCode.OK;

        }

        /// <summary>
        /// Copies the tail of buf from idx onward and writes its first count bytes, letting the T=0
        /// loop send from an offset.
        /// </summary>
        private RetCode sc_RawWrite(Byte[] buf, Int32 idx, Int32 count)
        {
            byte[] NewBuf = new byte[buf.Length - idx];
            Array.Copy(buf, idx, NewBuf, 0, buf.Length - idx);
            return sc_RawWrite(NewBuf, count);
        }

        /// <summary>
        /// Any short read counts as a failure.
        /// </summary>
        private RetCode sc_RawRead(byte[] buf, Int32 count)
        {
            Int32 trans = SCard.Read(buf, count);
            if (trans != count)
                return RetCode.READ;
            else
                return RetCode.OK;
        }

        /// <summary>
        /// Reads into a temporary array and copies it to buf at idx only on success, so a failed
        /// read leaves recv untouched.
        /// </summary>
        private RetCode sc_RawRead(byte[] buf, Int32 idx, Int32 count)
        {
            byte[] z = new byte[count];
            RetCode ret = sc_RawRead(z, count);
            if (ret != RetCode.OK)
                return RetCode.READ;
            Array.Copy(z, 0, buf, idx, count);
            return RetCode.OK;
        }

        private void sc_ClearFIFO()
        {
            Cmd(Command.CLEARFIFO);
        }


        /// <summary>
        /// Protocol and parameter selection. For T=0 with d = 1 no exchange happens and OK is
        /// returned. Otherwise it sends FF, 0x10|T (PPS1 follows), Fi&lt;&lt;4|Di, and a XOR check
        /// byte; f 1, d 3, T 0 sends FF 10 13 FC. Success requires the card to echo FF and the
        /// protocol nibble, with PPS0's high nibble at 0x10 or 0x00.
        /// </summary>
        private RetCode sc_DoPTS(int f, int d, int t)
        {
            byte[] Send = new byte[4];
            byte[] Recv = new byte[4];
            int length = 4;
            RetCode rs;

            if (t == 0 || f == 1)
            {
                if (d == 1)
                    return RetCode.OK;
            }            

            Send[0] = 0xFF;
            Send[1] = (byte)(0x10 | t & 0x0F);
            Send[2] = (byte)((f << 4) & 0xF0 | (d & 0x0F));
            Send[3] = (byte)(Send[0] ^ Send[1] ^ Send[2]);

            sc_ClearFIFO();

            if (RetCode.OK != (rs = sc_RawWrite(Send, length)))
            {
                PDEBUG("Write error :" + rs.ToString() + "\r\n");
                return rs;
            }

            if (RetCode.OK != (rs = sc_RawRead(Recv, length)))
            {
                PDEBUG("Read error : " + rs.ToString() + "\r\n");
                return rs;
            }

            rs = RetCode.UNSUPPORTEDCARD;

            if (Recv[0] !=  Send[0])
            {
                return rs;
            }

            if ((Recv[1] & 0x0F) == (Send[1] & 0x0F))
            {
                if ((Recv[1] & 0xF0) == 0x10 || (Recv[1] & 0xF0) == 0x00)
                {
                    PDEBUG("PTS Request Success, now baudrate is " + (9600 * Dtab[d]).ToString() + "\r\n");
                    return RetCode.OK;
                }
            }
            return rs;
        }


        /// <summary>
        /// Re-activates the card without cycling power and checks the fresh ATR; the short delay
        /// sits between deactivate and activate.
        /// </summary>
        private RetCode sc_WarmReset()
        {
            sc_DeactivateCard();

            // 适当的延时
            Thread.Sleep(10);

            sc_ActivateCard();

            return sc_ATRCheck();
        }

        /// <summary>
        /// Validates ATR structure before parsing. TS must be 0x3B or 0x3F. The loop walks each Y
        /// nibble, skipping the TA, TB and TC bytes it flags and reading TD when bit 8 is set, and
        /// it succeeds only after reaching a group with no TD while the header plus the T0
        /// low-nibble count of historical bytes still fits in ATRlen. For example, 3B 02 14 50
        /// passes with two historical bytes and no TCK.
        /// </summary>
        private RetCode sc_ATRCheck()
        {
            int i, k;
            byte c, tck;
            byte y;
            int Length = 0;


            if (ATRlen < 2)
                return RetCode.UNSUPPORTEDCARD;

            y = ATRbuf[Length++];
            conv = 0;
            if (y == 0x03)
            {
                conv = 1;
            }
            if (y != 0x3B && y != 0x3F)
                return RetCode.UNSUPPORTEDCARD;

            c = ATRbuf[Length++];
            bool tckPresent = false;
            bool tdEnd = false;

            k = c & 0x0F;
            do
            {
                if ((c & 0x10) != 0) Length++;

                if ((c & 0x20) != 0) Length++;

                if ((c & 0x40) != 0) Length++;

                if ((c & 0x80) != 0)
                {
                    if (Length >= ATRlen)
                        break;
                    c = ATRbuf[Length++];
                    // tckPresent ends up reflecting only the last TD read. A nonzero protocol there
                    // means TCK is present and is checked below.
                    tckPresent = ((c & 0x0f) != 0);
                }
                else
                {
                    tdEnd = true;
                    break;
                }
            }
            while (Length + k <= ATRlen);

            if (!tdEnd)
            {
                PDEBUG("ATR length check failed\r\n");
                return RetCode.UNSUPPORTEDCARD;
            }

            // When TCK is present, XOR of every byte after TS, TCK included, must be zero.
            if (tckPresent)
            {
                tck = 0;
                for (i = 1; i < ATRlen; i++)
                    tck ^= ATRbuf[i];
                if (tck != 0)
                    return RetCode.UNSUPPORTEDCARD;
            }

            string ATRCode = "ATR CODE : ";
            for (i = 0; i < ATRlen; i++)
                ATRCode += ATRbuf[i].ToString("X2") + " ";
            PDEBUG(ATRCode + "\r\n");
            return RetCode.OK;
        }

        /// <summary>
        /// 0字节 必须为 3B时直接协议 3FTS约定为反相...
        /// 1字节 T0
        ///              ---高4bit:interface character TA/TB/TC/TD 的存在与否..
        ///              ---低4bit:以下特征字节的数量Historical character 最多15个
        /// 2字节 TA  Fi, Di
        /// 3字节 TB  architecture related characteristics
        /// 4字节 TC  XI(short character repetition time) and D(value of N) 
        /// 5字节 TD
        ///             高4Bit TDi: i+1 爲存地bit TCi,TBi,TAi...
        ///             低4Bit Ti: T 的值  defines the transmission protocol
        /// </summary>
        private RetCode sc_ParseATR()
        {
            byte di, fi, n, t_protocol, num_params;
            int i;
            RetCode rs = RetCode.OK;

            int length = 1;

            ClearATR();

            if (length >= ATRlen)
                return RetCode.UNSUPPORTEDCARD;
            num_params = ATRbuf[length++];

            for (i = 0; i < ibyte.GetLength(0); i++)
            {
                if ((num_params & 0x10) != 0)
                {
                    if (length >= ATRlen)
                        return RetCode.UNSUPPORTEDCARD;
                    ibyte[i, (int)ATRIB.TAI].data = ATRbuf[length++];
                    ibyte[i, (int)ATRIB.TAI].present = true;
                }
                if ((num_params & 0x20) != 0)
                {
                    if (length >= ATRlen)
                        return RetCode.UNSUPPORTEDCARD;
                    ibyte[i, (int)ATRIB.TBI].data = ATRbuf[length++];
                    ibyte[i, (int)ATRIB.TBI].present = true;
                }
                if ((num_params & 0x40) != 0)
                {
                    if (length >= ATRlen)
                        return RetCode.UNSUPPORTEDCARD;
                    ibyte[i, (int)ATRIB.TCI].data = ATRbuf[length++];
                    ibyte[i, (int)ATRIB.TCI].present = true;
                }
                if ((num_params & 0x80) == 0)
                    break;

                if (length >= ATRlen)
                    return RetCode.UNSUPPORTEDCARD;
                ibyte[i, (int)ATRIB.TDI].data = ATRbuf[length++];
                ibyte[i, (int)ATRIB.TDI].present = true;
                num_params = ibyte[i, (int)ATRIB.TDI].data;
            }

            // Index defaults; TA1 overrides them below.
            di = 1;
            fi = 1;

            //if the TA1 is here ...
            if (ibyte[0, (int)ATRIB.TAI].present)
            {
                fi = (byte)((ibyte[0, (int)ATRIB.TAI].data >> 4) & 0x0F);  // Clock Rate Conversion Integer
                di = (byte)(ibyte[0, (int)ATRIB.TAI].data & 0x0F);      // Bit rate Adjust Integer
            }

            n = 0;
            if (ibyte[0, (int)ATRIB.TCI].present)
                n = ibyte[0, (int)ATRIB.TCI].data;

            t_protocol = 0;
            if (ibyte[0, (int)ATRIB.TDI].present)
            {
                t_protocol = (byte)(ibyte[0, (int)ATRIB.TDI].data & 0x0F);

                //Match with reader capability...whether Fi and Di could match ...
                if (!(sc_MatchReader((uint)Ftab[fi], (uint)Dtab[di])))
                {
					if ((ibyte[0, (int)ATRIB.TDI].data & 0x80) == 0)
					{
						rs = sc_WarmReset();   
						if (rs != RetCode.OK) 
							return rs;

						// default Fi Di
						fi = 0; di = 1; t_protocol = 0;
						// With T 0 and d 1, this PTS call returns OK without sending anything.
						rs = sc_DoPTS(fi, di, t_protocol);
						if (rs != RetCode.OK) 
							return rs;
                    }
                    else
                        return RetCode.UNSUPPORTEDCARD;

                }

            }else
			{
				// Without TD1 the indexes drop to 0 and 1 even if TA1 supplied others.
				fi =0; di =1;
            }
            #region fi,di


            /* set to record FiDi which are used to program speed*/
            para.fi = (uint)Ftab[fi];
            para.di = (uint)Dtab[di];
            para.t = t_protocol;
            para.n = n;
            #endregion

            if (t_protocol != 0)
            {
                PDEBUG("Error! Only supported T = 0 protocol\r\n");
                return RetCode.UNSUPPORTEDCARD;
            }

            #region cwt & bwt
            // Base value 12 plus the second group's TC byte gives the multiplier. With Fi 372 and
            // no TC2 this is 960 × 12 × 372 / 372 = 11520, used for both bwt and cwt. The long
            // cast keeps the product from overflowing int.
            int bGT = 12;
	        if (ibyte[1, (int)ATRIB.TCI].present)
		        bGT += ibyte[1, (int)ATRIB.TCI].data;
	        para.bwt = para.cwt = (uint)((960 * bGT * (long)(para.fi)) / 372);
            #endregion

            // Speed negotiation runs only after the T=0 check, so t is always 0 here.
            if (RetCode.OK != sc_DoPTS(fi, di, t_protocol))
                return RetCode.READ;

            if (!sc_SetReaderPara())
                return RetCode.UNSUPPORTEDCARD;

            bInitSuccess = true;

            return RetCode.OK;
        }

        /// <summary>
        /// Reset the Card =>  and will execute  ParseATR DoPTS SetReaderPara
        /// </summary>
        private RetCode sc_ColdReset()
        {
            RetCode rs = RetCode.OK;
            sc_DeactivateCard(); 

            sc_PowerOff();
            sc_Delay(10);

            sc_PowerOnMode(PowerClass.OPERATIONCLASS_B_3V3);

            sc_ActivateCard();

            rs = sc_ATRCheck();
            if (rs != RetCode.OK)
                return rs;

            return sc_ParseATR();
        }

        /// <summary>
        /// Polls the reader first so CardExist is fresh. A failed poll keeps the previous CardExist
        /// value.
        /// </summary>
        public RetCode sc_TestCardReady()
        {
            sc_GetStatus();
            if (!CardExist)
                return RetCode.CARDREMOVED;

            else
                return RetCode.OK;
        }

        /// <summary>
        /// CardChange latches the reader's change bit until MainLoop clears it; CardExist follows
        /// bit 31 of each status read.
        /// </summary>
        bool CardChange;
        bool CardExist;
        Thread thrd; 

        /// <summary>
        /// Bit 0 of the status word only ever sets CardChange, never clears it. On a failed
        /// IOControl both flags keep their old values and false is returned.
        /// </summary>
        private bool sc_GetStatus()
        {
            bool rs;
            uint TempValue = 0;
            rs = Cmd(Command.GETSTATUS, ref TempValue);
            if (rs)
            {
                if ((TempValue & 0x00000001u) != 0)
                {
                    CardChange = true;
                }
                CardExist = ((TempValue & 0x80000000u) != 0);
            }
            else
                return false;
            return true;
        }

        /// <summary>
        /// Background poller started by Open that runs until Close aborts it. bInsert remembers
        /// whether a card was already handled, so a latched change acts only on a real insert or
        /// removal edge. It sleeps 100 ms only when no change is pending, so a change is handled on
        /// the next pass.
        /// </summary>
        private void MainLoop()
        {
            bool bInsert = false;
            while (true)
            {
                sc_GetStatus();
                if (CardChange)
                {
                    if (!bInsert)
                    {
                        if (CardExist)
                        {
                            bInsert = true;
                            PDEBUG("Smart Card Insert!\r\n");
                            // The whole reset and APDU sequence runs on this thread, so the next
                            // status poll waits until it finishes.
                            if (ReadSmartCard() == RetCode.OK)
                            {
                                Buzzer.SoundOut(SoundOK);
                            }
                            else
                            {
                                PDEBUG("Smart Card Read Error!\r\n");
                                Buzzer.SoundOut(SoundBad);
                            }
                        }
                    }
                    else
                    {
                        if (!CardExist)
                        {
                            PDEBUG("Smart Card Remove!\r\n");
                            bInsert = false;
                            Buzzer.SoundOut(SoundReady);
                        }
                    }
                    CardChange = false;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Replaces every entry so present flags from an earlier card cannot leak into the next
        /// parse.
        /// </summary>
        private void ClearATR()
        {
            int i, j;
            for (i = 0; i < 4; i++)
                for (j = 0; j < 4; j++)
                    ibyte[i, j] = new SC_ATR();
        }

    }
}
